// Stand-in for Unity's UnityWebRequest, which is not here: only the members the project calls.
// It posts the body with HttpClient; any HTTP answer is Success, a failed connection is ConnectionError.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly Uri _uri;
        private readonly string _body;

        private UnityWebRequest(Uri uri, string body)
        {
            _uri = uri;
            _body = body;
        }

        public bool isDone { get; private set; }

        public Result result { get; private set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        /// <summary>
        /// Always null in this stub, whereas Unity's PostWwwForm gives the request an upload
        /// handler.
        /// </summary>
        public object uploadHandler => null;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest PostWwwForm(Uri uri, string form) => new UnityWebRequest(uri, form);

        public async Task SendWebRequest()
        {
            try
            {
                using var response = await _httpClient.PostAsync(_uri, new StringContent(_body));
                responseCode = (long)response.StatusCode;
                downloadHandler.text = await response.Content.ReadAsStringAsync();
                // Unity sets ProtocolError for an HTTP error code such as 500, but here the tests
                // receive Success with responseCode 500.
                result = Result.Success;
            }
            catch (HttpRequestException exception)
            {
                error = exception.Message;
                result = Result.ConnectionError;
            }

            isDone = true;
        }

        public void Dispose()
        {
        }
    }

    public class DownloadHandler
    {
        public string text;
    }
}
