/*
 * Adds the UI request authentication middleware, which runs at the point in the pipeline where
 * UseUi is called.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
    {
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }
}
