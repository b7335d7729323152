/*
 * Lists exception types that non-fatal catch filters must let propagate: out-of-memory, stack
 * overflow, access violation, AppDomain unload and bad image format.
 */
namespace BraviNor.Base.Helpers;

internal static class FeedExceptionPolicy
{
   internal static bool IsFatal(Exception exception) => exception is OutOfMemoryException
                                                                  or StackOverflowException
                                                                  or AccessViolationException
                                                                  or AppDomainUnloadedException
                                                                  or BadImageFormatException;
}
