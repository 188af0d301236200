/*
 * Sits in the telemetry chain ahead of sampling. For items that support sampling, it sets the
 * sampling percentage to 100 when the item is a trace at or above a configured severity, or when
 * it carries a CategoryName starting with a configured prefix. Every item, changed or not, is then
 * passed to the next processor.
 */
using System;
using System.Linq;

using Oblatix.ManicTime.Shared.Helpers;

using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

#pragma warning disable 1591
namespace Oblatix.ManicTime.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor: ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[]? _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
        {
            this._next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories=excludedCategories;
            _excludedMinSeverityLevel=excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            // Items that do not support sampling pass through untouched. Severity is checked
            // first, and either match alone is enough.
            if(telemetry is ISupportSampling telemetryWithSampling)
            {
                if(this.IsExcludedSeverityLevel(telemetry)||this.IsExcludedCategory(telemetry))
                    telemetryWithSampling.SamplingPercentage=100;
            }


            this._next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if(this._excludedMinSeverityLevel.HasValue)
            {
                if(telemetry is TraceTelemetry traceTelemetry)
                {
                    // With a minimum of Warning, traces at Warning, Error or Critical match; a
                    // trace with no severity compares false.
                    if(traceTelemetry.SeverityLevel>=this._excludedMinSeverityLevel)
                        return true;
                }
            }


            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            if(this._excludedCategories?.Any()==true)
            {
                // Items without properties, without a CategoryName, or with a blank one never
                // match.
                if(telemetry is ISupportProperties withProperties&&withProperties.Properties.TryGetValue("CategoryName", out var categoryName)&&!String.IsNullOrWhiteSpace(categoryName))
                {
                    foreach(var excludedCategory in this._excludedCategories)
                    {
                        // Prefix match ignoring case: an excluded "Microsoft.AspNetCore" matches
                        // the category "microsoft.aspnetcore.Hosting".
                        if(categoryName.StartsWith(excludedCategory, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }


            return false;
        }
    }
}
#pragma warning restore 1591
