using Assets.Core.Analytics.Common.Data;
using Assets.Core.Analytics.Unity.Data;
using Assets.Core.Analytics.Unity.Services;
using Assets.Core.Configuration.Services;
using Assets.Core.Configuration.Unity.Data;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Assets.Core.Analytics.Unity.Tests
{
    public class AnalyticsServiceTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _uri = $"http://localhost:{FreePort()}/";

        public AnalyticsServiceTests()
        {
            _listener.Prefixes.Add(_uri);
            _listener.Start();
        }

        public void Dispose() => _listener.Close();

        [Fact]
        public async Task FlushAsyncPostsCapturedEventsAsOneBodyAndRecordsTheFlush()
        {
            var service = new AnalyticsService(new Monitor(Configuration(_uri)));
            service.Capture(new Event { Name = "a" });
            service.Capture(new Event { Name = "b" });
            ConfigurationUnityData.Instance.AnalyticsLastFlush = null;

            var flush = service.FlushAsync();
            Assert.Equal("/ {\"Events\":[{\"Name\":\"a\"},{\"Name\":\"b\"}]}", await Answer());
            await flush;
            Assert.NotNull(ConfigurationUnityData.Instance.AnalyticsLastFlush);
        }

        [Fact]
        public async Task StartedServiceSendsAfterMaxBatchIntervalAndStopSendsTheRest()
        {
            var configuration = Configuration(_uri);
            configuration.MaxBatchInterval = TimeSpan.FromMilliseconds(200);
            var service = new AnalyticsService(new Monitor(configuration));
            service.Start();
            service.Capture(new Event { Name = "a" });
            Assert.Equal("/ {\"Events\":[{\"Name\":\"a\"}]}", await Answer());

            service.Capture(new Event { Name = "b" });
            var stop = service.Stop();
            Assert.Equal("/ {\"Events\":[{\"Name\":\"b\"}]}", await Answer());
            await stop;
        }

        [Fact]
        public async Task FailedSendsAreLoggedAndTheNextFlushSendsAgain()
        {
            var log = new StringWriter();
            Console.SetError(log);
            var service = new AnalyticsService(new Monitor(Configuration(_uri)));
            service.Capture(new Event { Name = "a" });
            var flush = service.FlushAsync();
            await Answer(HttpStatusCode.InternalServerError);
            await flush;
            Assert.Contains("Got Success status code \"500\"", log.ToString());

            service.Capture(new Event { Name = "b" });
            flush = service.FlushAsync();
            Assert.Equal("/ {\"Events\":[{\"Name\":\"b\"}]}", await Answer());
            await flush;

            var offline = new AnalyticsService(new Monitor(Configuration($"http://localhost:{FreePort()}/")));
            offline.Capture(new Event { Name = "c" });
            await offline.FlushAsync();
            Assert.Contains("Got ConnectionError error", log.ToString());
        }

        [Fact]
        public async Task ChangedConfigurationIsUsedForTheNextSend()
        {
            var monitor = new Monitor(Configuration(_uri + "old"));
            var service = new AnalyticsService(monitor);
            monitor.Change(Configuration(_uri + "new"));
            service.Capture(new Event { Name = "a" });

            var flush = service.FlushAsync();
            Assert.StartsWith("/new ", await Answer());
            await flush;
        }

        [Fact]
        public async Task NullAnalyticsServiceSendsNothing()
        {
            var service = new NullAnalyticsService();
            service.Start();
            service.Capture(new Event { Name = "a" });
            await service.FlushAsync();
            await service.Stop();
            var request = _listener.GetContextAsync();
            Assert.False(await Task.WhenAny(request, Task.Delay(300)) == request);
        }

        private static AnalyticsConfiguration Configuration(string uri) => new AnalyticsConfiguration
        {
            Uri = uri,
            MaxBatchInterval = TimeSpan.FromHours(1),
            MinBatchSize = 1,
            MaxBatchSize = 50,
        };

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Answers the next request and returns its path and body.
        /// </summary>
        private async Task<string> Answer(HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            using var reader = new StreamReader(context.Request.InputStream);
            var request = $"{context.Request.Url.AbsolutePath} {await reader.ReadToEndAsync()}";
            context.Response.StatusCode = (int)statusCode;
            context.Response.Close();
            return request;
        }

        private class Event : IAnalyticsEvent
        {
            public string Name;
        }

        private class Monitor : IConfigurationMonitor<AnalyticsConfiguration>
        {
            public Monitor(AnalyticsConfiguration configuration) => CurrentValue = configuration;

            public AnalyticsConfiguration CurrentValue { get; private set; }

            public event Action Changed;

            public void Change(AnalyticsConfiguration configuration)
            {
                CurrentValue = configuration;
                Changed?.Invoke();
            }
        }
    }
}
