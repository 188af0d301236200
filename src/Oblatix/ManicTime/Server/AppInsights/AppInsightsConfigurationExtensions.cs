/*
 * Adds an extra processor and Application Insights sampling to the default telemetry sink when a
 * sampling percentage from 0 to 100 is configured, then logs the settings used.
 */
using System.Linq;

using Oblatix.ManicTime.Shared;

using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights
{
    using System;

    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;

    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings=app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            // A null Percentage fails both comparisons, so sampling is left unconfigured. For
            // example, 25 enables 25% sampling, while 150 or null skips this whole block.
            if(settings.Percentage>=0&&settings.Percentage<=100)
            {
                var chain = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;


                // The extra processor is inserted only when a category or severity exclusion is
                // set. Because it is added before UseSampling, it sees each item first.
                if(settings.ExcludedCategories!=null||settings.ExcludedMinSeverityLevel.HasValue)
                {
                    chain=chain.Use(c => new ExtendedSamplingTelemetryProcessor(c, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
                }


                // Build applies the chain; without it, neither processor would run.
                chain.UseSampling((double)settings.Percentage, settings.ExcludedTypes==null ? null : String.Join(",", settings.ExcludedTypes)).Build();

                var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
                logger.LogInformation("Sampling enabled: " + settings.ToJson(Newtonsoft.Json.Formatting.None));
            }


            return app;
        }
    }
}
