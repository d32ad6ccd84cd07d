/*
 * Endpoint address, plus the timing and size limits AnalyticsService applies when batching queued
 * events.
 */
using System;

namespace Assets.Core.Analytics.Unity.Data
{
    public class AnalyticsConfiguration
    {
        public string Uri;

        public TimeSpan MinBatchInterval;

        public TimeSpan MaxBatchInterval;

        public int MinBatchSize;

        public int MaxBatchSize;
    }
}
