/*
 * Sets up logging and a live log viewer inside the Hangfire dashboard. ConfigureLoggerService
 * replaces all providers with NLog, read from configPath, plus the console, logging from Debug
 * upward. UseLoggerHub serves the Pages/Logs folder beside the assembly at /hangfire/logs/iframe,
 * adds a Logs dashboard page and menu entry, and maps LogHub at /hubs/logs.
 */
using BraviNor.Base.Hubs;
using BraviNor.Base.Pages.Logs;
using BraviNor.Base.Services.Logger;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using NLog;
using NLog.Extensions.Logging;
using System.Reflection;

namespace BraviNor.Base.Extensions
{
    public static class LoggerExtensions
    {
        public static void ConfigureLoggerService(this IServiceCollection services, string configPath)
        {
            services.AddLogging(loggingBuilder =>
            {
                // HTTPTarget is registered before AddNLog loads the config, so a config that
                // references it can resolve the target type.
                LogManager.Setup()
                    .SetupExtensions(ext => ext.RegisterTarget<HTTPTarget>());

                // Clearing first drops the host's default providers, leaving only NLog and the
                // console.
                loggingBuilder.ClearProviders();
                loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
                loggingBuilder.AddNLog(configPath);
                loggingBuilder.AddConsole();
            });
        }

        public static void UseLoggerHub(this WebApplication app)
        {
            var assemblyLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            app.UseFileServer(new FileServerOptions
            {
                FileProvider = new PhysicalFileProvider(System.IO.Path.Join(assemblyLocation, "Pages", "Logs")),
                RequestPath = "/hangfire/logs/iframe"
            });

            DashboardRoutes.Routes.AddRazorPage("/logs", x =>  new LogsPage());

            // The item is highlighted on /logs and on any dashboard path starting with it.
            NavigationMenu.Items.Add(page => new MenuItem("Logs", page.Url.To("/logs")) { Active = page.RequestPath.StartsWith("/logs") });

            app.MapHub<LogHub>("/hubs/logs");
        }
    }
}
