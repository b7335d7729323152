/*
 * Scheme name and header name shared by the API key handler and the attribute.
 */
namespace BraviNor.Base.Auth;

internal static class BaseAuthenticationSchemes
{
	internal const string ApiKey = "ApiKey";
	internal const string ApiKeyHeaderName = "X-Api-Key";
}
