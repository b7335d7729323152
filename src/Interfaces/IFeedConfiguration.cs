using BraviNor.Base.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Interfaces;

public interface IFeedConfiguration
{
	/// <summary>
	/// Registers a feed module's services; runs after the base services, so it may replace them.
	/// </summary>
	void Configure(IServiceCollection services, IConfiguration configuration, BaseServiceOptions options);
}
