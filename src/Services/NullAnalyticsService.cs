using Assets.Core.Analytics.Common.Data;
using System.Threading.Tasks;

namespace Assets.Core.Analytics.Unity.Services
{
    /// <inheritdoc />
    public class NullAnalyticsService : IAnalyticsService
    {
        /// <inheritdoc />
        public void Start() { }

        /// <inheritdoc />
        public Task Stop() => Task.CompletedTask;

        /// <inheritdoc />
        public void Capture<T>(in T @event) where T : IAnalyticsEvent { }

        /// <inheritdoc />
        public void FlushAndForget() { }

        /// <inheritdoc />
        public Task FlushAsync() => Task.CompletedTask;
    }
}
