/*
 * Registers MVC controllers and adds this library's assembly, located through LogsController, as
 * an application part so a host application discovers its controllers; it also adds
 * IHttpClientFactory, the HTTP context accessor and camelCase JSON naming for minimal-API
 * serialization.
 */
using System.Reflection;
using System.Text.Json;
using BraviNor.Base.Controllers;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Mvc.ApplicationParts;

namespace BraviNor.Base.Extensions
{
    public static class HttpServiceExtensions
    {
        public static void AddHttpServices(this IServiceCollection services)
        {
            var assembly = typeof(LogsController).Assembly;
            services.AddControllers().PartManager.ApplicationParts.Add(new AssemblyPart(assembly));
            services.AddHttpClient();
            services.AddHttpContextAccessor();
            services.ConfigureHttpJsonOptions(options =>
            {
                options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            });
        }
    }
}
