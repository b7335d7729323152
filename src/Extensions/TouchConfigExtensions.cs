/*
 * Registers TouchConfigStorage as the scoped ITouchConfigStorage, one instance per request or job
 * scope.
 */
using BraviNor.Base.Interfaces;
using BraviNor.Base.Storages;

namespace BraviNor.Base.Extensions
{
    public static class TouchConfigExtensions
    {
        public static void AddTouchConfig(this IServiceCollection services)
        {
            services.AddScoped<ITouchConfigStorage, TouchConfigStorage>();
        }
    }
}
