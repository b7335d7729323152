/*
 * Holds a registration outcome: feed id, newness and the previous last-used time.
 */
namespace BraviNor.Base.Entities
{
    internal sealed record FeedRegistrationResult(int FeedId, bool IsNew, DateTime PreviousLastUsed);
}
