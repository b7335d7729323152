/*
 * Derives a lowercase scope from the path base, so "/Orders/" gives "orders" and a blank value
 * gives "common".
 */
using BraviNor.Base.Entities;

namespace BraviNor.Base.Helpers;

internal static class FeedExecutionIdentity
{
   internal static string Scope(BaseServiceOptions options)
   {
      var scope = options.PathBase?.Trim('/').ToLowerInvariant();
      return string.IsNullOrWhiteSpace(scope) ? "common" : scope;
   }
}
