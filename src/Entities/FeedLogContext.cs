namespace BraviNor.Base.Entities;

/// <summary>
/// Logging dimensions carried into every job.
/// </summary>
/// <param name="Project">The project or worker-family scope.</param>
/// <param name="Environment">The deployment environment.</param>
/// <param name="Component">The executing component.</param>
internal sealed record FeedLogContext(string Project, string Environment, string Component);
