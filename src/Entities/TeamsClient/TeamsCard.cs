namespace BraviNor.Base.Entities.TeamsClient;

/// <summary>
/// The message posted to the Teams webhook.
/// </summary>
public sealed class TeamsCard
{
    public string Title { get; set; }

    public string Text { get; set; }
}
