/*
 * Carries a schedule name, a cron expression and a retry flag as read-only metadata on a single
 * class; AddCronjobs reads the name by reflection to build Hangfire queues.
 */
namespace BraviNor.Base.Attributes
{
    /// <summary>
    /// Extend an IBaseFeed class with a Cron attribute if the featch method needs to run on a cron expression.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class CronAttribute : Attribute
    {
        public string Name { get; }
        public string Expression { get; }
        /// <summary>
        /// Defaults to false when the constructor argument is omitted.
        /// </summary>
        public bool RetryOnError { get; }

        public CronAttribute(string name, string expression, bool retryOnError = false)
        {
            Name = name;
            Expression = expression;
            RetryOnError = retryOnError;
        }
    }
}
