/*
 * Contract for capturing analytics events and flushing them; AnalyticsService posts them in
 * batches to a web endpoint, while NullAnalyticsService discards everything.
 */
using Assets.Core.Analytics.Common.Data;
using System.Threading.Tasks;

namespace Assets.Core.Analytics.Unity.Services
{
    public interface IAnalyticsService
    {
        void Start();

        Task Stop();

        void Capture<T>(in T @event) where T : IAnalyticsEvent;

        void FlushAndForget();

        Task FlushAsync();
    }
}
