using System.Text;
using System.Text.Json;
using BraviNor.Base.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sentry;

namespace BraviNor.Base.Tests;

public class LoggingTests
{
    private const string Password = "pa55-word";
    private const string Signature = "c2lnbmF0dXJl";

    [Fact]
    public async Task HostLogsShowConfiguredSecretsFiltered()
    {
        var sandbox = new Sandbox();
        var settings = sandbox.Args(
            $"--Reports:ConnectionString=Server=db;User Id=feeds;Password={Password}",
            $"--Reports:Export=https://files.example/exports?sv=1&sig={Signature}");

        var run = await Sandbox.CaptureAsync(async () =>
        {
            using (var host = sandbox.Application().CreateBuilder(settings).Build())
            {
                var logger = host.Services.GetRequiredService<ILogger<LoggingTests>>();
                logger.LogError(new InvalidOperationException($"Login failed with {Password}"),
                    "Export to {Target} failed", $"https://files.example/exports?sv=1&sig={Signature}");
            }
            return 0;
        });

        Assert.Contains("Export to [Filtered] failed", run.Error);
        Assert.Contains("Login failed with [Filtered]", run.Error);
        Assert.DoesNotContain(Password, run.Error + run.Out);
        Assert.DoesNotContain(Signature, run.Error + run.Out);
    }

    [Fact]
    public void SentryEventsLoseSecretsAndSensitiveFields()
    {
        var redactor = new FeedLogRedactor([Password]);
        var sentryEvent = new SentryEvent { Message = $"Login failed with {Password}" };
        sentryEvent.SetExtra("apiKey", "k-123");
        sentryEvent.Request.Url = $"https://user:{Password}@files.example/exports?sig={Signature}";

        var filtered = new FeedSentryEventFilter(redactor).Filter(sentryEvent);

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            filtered.WriteTo(writer, null);
        }
        var json = Encoding.UTF8.GetString(stream.ToArray());
        Assert.Contains("Login failed with [Filtered]", json);
        Assert.Contains("https://files.example/exports", json);
        Assert.DoesNotContain(Password, json);
        Assert.DoesNotContain(Signature, json);
        Assert.DoesNotContain("k-123", json);
    }

    [Fact]
    public void RedactorMasksLongestSecretFirstAndSkipsItsMarker()
    {
        var redactor = new FeedLogRedactor(["abc", "abcdef", "Filter"]);

        Assert.Equal("x[Filtered]y [Filtered] [Filtered]", redactor.RedactText("xabcdefy abc Filter"));
    }

    [Fact]
    public void SecretReaderTakesUriCredentialsQueryValuesAndPasswords()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Reports:Endpoint"] = "https://svc:p%40ss@files.example/x?sv=1&sig=a%2Bb",
            ["Reports:ConnectionString"] = "Server=db;Password=pw1",
            ["Reports:Name"] = "public",
        }).Build();

        var secrets = FeedLogSecretValues.Read(configuration);

        Assert.Contains("p@ss", secrets);
        Assert.Contains("a+b", secrets);
        Assert.Contains("pw1", secrets);
        Assert.Contains("https://svc:p%40ss@files.example/x?sv=1&sig=a%2Bb", secrets);
        Assert.DoesNotContain("public", secrets);
    }
}
