/*
 * Holds a publication outcome: job name, published execution ids and a skipped flag.
 */
namespace BraviNor.Base.Entities
{
    public sealed record FeedPublicationResult(string JobName, IReadOnlyList<Guid> PublishedExecutionIds, bool WasSkipped = false);
}
