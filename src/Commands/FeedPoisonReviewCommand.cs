/*
 * Runs a poison review command for a feed job. It checks the arguments by hand before any host
 * exists, then builds and starts a host and resolves the review service from an async scope. It
 * runs one of list, inspect, close or replay and prints the result as indented JSON. The job name
 * is fetched from selectJob each time it is needed. The scope is disposed before the host is
 * stopped and disposed, both in finally blocks.
 */
using System.Text.Json;
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;
using BraviNor.Base.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Commands;

public static partial class FeedPoisonReviewCommand
{
    /// <summary>
    /// Web defaults give camelCase property names, and the same options serve both the list wrapper
    /// and Write.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web){WriteIndented=true};
    private const string Help="{JOB} poison review\n  review list\n  review inspect <PoisonId>\n  review close <PoisonId> --reviewer \"<name>\" --note \"<reason>\"\n  review replay <PoisonId> --reviewer \"<name>\" --note \"<reason>\"\n\nInspect first and verify the actual database results before replaying.\nReplay requires Queue ownership and FeedPublishing:Enabled=true.\nExit codes: 0 success, 1 error, 2 busy/publication still in progress.";
    public static async Task<int> RunAsync(string[] args,Func<FeedJobDefinition> selectJob,Func<string[],HostApplicationBuilder> createBuilder)
    {
        if(Matches(args,LocalizedCommandNames.Help))
        {
            var job=selectJob();
            Console.WriteLine(Help.Replace("{JOB}",job.Name));
            return 0;
        }

        // Anything outside two to seven arguments, or without review first, is rejected; the
        // longest valid form, close or replay with both switches, has exactly seven.
        if(args.Length is <2 or >7 || !Matches(args[0],"review"))
        {
            var rejectedJob=selectJob();
            await Console.Error.WriteLineAsync("Usage: "+Help.Replace("{JOB}",rejectedJob.Name));
            return 1;
        }

        var operation=args[1].ToLowerInvariant();
        // Switches are read only from the fourth argument on, so valid list and inspect calls pass
        // an empty array and leave reviewer and note unset.
        var switches=TryParseSwitches(args.Skip(3).ToArray(),out var reviewer,out var note);
        // List takes no identifier, and every other operation takes the third argument, so review
        // inspect <id> yields <id>.
        var identifierArguments=args.Skip(2).Take(operation=="list"?0:1).ToArray();
        var poisonId=identifierArguments.FirstOrDefault();

        // The counts are fixed: list 2, inspect 3 with no switches, and close and replay 7 with a
        // non-blank reviewer and note. Any identifier must also pass the store's poison id check.
        if(!switches || (operation=="list" && (args.Length!=2 || identifierArguments.Length!=0)) ||
           (operation=="inspect" && (args.Length!=3 || identifierArguments.Length==0 || reviewer!=null || note!=null)) ||
           operation is "close" or "replay" && (args.Length!=7 || identifierArguments.Length==0 || string.IsNullOrWhiteSpace(reviewer) || string.IsNullOrWhiteSpace(note)) ||
           operation is not "list" and not "inspect" and not "close" and not "replay" || (operation!="list" && !TableFeedExecutionStore.IsPoisonId(poisonId)))
        {
            var job=selectJob();
            await Console.Error.WriteLineAsync("Usage: "+Help.Replace("{JOB}",job.Name));
            return 1;
        }

        Console.Error.WriteLine("Running poison review "+operation+" for "+selectJob().Name+".");
        var builder=createBuilder(args);
        var host=builder.Build();

        try
        {
            await host.StartAsync();
            // The inner finally disposes this scope before the outer finally stops the host.
            var scope=host.Services.CreateAsyncScope();
            var service=scope.ServiceProvider.GetRequiredService<IFeedPoisonReviewService>();
            var cancellationToken=CancellationToken.None;

            try
            {
                switch(operation)
                {
                    case "list":
                        var reviews=new List<FeedPoisonReview>();
                        // All reviews are buffered first, so the output is one JSON object holding
                        // the job name and the array.
                        await foreach(var review in service.ListAsync(selectJob().Name,cancellationToken))reviews.Add(review);
                        Console.WriteLine(JsonSerializer.Serialize(new{job=selectJob().Name,reviews},Json));
                        return 0;
                    case "inspect":
                        var inspected=await service.InspectAsync(selectJob().Name,poisonId,cancellationToken);
                        if(inspected==null){Console.Error.WriteLine("Poison publication was not found.");return 1;}
                        Write(inspected);
                        return 0;
                    case "close":
                        await service.CloseAsync(selectJob().Name,poisonId,reviewer!,note!,cancellationToken);
                        // Reading the record back after closing prints its resulting state, since
                        // the close call itself returns nothing here.
                        Write(await service.InspectAsync(selectJob().Name,poisonId,cancellationToken));
                        return 0;
                    case "replay":
                        var replay=await service.ReplayAsync(selectJob().Name,poisonId,reviewer!,note!,cancellationToken);
                        Write(replay);
                        // A replay that was not published is reported as busy.
                        return replay.Published?0:2;
                }
            }
            catch(Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                // The store reports an unknown or unreviewable poison by throwing.
                await Console.Error.WriteLineAsync(exception.Message);
                // Other exception types are not caught here; they propagate after both finally
                // blocks have run.
                return 1;
            }
            finally
            {
                await scope.DisposeAsync();
            }
        }
        finally
        {
            await host.StopAsync();
            host.Dispose();
        }

        // Each accepted operation returns inside the switch, so this runs only if none matches.
        return 1;
    }

    private static void Write<T>(T value)=>Console.WriteLine(JsonSerializer.Serialize(value,Json));
}
