/*
 * Covers the base services: the database suffix taken from an access token, the job runner's
 * timeout, a client certificate loaded from configuration, the API key attribute, and the settings
 * the background host refuses to start without. Tokens, certificates and configuration are built
 * in memory, while the timeout and settings tests use a sandbox.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Azure.Core;
using BraviNor.Base.Attributes;
using BraviNor.Base.Entities;
using BraviNor.Base.Extensions;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Tests;

public class ServicesTests
{
    [Fact]
    public void DbSuffixIsTheTokensUserName()
    {
        // Builds an unsigned token with fixed first and last parts, whose middle part is the
        // claims JSON as base64url: padding trimmed, and + and / swapped.
        static AccessToken Token(string claims) => new(
            $"e30.{Convert.ToBase64String(Encoding.UTF8.GetBytes(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_')}.sig",
            DateTimeOffset.UtcNow.AddHours(1));

        // The suffix comes from the upn claim. The expected value is its part before the at sign,
        // lowercased, with the dot and hyphen dropped. A token without upn throws.
        Assert.Equal("janedoe2", BaseServicesExtensions.GetDbSuffix(Token("""{"oid":"x","upn":"Jane.Doe-2@example.com"}""")));
        Assert.Throws<InvalidOperationException>(() => BaseServicesExtensions.GetDbSuffix(Token("""{"oid":"x"}""")));
    }

    [Fact]
    public async Task JobRunnerStopsAJobAtItsTimeout()
    {
        var sandbox = new Sandbox();
        var feed = sandbox.AddFeed("echo", "a");
        using var host = sandbox.Application().CreateBuilder(sandbox.Args()).Build();
        await using var scope = host.Services.CreateAsyncScope();
        var runner = scope.ServiceProvider.GetRequiredService<IJobRunner>();

        // StuckJob never finishes, so the 200 ms limit must end the run with TimeoutException
        // rather than waiting on the job.
        await Assert.ThrowsAsync<TimeoutException>(() => runner.RunAsync(
            new Feed { Id = feed, Arguments = "a" }, typeof(StuckJob), TimeSpan.FromMilliseconds(200), "execution", default));

        using var context = sandbox.Context();
        // A timed-out run leaves LastFetched unset.
        Assert.Null(context.Feed.Single(row => row.Id == feed).LastFetched);
    }

    [Fact]
    public void ClientCertificateHandlerHoldsACertificateWithItsPrivateKeyOnly()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=feeds", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // Loading only the raw bytes gives a copy of the same certificate without its private key.
        using var publicOnly = X509CertificateLoader.LoadCertificate(certificate.RawData);
        static IConfiguration Pfx(X509Certificate2 certificate) => new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["Cert"] = Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12)) }).Build();

        // The handler reads a base64 PKCS#12 export stored under the given configuration key. The
        // same call with the public-only export is refused.
        using var handler = ClientCertificateHandlerFactory.Create(Pfx(certificate), "Cert");
        var refused = Assert.Throws<InvalidOperationException>(() => ClientCertificateHandlerFactory.Create(Pfx(publicOnly), "Cert"));

        // The handler holds exactly one certificate, matched by its thumbprint.
        Assert.Equal(certificate.Thumbprint, Assert.Single(handler.ClientCertificates.Cast<X509Certificate>()).GetCertHashString());
        Assert.Contains("must include its private key", refused.Message);
    }

    [Fact]
    public async Task ApiKeyAttributeRefusesAMissingOrWrongKey()
    {
        // Authentication is switched on in the options, and the expected key is set under
        // BRAVINOR_API_KEY.
        var services = new ServiceCollection()
            .AddSingleton(new BaseServiceOptions { UseAuthentication = true })
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string?> { ["BRAVINOR_API_KEY"] = "right-key" }).Build())
            .BuildServiceProvider();
        Task Authorize(string? key)
        {
            var http = new DefaultHttpContext { RequestServices = services };
            if (key is not null)
            {
                http.Request.Headers["X-Api-Key"] = key;
            }
            return new ApiKeyAttribute().OnAuthorizationAsync(
                new AuthorizationFilterContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), []));
        }

        // A missing or wrong X-Api-Key header throws UnauthorizedAccessException, while the right
        // key completes without throwing.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Authorize(null));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Authorize("wrong-key"));
        await Authorize("right-key");
    }

    [Theory]
    [InlineData("--APPLICATIONDB_CONNECTION_STRING=", "An explicit SQL connection")]
    [InlineData("--QUEUE_STORAGE_URI=", "QUEUE_STORAGE_URI")]
    [InlineData("--TABLE_STORAGE_URI=", "Queue and execution-table settings")]
    public void BackgroundHostNeedsItsSettings(string setting, string message)
    {
        var sandbox = new Sandbox();

        // Building is enough: the settings are checked in CreateBuilder before any host starts.
        var error = Assert.Throws<InvalidOperationException>(() => sandbox.Application().CreateBuilder(sandbox.Args(setting)));

        Assert.StartsWith(message, error.Message);
    }

    /// <summary>
    /// Never completes, so only the runner's timeout can end it.
    /// </summary>
    private sealed class StuckJob : IJob
    {
        /// <summary>Ignores its token, as a hung download would.</summary>
        public Task Execute(string arguments, CancellationToken cancellationToken) => Task.Delay(Timeout.Infinite);
    }
}
