namespace BraviNor.Base.Constants;

/// <summary>
/// Names of the settings the library reads; each value is the setting's own name.
/// </summary>
public static class ConfigurationKeys
{
    public const string APP_CONFIG_URI = nameof(APP_CONFIG_URI);
    public const string APPLICATIONDB_CONNECTION_STRING = nameof(APPLICATIONDB_CONNECTION_STRING);
    public const string PATH_BASE = nameof(PATH_BASE);
    public const string QUEUE_STORAGE_URI = nameof(QUEUE_STORAGE_URI);
    public const string TEAMS_WEBHOOK_URL = nameof(TEAMS_WEBHOOK_URL);
    public const string BLOB_STORAGE_URI = nameof(BLOB_STORAGE_URI);
    public const string BRAVINOR_API_KEY = nameof(BRAVINOR_API_KEY);
    public const string FEED_EXECUTION_QUEUE_NAME = nameof(FEED_EXECUTION_QUEUE_NAME);
}
