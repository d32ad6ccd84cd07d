using Assets.Core.Analytics.Common.Data;
using Assets.Core.Analytics.Unity.Data;
using Assets.Core.Configuration.Services;
using Assets.Core.Configuration.Unity.Data;
using Assets.Core.Logging.Services;
using Assets.Core.Logging.Unity.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Debug = System.Diagnostics.Debug;

namespace Assets.Core.Analytics.Unity.Services
{
    using AnalyticsConfigurationMonitor = IConfigurationMonitor<AnalyticsConfiguration>;

    /// <inheritdoc cref="IAnalyticsService" />
    public class AnalyticsService : IAnalyticsService
    {
        private static readonly ILog _logger = new UnityLog();
        private readonly JsonSerializerSettings _serializerSettings;
        private readonly List<string> _events;
        private readonly StringBuilder _stringBuilder;
        private readonly AnalyticsConfigurationMonitor _analyticsConfigurationMonitor;

        private Uri _uri;
        private TimeSpan _minBatchInterval;
        private TimeSpan _maxBatchInterval;
        private int _minBatchSize;
        private int _maxBatchSize;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;
        private DateTime _lastFlush;
        private bool _isFlushing;

        public AnalyticsService(AnalyticsConfigurationMonitor analyticsConfigurationMonitor)
        {
            _serializerSettings = new JsonSerializerSettings();
            _events = new List<string>();
            _stringBuilder = new StringBuilder();
            _analyticsConfigurationMonitor = analyticsConfigurationMonitor;
            _analyticsConfigurationMonitor.Changed += ApplyConfiguration;
            ApplyConfiguration();
        }

        private void ApplyConfiguration()
        {
            var configuration = _analyticsConfigurationMonitor.CurrentValue;
            _uri = new Uri(configuration.Uri);
            _minBatchInterval = configuration.MinBatchInterval;
            _maxBatchInterval = configuration.MaxBatchInterval;
            _minBatchSize = configuration.MinBatchSize;
            _maxBatchSize = configuration.MaxBatchSize;
        }

        /// <inheritdoc />
        public void Start()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _task = Run(_cancellationTokenSource.Token);
        }

        private async Task Run(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (DateTime.UtcNow - _lastFlush >= _maxBatchInterval)
                {
                    await FlushAsync();
                }
#if UNITY_EDITOR
                await Task.Delay(1000, cancellationToken);
#else
                await Task.Delay(100, cancellationToken);
#endif
            }
        }

        /// <inheritdoc />
        public async Task Stop()
        {
            _cancellationTokenSource.Cancel();

            try
            {
                await _task;
            }
            catch (OperationCanceledException)
            {
            }

            _lastFlush = default;
            await FlushAsync();
        }

        /// <inheritdoc />
        public void Capture<T>(in T @event) where T : IAnalyticsEvent => _events.Add(JsonConvert.SerializeObject(@event, _serializerSettings));

        /// <inheritdoc />
        public void FlushAndForget() => _ = FlushAsync();

        /// <inheritdoc />
        public async Task FlushAsync()
        {
            if (_isFlushing)
            {
                return;
            }

            if (_events.Count == 0)
            {
                _lastFlush = DateTime.UtcNow;
                return;
            }

            if (_events.Count < _minBatchSize && DateTime.UtcNow - _lastFlush < _minBatchInterval)
            {
                return;
            }

            _isFlushing = true;
            const string prefix = "{\"Events\":[";
            const string suffix = "]}";
            _stringBuilder.Append(prefix);
            var batchCount = 0;

            while (batchCount < _events.Count && batchCount < _maxBatchSize)
            {
                var length = _stringBuilder.Length;
                _stringBuilder.Append(_events[batchCount]);

                if ($"{_stringBuilder}{suffix}".Length > 50000 && batchCount > 0)
                {
                    _stringBuilder.Length = length - 1;
                    break;
                }

                ++batchCount;

                if (batchCount < _events.Count && batchCount < _maxBatchSize)
                {
                    _stringBuilder.Append(',');
                }
            }

            Debug.Assert(batchCount is > 0 and <= 50);
            _stringBuilder.Append(suffix);
            var request = UnityWebRequest.PostWwwForm(_uri, _stringBuilder.ToString());

            try
            {
                Debug.Assert(request.uploadHandler is null);
                Debug.Assert(request.downloadHandler is { });
#if UNITY_EDITOR || UNITY_DEVELOPMENT_BUILD
                _ = request.SendWebRequest();
                _lastFlush = DateTime.UtcNow;
                ConfigurationUnityData.Instance.AnalyticsLastFlush = _lastFlush.ToString("O");

                while (!request.isDone)
                {
                    await Task.Yield();
                }
#else
                await request.SendWebRequest();
                _lastFlush = DateTime.UtcNow;
                ConfigurationUnityData.Instance.AnalyticsLastFlush = _lastFlush.ToString("O");
#endif

                switch (request.result)
                {
                    case UnityWebRequest.Result.Success when request is { responseCode: >= 200 and <= 299 }:
                    {
                        _events.RemoveRange(0, batchCount);
                        _logger.Info("Flushed analytics events.");
                        break;
                    }
                    case UnityWebRequest.Result.Success:
                    {
                        _logger.Error($"Got {request.result} status code \"{request.responseCode}\" with following response \"{request.downloadHandler.text}\".");
                        break;
                    }
                    case UnityWebRequest.Result.InProgress:
                    case UnityWebRequest.Result.ConnectionError:
                    case UnityWebRequest.Result.ProtocolError:
                    case UnityWebRequest.Result.DataProcessingError:
                    default:
                    {
                        _logger.Error($"Got {request.result} error with message \"{request.error}\".");
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Got {nameof(Exception)} with message \"{exception.Message}\".");
            }
            finally
            {
                _stringBuilder.Clear();
                request.Dispose();
                _isFlushing = false;
            }
        }
    }
}
