namespace Assets.Core.Analytics.Common.Data
{
    /// <summary>
    /// Implemented by every event that an analytics service captures.
    /// </summary>
    public interface IAnalyticsEvent
    {
    }
}
