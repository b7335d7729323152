/*
 * Wires Hangfire into the host. AddCronjobs finds entry-assembly classes carrying CronAttribute,
 * turns each non-blank Name into a lowercased queue alongside "default", and registers SQL Server
 * storage plus a server listening on those queues. UseCronjobs mounts the dashboard at /hangfire
 * and schedules two recurring DownloaderInitializer jobs, so AddCronjobs must run at service
 * registration first.
 */
using System.Reflection;
using BraviNor.Base.Attributes;
using BraviNor.Base.Helpers;
using BraviNor.Base.Services;
using Hangfire;

namespace BraviNor.Base.Extensions
{
    public static class CronjobExtensions
    {
        public static IServiceCollection AddCronjobs(this IServiceCollection services, string connectionString)
        {
            var cronTypes = TypeHelper.GetAttributeTypes<CronAttribute>(System.Reflection.Assembly.GetEntryAssembly());
            // The default queue is kept so jobs enqueued without a named queue are still
            // processed.
            var queues = new List<string>() { "default" };

            foreach (var t in cronTypes)
            {
                var cronjob = t.GetCustomAttribute<CronAttribute>();
                if (!string.IsNullOrWhiteSpace(cronjob?.Name))
                {
                    // Example: a class marked Cron("News", ...) adds the queue "news".
                    queues.Add(cronjob.Name.ToLower());
                }
            }

            services.AddHangfire(x =>
            {
                x.UseSqlServerStorage(connectionString);
            });
            services.AddHangfireServer(opt =>
            {
                opt.Queues = queues.ToArray();
            });

            return services;
        }

        public static IApplicationBuilder UseCronjobs(this IApplicationBuilder app, string dashboardTitle)
        {
            app.UseHangfireDashboard("/hangfire", new DashboardOptions()
            {
                DashboardTitle = dashboardTitle
            });

            // AddOrUpdate with a fixed id replaces the schedule on each startup instead of adding
            // another.
            RecurringJob.AddOrUpdate<DownloaderInitializer>("RegisterJobs", x => x.RegisterDownloaders(), Cron.Daily);
            RecurringJob.AddOrUpdate<DownloaderInitializer>("RemoveFailedJobs", x => x.RemoveFailedJobs(), Cron.Monthly);

            return app;
        }
    }
}
