namespace BraviNor.Base.Attributes;

/// <summary>
/// Names a queue job, its cron schedule and its timeout; a timeout of zero minutes means unset.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class JobAttribute : Attribute
{
    public string Name { get; }
    public string Expression { get; }
    public TimeSpan Timeout { get; }

    public JobAttribute(string name, string expression, int timeoutMinutes = 0)
    {
        Name = name;
        Expression = expression;
        Timeout = TimeSpan.FromMinutes(timeoutMinutes);
    }
}
