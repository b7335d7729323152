using System.Globalization;
using BraviNor.Base.Attributes;
using BraviNor.Base.Interfaces;

namespace BraviNor.Base.Host.Jobs;

/// <summary>Adds up the comma-separated numbers of its feed's arguments, for example "1,2.5,3".</summary>
[Job("totals", "*/15 * * * *", timeoutMinutes: 5)]
public sealed class TotalsJob(ILogger<TotalsJob> logger) : IJob
{
    public Task Execute(string arguments, CancellationToken cancellationToken)
    {
        // A value that is not a number fails the execution.
        var values = arguments.Split(',').Select(value => decimal.Parse(value.Trim(), CultureInfo.InvariantCulture)).ToArray();
        logger.LogInformation("The total of {Count} values is {Total}.", values.Length, values.Sum());
        return Task.CompletedTask;
    }
}
