// Example caller: sends each line of standard input as an analytics event to the server at the Uri
// given as its argument, and sends what is left when input ends.
using Assets.Core.Analytics.Common.Data;
using Assets.Core.Analytics.Unity.Data;
using Assets.Core.Analytics.Unity.Services;
using Assets.Core.Configuration.Services;
using System;

var configuration = new AnalyticsConfiguration
{
    Uri = args[0],
    MinBatchInterval = TimeSpan.FromSeconds(10),
    MaxBatchInterval = TimeSpan.FromSeconds(10),
    MinBatchSize = 1,
    MaxBatchSize = 50,
};
var analyticsService = new AnalyticsService(new ConfigurationMonitor(configuration));
analyticsService.Start();
string line;

while ((line = Console.ReadLine()) is not null)
{
    analyticsService.Capture(new LineEvent { Line = line });
}

await analyticsService.Stop();

internal class ConfigurationMonitor : IConfigurationMonitor<AnalyticsConfiguration>
{
    public ConfigurationMonitor(AnalyticsConfiguration configuration) => CurrentValue = configuration;

    public AnalyticsConfiguration CurrentValue { get; }

    /// <summary>
    /// This configuration never changes.
    /// </summary>
    public event Action Changed { add { } remove { } }
}

internal class LineEvent : IAnalyticsEvent
{
    public string Line;
}
