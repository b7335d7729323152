/*
 * Authorizes an MVC controller or action by comparing the X-Api-Key request header with a key read
 * from configuration. OnAuthorizationAsync skips the check when the endpoint allows anonymous
 * access or when BaseServiceOptions.UseAuthentication is false. Otherwise it resolves
 * BaseServiceOptions and IConfiguration from the request services, so the key is read again on
 * every request. A missing or blank configured key throws InvalidOperationException. A missing
 * header or a wrong key throws UnauthorizedAccessException instead of setting context.Result, so a
 * rejection surfaces as an exception, not as a filter result.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BraviNor.Base.Auth;
using BraviNor.Base.Constants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace BraviNor.Base.Attributes;

/// <summary>
/// Enforces API key authentication for a controller action using a request header compared
/// against a configuration value using a constant-time comparison.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false)]
public class ApiKeyAttribute : Attribute, IAsyncAuthorizationFilter
{
	/// <summary>
	/// This is the same header name the API key authentication handler reads, so the attribute and
	/// the scheme look at one header.
	/// </summary>
	private const string ApiKeyHeaderName = BaseAuthenticationSchemes.ApiKeyHeaderName;

	private readonly string _configKeyName;

	/// <summary>
	/// With no argument, the key is read from the ConfigurationKeys.BRAVINOR_API_KEY setting.
	/// </summary>
	public ApiKeyAttribute()
		: this(ConfigurationKeys.BRAVINOR_API_KEY)
	{
	}

	public ApiKeyAttribute(string configKeyName)
	{
		// A blank key name fails when the attribute is built, not later on a request.
		if (string.IsNullOrWhiteSpace(configKeyName))
		{
			throw new ArgumentException("Configuration key name must not be null or whitespace.", nameof(configKeyName));
		}

		_configKeyName = configKeyName;
	}

	/// <inheritdoc />
	public Task OnAuthorizationAsync(AuthorizationFilterContext context)
	{
		var endpoint = context.HttpContext.GetEndpoint();
		// Any one of three sources of anonymous metadata skips the check: endpoint metadata, the
		// filter pipeline, or the action descriptor.
		if (endpoint?.Metadata.GetMetadata<IAllowAnonymous>() is not null ||
			context.Filters.OfType<IAllowAnonymousFilter>().Any() ||
			context.ActionDescriptor.EndpointMetadata.OfType<IAllowAnonymous>().Any())
		{
			return Task.CompletedTask;
		}

		// GetRequiredService throws if BaseServiceOptions is not registered, even on endpoints
		// that would pass the key check.
		var useAuthentication = context.HttpContext.RequestServices
			.GetRequiredService<Entities.BaseServiceOptions>()
			.UseAuthentication;

		if (!useAuthentication)
		{
			return Task.CompletedTask;
		}

		var configuration = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
		// An absent setting (null) and a blank one give different messages but the same exception
		// type.
		var requiredApiKey = configuration[_configKeyName] ??
			throw new InvalidOperationException($"Missing required API key configuration '{_configKeyName}'.");
		if (string.IsNullOrWhiteSpace(requiredApiKey))
		{
			throw new InvalidOperationException(
				$"Required API key configuration '{_configKeyName}' must not be empty or whitespace.");
		}

		if (!context.HttpContext.Request.Headers.TryGetValue(ApiKeyHeaderName, out var providedApiKey))
		{
			throw new UnauthorizedAccessException($"Missing required '{ApiKeyHeaderName}' header.");
		}

		var requiredBytes = Encoding.UTF8.GetBytes(requiredApiKey);
		// StringValues.ToString joins repeated header values with commas, so sending the header
		// twice yields a combined string that cannot match.
		var providedBytes = Encoding.UTF8.GetBytes(providedApiKey.ToString());
		// Lengths are compared first, and FixedTimeEquals runs only when they agree; for example,
		// a configured "abc" (3 bytes) against a header "abcd" (4 bytes) is rejected here.
		var valid = requiredBytes.Length == providedBytes.Length;
		if (!valid || !CryptographicOperations.FixedTimeEquals(providedBytes, requiredBytes))
		{
			throw new UnauthorizedAccessException("Invalid API key.");
		}

		return Task.CompletedTask;
	}
}
