/*
 * Registers logging with the service container: earlier providers are cleared, then messages at
 * Debug and above go both to NLog, set up from the file at configPath, and to the console.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace BraviNor.Base.Services.Logger
{
    public static class LoggerExtensions
    {
        public static void ConfigureLoggerService(this IServiceCollection services, string configPath)
        {
            services.AddLogging(loggingBuilder =>
            {

                //configure Logger
                loggingBuilder.ClearProviders();
                // Trace messages are filtered out here before any provider sees them, whatever
                // level the NLog file itself allows.
                loggingBuilder.SetMinimumLevel(LogLevel.Debug);
                loggingBuilder.AddNLog(configPath);
                loggingBuilder.AddConsole();
            });
        }
    }
}
