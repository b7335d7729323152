/*
 * Adds path-base middleware after normalizing the value: blank input becomes empty, and a missing
 * leading slash is added, so "api" becomes "/api".
 */
using Microsoft.AspNetCore.Builder;

namespace BraviNor.Base.Extensions
{
    public static class PathBaseExtensions
    {
        public static IApplicationBuilder UseCustomPathBase(this IApplicationBuilder app, string pathBase)
        {
            pathBase = string.IsNullOrWhiteSpace(pathBase) ? "" : pathBase;
            if (!string.IsNullOrWhiteSpace(pathBase) && !pathBase.StartsWith("/"))
            {
                pathBase = "/" + pathBase;
            }

            return app.UsePathBase(pathBase);
        }
    }
}
