/*
 * Sets up optional Application Insights sampling from AppInsightsSamplingSettings.
 * ConfigureAppInsights reads the settings and acts only when Percentage is between 0 and 100. It
 * then extends the default sink's processor chain with an ExtendedSamplingTelemetryProcessor, when
 * exclusions are set, followed by the standard sampling processor. The extended processor sets
 * SamplingPercentage to 100 on chosen traces and categorised items before the standard sampler
 * runs.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var appInsightsSamplingSettings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
        // A null Percentage does not match this pattern, so sampling stays unconfigured, and the
        // null-forgiving Value below relies on this check. For example, 25 enables sampling, while
        // 150 or null skip it.
        if (appInsightsSamplingSettings.Percentage is >= 0 and <= 100)
        {
            var telemetrySink = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink;
            var chainBuilder = telemetrySink.TelemetryProcessorChainBuilder;
            // An empty ExcludedCategories array still adds the processor, but IsExcludedCategory
            // then always returns false.
            if (appInsightsSamplingSettings.ExcludedCategories != null || appInsightsSamplingSettings.ExcludedMinSeverityLevel.HasValue)
            {
                // This is registered before UseSampling, so it runs ahead of the sampler in the
                // chain.
                chainBuilder.Use(next => new ExtendedSamplingTelemetryProcessor(next, appInsightsSamplingSettings.ExcludedCategories,
                    appInsightsSamplingSettings.ExcludedMinSeverityLevel));
            }
            // ExcludedTypes are joined with commas, so ["Event","Exception"] becomes
            // "Event,Exception". A null list passes no excluded types.
            chainBuilder.UseSampling(appInsightsSamplingSettings.Percentage!.Value, excludedTypes: appInsightsSamplingSettings.ExcludedTypes == null ? null : string.Join(",", appInsightsSamplingSettings.ExcludedTypes));
            // Build applies the processors added above to the sink; without it they do not take
            // effect.
            chainBuilder.Build();
            
            app.ApplicationServices.GetService<ILoggerFactory>()!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!)
                .LogInformation("Sampling enabled: " + appInsightsSamplingSettings.ToJson());
        }

        return app;
    }
}

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        // Items that do not support sampling pass through unchanged.
        if (telemetry is ISupportSampling telemetryItem)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                telemetryItem.SamplingPercentage = 100.0;
            }
        }

        // Every item is forwarded; this processor only marks items and never drops them.
        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry item)
    {
        if (_excludedMinSeverityLevel.HasValue &&
            item is TraceTelemetry traceTelemetry)
        {
            // The comparison follows the SeverityLevel enum order. With Warning as the minimum,
            // Warning, Error and Critical traces are marked, but Information traces are not.
            return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel.Value;
        }
            
        return false;
    }
    
    private bool IsExcludedCategory(ITelemetry item)
    {
        if (_excludedCategories?.Any() == true &&
            item is ISupportProperties telemetryItem &&
            telemetryItem.Properties.TryGetValue("CategoryName", out var categoryName) &&
            categoryName.IsNotNullOrWhiteSpace())
        {
            // Each excluded category is a case-insensitive prefix. An entry "Microsoft" matches
            // the category "microsoft.AspNetCore.Hosting".
            return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
        }
            
        return false;
    }
}

public class AppInsightsSamplingSettings
{
    /// <summary>
    /// When null or outside 0 to 100, ConfigureAppInsights skips the whole sampling setup.
    /// </summary>
    public double? Percentage { get; set; }
    public string[]? ExcludedTypes { get; set; }
    public string[]? ExcludedCategories { get; set; }
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
