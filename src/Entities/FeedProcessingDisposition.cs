/*
 * Possible outcomes for a feed processing attempt; Acquired is the zero value and so the default.
 */
namespace BraviNor.Base.Entities;

public enum FeedProcessingDisposition
{
	Acquired,
	Busy,
	Completed,
	Poisoned,
	Parked,
	Untracked
}
