// Example caller: sends each line of standard input as an analytics event to the Uri given as its argument.
using Assets.Core.Analytics.Common.Data;
using Assets.Core.Analytics.Unity.Data;
using Assets.Core.Analytics.Unity.Services;
using Assets.Core.Configuration.Services;
using System;

var configuration = new AnalyticsConfiguration
{
    Uri = args[0],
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

    // This configuration never changes.
    public event Action Changed { add { } remove { } }
}

internal class LineEvent : IAnalyticsEvent
{
    public string Line;
}
