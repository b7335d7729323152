/*
 * Serves single-page applications from folders under wwwroot/applications in the content root,
 * each mounted at /app/<endpoint> below the optional path base. When several applications share an
 * endpoint, only the first is kept, and applications with no path are skipped. Missing folders are
 * created, so an empty folder is still mapped.
 */
using BraviNor.Base.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BraviNor.Base.Extensions;
internal static class StaticFilesExtensions
{
    internal static void UseStaticApplications(this IApplicationBuilder app, string pathBase, IEnumerable<IStaticApplicationOptions> staticApplications, string contentRootPath)
    {
        var staticApplicationPath = Path.Combine(contentRootPath, "wwwroot", "applications");
        Directory.CreateDirectory(staticApplicationPath);

        if (staticApplications != null)
        {
            staticApplications = staticApplications.DistinctBy(a => a.Endpoint);
            foreach (var application in staticApplications)
            {
                if (!string.IsNullOrWhiteSpace(application.ApplicationPath))
                {
                    // ApplicationPath is overwritten with the absolute lower-cased folder, so
                    // "Admin" becomes <contentRoot>/wwwroot/applications/admin, and the options
                    // object keeps this changed value.
                    application.ApplicationPath = Path.Combine(staticApplicationPath, application.ApplicationPath.ToLower());
                    Directory.CreateDirectory(application.ApplicationPath);

                    AddApplication(app, pathBase, application);
                }
            }
        }
    }

    private static void AddApplication(IApplicationBuilder app, string pathBase, IStaticApplicationOptions application)
    {
        var clientPath = $"/app/{application.Endpoint.ToLower()}";

        if (!string.IsNullOrEmpty(pathBase))
        {
            // A slash is put in front here, so "portal" with endpoint "Shop" maps
            // /portal/app/shop.
            clientPath = $"/{pathBase}{clientPath}";
        }

        app.Map(clientPath, cfg =>
        {
            var clientAppDist = new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(application.ApplicationPath)
            };

            cfg.UseSpaStaticFiles(clientAppDist);
            // UseSpa serves the default page from the same folder for requests that nothing else
            // handled, which lets client-side routes load.
            cfg.UseSpa(spa =>
            {
                spa.Options.SourcePath = application.ApplicationPath;
                spa.Options.DefaultPageStaticFileOptions = clientAppDist;
            });
        });
    }
}
