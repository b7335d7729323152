using System.Text.Json;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Runtime;

/// <summary>
/// Main-program runtime selection.
/// The command-line verb takes precedence over RUNTIME_ROLE.
/// </summary>
public static class FeedRuntime
{
    /// <summary>
    /// Web defaults give camelCase property names, but only for the worker manifest. describe-job
    /// uses the serializer defaults.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns the exit code for deployment/reviewer commands. It returns null for API host mode;
    /// Publisher and Worker run their host directly because they are long-lived services.
    /// </summary>
    public static async Task<int?> TryRunAsync(
        string[] args,
        string? runtimeRole,
        FeedRuntimeOptions options)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(options);

        // Command matching ignores case, so "Describe-Job" matches too. An empty args array falls
        // through to RUNTIME_ROLE.
        var first = args.FirstOrDefault();
        var command = first?.ToLowerInvariant();

        if (command == "describe-workers")
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Use 'describe-workers' without arguments.");
                return 1;
            }

            Console.WriteLine(JsonSerializer.Serialize(options.CreateWorkerManifest(), ManifestJson));
            return 0;
        }

        if (command == "describe-job")
        {
            // Errors thrown by SelectJob, such as a missing or invalid FEED_JOB_NAME, become exit
            // code 1 only when they are ArgumentExceptions.
            try
            {
                if (args.Length != 1)
                {
                    throw new ArgumentException(
                        "Use 'describe-job' without arguments; select FEED_JOB_NAME.");
                }

                Console.WriteLine(
                    JsonSerializer.Serialize(options.SelectJob()));
                return 0;
            }
            catch (ArgumentException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        if (command == "review")
        {
            // The verb is stripped before the review arguments are passed on.
            return await options.RunReviewAsync(args[1..]);
        }

        // The built-in verbs are checked first, so a custom command with the same name is never
        // reached.
        foreach (var (name, run) in options.Commands)
        {
            if (string.Equals(first, name, StringComparison.OrdinalIgnoreCase))
            {
                return await run(args[1..]);
            }
        }

        // A missing role means the API host. The role ignores case and surrounding whitespace.
        switch ((runtimeRole ?? "Api").Trim().ToLowerInvariant())
        {
            case "api":
                // Null tells the caller to go on building the API host itself.
                return null;

            case "publisher":
                // Publisher and Worker get the full args, because no verb was consumed.
                await options.RunPublisherAsync(args);
                return 0;

            case "worker":
                await options.RunWorkerAsync(args);
                return 0;

            case "review":
                return await options.RunReviewAsync(args);

            default:
                throw new InvalidOperationException(
                    $"Unknown RUNTIME_ROLE '{runtimeRole}'. Expected Api, Publisher, Worker, or Review.");
        }
    }
}

public sealed class FeedRuntimeOptions
{
    /// <summary>Returns the worker grouping manifest without reading job secrets or storage.</summary>
    public required Func<object> CreateWorkerManifest { get; init; }

    /// <summary>Returns the selected job metadata without reading secrets or opening a database.</summary>
    public required Func<FeedJobDefinition> SelectJob { get; init; }

    public required Func<string[], Task> RunPublisherAsync { get; init; }

    public required Func<string[], Task> RunWorkerAsync { get; init; }

    /// <summary>Optional direct dispatch for concrete commands.</summary>
    public IReadOnlyDictionary<string, Func<string[], Task<int>>> Commands { get; init; } =
        new Dictionary<string, Func<string[], Task<int>>>();

    public required Func<string[], Task<int>> RunReviewAsync { get; init; }
}
