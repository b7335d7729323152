/*
 * Builds the configuration key selectors a set of feed jobs needs: a fixed base set, blob storage
 * keys when blobs are used, then each job's own selectors.
 */
using BraviNor.Base.Constants;
using BraviNor.Base.Entities;

namespace BraviNor.Base.Helpers;

public static class FeedConfigurationSelectors
{
   public static IReadOnlyList<string> ForJobs(IReadOnlyList<FeedJobDefinition> jobs, bool useBlobs)
   {
      ArgumentNullException.ThrowIfNull(jobs);
      var selectors = new List<string> {
         ConfigurationKeys.APPLICATIONDB_CONNECTION_STRING,
         ConfigurationKeys.TEAMS_WEBHOOK_URL,
         "FeedLogging:*",
         "Sentry:*",
      };
      if (useBlobs) {
         selectors.Add(ConfigurationKeys.BLOB_STORAGE_URI);
         selectors.Add("BLOB_STORAGE_CONNECTION_STRING");
      }
      selectors.AddRange(jobs.SelectMany(job => job.ConfigurationSelectors));
      // Duplicates are removed by exact, case-sensitive match, and the first occurrence keeps its
      // position.
      return selectors.Distinct(StringComparer.Ordinal).ToArray();
   }
}
