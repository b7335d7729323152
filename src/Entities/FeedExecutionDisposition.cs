namespace BraviNor.Base.Entities;

/// <summary>
/// What a worker does with a delivered execution message after asking the execution store.
/// </summary>
public enum FeedExecutionDisposition
{
	Process,
	Busy,
	NotDue,
	NotPublished,
	AlreadyClaimed,
	Superseded,
	OfflineSkipped
}
