/*
 * Authenticates requests for an ASP.NET Core authentication scheme by matching the X-Api-Key
 * header against the BRAVINOR_API_KEY configuration value. HandleAuthenticateAsync stores each
 * failure reason in HttpContext.Items, and HandleChallengeAsync reads it back, so the two share
 * per-request state and the challenge can report why authentication failed. A match yields a
 * principal with fixed api-key claims. The challenge writes no response; it throws
 * UnauthorizedAccessException.
 */
using System;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using BraviNor.Base.Constants;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace BraviNor.Base.Auth;

/// <summary>
/// Authentication handler that enforces API key authentication using the <c>X-Api-Key</c> header.
/// </summary>
internal sealed class ApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
	/// <summary>
	/// Items key that carries the failure reason from authentication to the challenge within the
	/// same request.
	/// </summary>
	private const string ChallengeMessageItemKey = "__ApiKeyChallengeMessage";
	private readonly IConfiguration _configuration;

	public ApiKeyAuthenticationHandler(
		IOptionsMonitor<AuthenticationSchemeOptions> options,
		ILoggerFactory logger,
		UrlEncoder encoder,
		IConfiguration configuration)
		: base(options, logger, encoder)
	{
		_configuration = configuration;
	}

	protected override Task<AuthenticateResult> HandleAuthenticateAsync()
	{
		// Unlike the attribute, a null key and a blank key both give the same error here, and a
		// configuration problem throws instead of returning a failed result.
		var requiredApiKey = _configuration[ConfigurationKeys.BRAVINOR_API_KEY];
		if (string.IsNullOrWhiteSpace(requiredApiKey))
		{
			throw new InvalidOperationException(
				$"Required API key configuration '{ConfigurationKeys.BRAVINOR_API_KEY}' must not be empty or whitespace.");
		}

		if (!Request.Headers.TryGetValue(BaseAuthenticationSchemes.ApiKeyHeaderName, out var providedApiKey))
		{
			Context.Items[ChallengeMessageItemKey] =
				$"Missing required '{BaseAuthenticationSchemes.ApiKeyHeaderName}' header.";
			// The Fail message and the stored challenge message are the same string, so logs and
			// the challenge agree.
			return Task.FromResult(AuthenticateResult.Fail((string)Context.Items[ChallengeMessageItemKey]));
		}

		var requiredBytes = Encoding.UTF8.GetBytes(requiredApiKey);
		var providedBytes = Encoding.UTF8.GetBytes(providedApiKey.ToString());
		// The && short-circuits, so FixedTimeEquals runs only on byte arrays of equal length.
		var valid = requiredBytes.Length == providedBytes.Length &&
			CryptographicOperations.FixedTimeEquals(providedBytes, requiredBytes);

		if (!valid)
		{
			Context.Items[ChallengeMessageItemKey] = "Invalid API key.";
			return Task.FromResult(AuthenticateResult.Fail((string)Context.Items[ChallengeMessageItemKey]));
		}

		// The claims are constant, so every caller holding the key gets the same identity, named
		// "api-key".
		var identity = new ClaimsIdentity(
			[
				new Claim(ClaimTypes.NameIdentifier, "api-key"),
				new Claim(ClaimTypes.Name, "api-key"),
				new Claim("auth_method", "api_key")
			],
			Scheme.Name);
		var principal = new ClaimsPrincipal(identity);
		var ticket = new AuthenticationTicket(principal, Scheme.Name);

		return Task.FromResult(AuthenticateResult.Success(ticket));
	}

	protected override Task HandleChallengeAsync(AuthenticationProperties properties)
	{
		// When no reason was stored, as when authentication did not fail in this request, the
		// message falls back to the missing-header text; a stored null value gives a null message.
		var message = Context.Items.TryGetValue(ChallengeMessageItemKey, out var value)
			? value?.ToString()
			: $"Missing required '{BaseAuthenticationSchemes.ApiKeyHeaderName}' header.";
		throw new UnauthorizedAccessException(message);
	}
}
