/*
 * Runs AnalyticsService against a real HttpListener on a free localhost port, started in the
 * constructor and closed in Dispose. A test captures named events, then causes sends through
 * FlushAsync, Start's timer or Stop, and reads each posted request with Answer. Answer replies
 * with a chosen status and returns the request's path and body as one string. Each post waits for
 * that reply, so the send is started first and awaited only after Answer. Monitor stands in for
 * configuration so a test can swap it mid-run.
 */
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
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own port and listener.
        /// </summary>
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
            var service = Service(Configuration(_uri));
            Capture(service, "a", "b");
            // Instance is static and shared by all tests, so it is cleared here to make the
            // NotNull check prove that this flush set it.
            ConfigurationUnityData.Instance.AnalyticsLastFlush = null;
            // The leading "/ " is the request path from Answer; _uri ends in a slash, so the
            // service posts to the root.
            Assert.Equal("/ {\"Events\":[{\"Name\":\"a\"},{\"Name\":\"b\"}]}", await Flush(service));
            Assert.NotNull(ConfigurationUnityData.Instance.AnalyticsLastFlush);
        }

        [Fact]
        public async Task StartedServiceSendsAfterMaxBatchIntervalAndStopSendsTheRest()
        {
            var configuration = Configuration(_uri);
            configuration.MaxBatchInterval = TimeSpan.FromMilliseconds(200);
            // With MinBatchSize 2 and MinBatchInterval an hour, "a" and "b" reach the minimum
            // together, so the 200 ms timer sends them as one batch.
            configuration.MinBatchSize = 2;
            configuration.MinBatchInterval = TimeSpan.FromHours(1);
            var service = Service(configuration);
            service.Start();
            Capture(service, "a", "b");
            Assert.Equal("/ {\"Events\":[{\"Name\":\"a\"},{\"Name\":\"b\"}]}", await Answer());

            Capture(service, "c");
            // Stop is not awaited yet because its send of the lone "c", below MinBatchSize, waits
            // for Answer's reply.
            var stop = service.Stop();
            Assert.Equal("/ {\"Events\":[{\"Name\":\"c\"}]}", await Answer());
            await stop;
        }

        [Fact]
        public async Task FailedSendsAreLoggedAndTheNextFlushSendsAgain()
        {
            var log = new StringWriter();
            // The error log is expected on standard error, which the Debug stub's LogError writes
            // to.
            Console.SetError(log);
            var service = Service(Configuration(_uri));
            Capture(service, "a");
            await Flush(service, HttpStatusCode.InternalServerError);
            // The stub reports an HTTP 500 as Success with code 500, which gives this message.
            Assert.Contains("Got Success status code \"500\"", log.ToString());
            Capture(service, "b");
            // The failed batch is kept, so "a" goes out again together with "b".
            Assert.Equal("/ {\"Events\":[{\"Name\":\"a\"},{\"Name\":\"b\"}]}", await Flush(service));

            // Nothing listens on this second free port, so the post fails to connect; no Answer is
            // needed.
            var offline = Service(Configuration($"http://localhost:{FreePort()}/"));
            Capture(offline, "c");
            await offline.FlushAsync();
            Assert.Contains("Got ConnectionError error", log.ToString());
        }

        [Fact]
        public async Task ChangedConfigurationIsUsedForTheNextSend()
        {
            var monitor = new Monitor(Configuration(_uri + "old"));
            var service = new AnalyticsService(monitor);
            // Changed is raised after the service is built, so the service must read the new Uri
            // on the next send, giving path "/new".
            monitor.Change(Configuration(_uri + "new"));
            Capture(service, "a");
            Assert.StartsWith("/new ", await Flush(service));
        }

        [Fact]
        public async Task NullAnalyticsServiceSendsNothing()
        {
            var service = new NullAnalyticsService();
            Capture(service, "a");
            await service.FlushAsync();
            var request = _listener.GetContextAsync();
            // WhenAny returns the delay task when no request arrives within 300 ms.
            Assert.NotSame(request, await Task.WhenAny(request, Task.Delay(300)));
        }

        [Fact]
        public async Task FewerThanMinBatchSizeEventsWaitForMinBatchInterval()
        {
            var configuration = Configuration(_uri);
            configuration.MinBatchSize = 2;
            configuration.MinBatchInterval = TimeSpan.MaxValue;
            var service = Service(configuration);
            Capture(service, "a");
            // With one event below MinBatchSize and an unreachable MinBatchInterval, FlushAsync
            // sends nothing and completes at once.
            Assert.True(service.FlushAsync().IsCompleted);
            Capture(service, "b");
            Assert.Equal("/ {\"Events\":[{\"Name\":\"a\"},{\"Name\":\"b\"}]}", await Flush(service));
        }

        [Fact]
        public async Task BatchIsCutAtMaxBatchSizeAsStrictJson()
        {
            var configuration = Configuration(_uri);
            configuration.MaxBatchSize = 2;
            var service = Service(configuration);
            Capture(service, "a", "b", "c");
            // MaxBatchSize 2 cuts "a" and "b" off as the first body and leaves "c" for the next
            // flush.
            Assert.Equal("/ {\"Events\":[{\"Name\":\"a\"},{\"Name\":\"b\"}]}", await Flush(service));
            Assert.Equal("/ {\"Events\":[{\"Name\":\"c\"}]}", await Flush(service));
        }

        [Fact]
        public async Task BatchIsCutBeforeTheEventThatPassesFiftyThousandCharacters()
        {
            var service = Service(Configuration(_uri));
            // 30000 + 30000 = 60000 characters is more than 50000, so each long event goes in its
            // own body.
            Capture(service, new string('a', 30000), new string('b', 30000));
            Assert.EndsWith("aa\"}]}", await Flush(service));
            Assert.EndsWith("bb\"}]}", await Flush(service));
        }

        /// <summary>
        /// An hour keeps timer-driven sends out of the tests; MinBatchSize 1 lets a single event be
        /// flushed.
        /// </summary>
        private static AnalyticsConfiguration Configuration(string uri) => new AnalyticsConfiguration
        {
            Uri = uri,
            MaxBatchInterval = TimeSpan.FromHours(1),
            MinBatchSize = 1,
            MaxBatchSize = 50,
        };

        private static AnalyticsService Service(AnalyticsConfiguration configuration) => new AnalyticsService(new Monitor(configuration));

        private static void Capture(IAnalyticsService service, params string[] names)
        {
            foreach (var name in names)
            {
                service.Capture(new Event { Name = name });
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port; it is read, then released for
        /// the HttpListener.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private async Task<string> Flush(AnalyticsService service, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            // The flush is started before answering because its post only completes once Answer
            // replies.
            var flush = service.FlushAsync();
            var request = await Answer(statusCode);
            await flush;
            return request;
        }

        /// <summary>
        /// Answers the next request and returns its path and body.
        /// </summary>
        private async Task<string> Answer(HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            // The 10-second limit turns a request that never comes into a TimeoutException rather
            // than a hung test.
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

            /// <summary>
            /// CurrentValue is replaced before Changed is raised, so handlers read the new
            /// configuration.
            /// </summary>
            public void Change(AnalyticsConfiguration configuration)
            {
                CurrentValue = configuration;
                Changed?.Invoke();
            }
        }
    }
}
