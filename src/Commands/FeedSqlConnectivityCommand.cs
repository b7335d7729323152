/*
 * Builds a host from the arguments, resolves the database context from a scope, opens its
 * connection if needed and runs a trivial scalar query to confirm the database responds. It then
 * runs the caller's table check on each job in list order, adding up the failure counts they
 * return, and turns the total into an exit code.
 */
using System.Data;
using BraviNor.Base.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BraviNor.Base.Commands;

public static class FeedSqlConnectivityCommand
{
    public static async Task<int> RunAsync<TContext>(
        string[] args,
        IReadOnlyList<FeedJobDefinition> jobs,
        Func<string[], HostApplicationBuilder> createBuilder,
        Func<TContext, FeedJobDefinition, CancellationToken, Task<int>> checkTables)
        where TContext : DbContext
    {
        using var host = createBuilder(args).Build();
        await using var scope = host.Services.CreateAsyncScope();

        var context = scope.ServiceProvider.GetRequiredService<TContext>();
        // Created once, so the ten seconds cover opening, the probe query and every table check
        // together, not each step separately.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        var connection = context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(timeout.Token);

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1";
        var result = await command.ExecuteScalarAsync(timeout.Token);
        Console.WriteLine($"SQL connectivity check returned {result}.");

        Console.WriteLine($"Checking jobs: {string.Join(", ", jobs.Select(job => job.Name))}");

        var failures = 0;
        for (var i = 0; i < jobs.Count; i++)
            failures += await checkTables(context, jobs[i], timeout.Token);

        // With counts 0, 2 and 0, failures is 2 and the result is 1; only a total of zero gives 0.
        return failures == 0 ? 0 : 1;
    }
}
