using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    /// <summary>
    /// Applies middlewares related to handling POST requests to UI controller.
    /// </summary>
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
    {
        // The middleware reads route data, so it must be registered after routing has matched the
        // endpoint.
        app.UseMiddleware<UiRequestAuthenticationMiddleware>();

        return app;
    }
}
