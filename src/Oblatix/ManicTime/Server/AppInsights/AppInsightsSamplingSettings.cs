/*
 * Bound options for sampling: the percentage kept, the telemetry types exempt from sampling, and
 * the category prefixes or minimum trace severity that are forced to full sampling.
 */
namespace Oblatix.ManicTime.Server.AppInsights
{
    using Microsoft.ApplicationInsights.DataContracts;

    public class AppInsightsSamplingSettings
    {
        public double? Percentage { get; set; }
        public string[]? ExcludedTypes { get; set; }
        public string[]? ExcludedCategories { get; set; }
        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}
