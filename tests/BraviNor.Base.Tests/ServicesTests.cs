using System.Text;
using Azure.Core;
using BraviNor.Base.Entities;
using BraviNor.Base.Extensions;
using BraviNor.Base.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Tests;

public class ServicesTests
{
    [Fact]
    public void DbSuffixIsTheTokensUserName()
    {
        static AccessToken Token(string claims) => new(
            $"e30.{Convert.ToBase64String(Encoding.UTF8.GetBytes(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_')}.sig",
            DateTimeOffset.UtcNow.AddHours(1));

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

        await Assert.ThrowsAsync<TimeoutException>(() => runner.RunAsync(
            new Feed { Id = feed, Arguments = "a" }, typeof(StuckJob), TimeSpan.FromMilliseconds(200), "execution", default));

        using var context = sandbox.Context();
        Assert.Null(context.Feed.Single(row => row.Id == feed).LastFetched);
    }

    [Theory]
    [InlineData("--APPLICATIONDB_CONNECTION_STRING=", "An explicit SQL connection")]
    [InlineData("--QUEUE_STORAGE_URI=", "QUEUE_STORAGE_URI")]
    [InlineData("--TABLE_STORAGE_URI=", "Queue and execution-table settings")]
    public void BackgroundHostNeedsItsSettings(string setting, string message)
    {
        var sandbox = new Sandbox();

        var error = Assert.Throws<InvalidOperationException>(() => sandbox.Application().CreateBuilder(sandbox.Args(setting)));

        Assert.StartsWith(message, error.Message);
    }

    private sealed class StuckJob : IJob
    {
        /// <summary>Ignores its token, as a hung download would.</summary>
        public Task Execute(string arguments, CancellationToken cancellationToken) => Task.Delay(Timeout.Infinite);
    }
}
