/*
 * Wraps a single HttpClient for JSON web calls. The bearer token and timeout are set on this
 * shared client, and each request records its UTC start time. Request bodies are serialized with
 * Newtonsoft.Json, and responses are read as strings and deserialized into the requested type
 * without checking the status code. Any exception, including a timeout, is caught and passed to
 * LogRequestFailure. The call then returns null or the type's default, so callers must test the
 * result instead of catching.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IdentityModel.Client;

namespace DorlaDex.Common.Utilities
{
    public class HttpUtils
    {
        private ILogger Logger;

        private HttpClient httpClient;

        public HttpUtils(ILogger logger)
        {
            this.Logger = logger;
            // There is one client per instance, so a token or timeout set below applies to every
            // later request from this instance.
            this.httpClient = new HttpClient();
        }

        public void SetBearerToken(string accessToken)
        {
            this.httpClient.SetBearerToken(accessToken);
        }

        public void SetTimeout(double seconds)
        {
            // Values of zero or less leave the current timeout unchanged.
            if (seconds > 0)
            {
                try
                {
                    this.httpClient.Timeout = TimeSpan.FromSeconds(seconds);
                }
                catch (InvalidOperationException)
                {
                    // A client that has sent keeps its timeout, so later requests go through a new
                    // one with the same bearer token.
                    var client = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) };
                    client.DefaultRequestHeaders.Authorization = this.httpClient.DefaultRequestHeaders.Authorization;
                    this.httpClient = client;
                }
            }
        }

        private void LogRequestFailure(string requestUri, DateTime startedUtc, Exception ex)
        {
            double elapsedMs = (DateTime.UtcNow - startedUtc).TotalMilliseconds;
            // HttpClient raises OperationCanceledException when its Timeout expires, so that case
            // is logged with the elapsed and allowed milliseconds; any other exception is logged
            // as a plain failure.
            string failureDetail = ex is OperationCanceledException
                ? $"timed out after {elapsedMs:F0}ms, allowed {this.httpClient?.Timeout.TotalMilliseconds:F0}ms"
                : $"failed after {elapsedMs:F0}ms";

            this.Logger.Info("REQUEST: " + requestUri + " " + failureDetail);
            this.Logger.Error(ex.GetBaseException().Message);
        }

        // GET with no response just returns response status code
        public async Task<HttpResponseMessage> HttpGet(string requestUri)
        {
            // Returns null on any exception; a non-success status code is not an exception and is
            // returned as is.
            HttpResponseMessage httpResponse = null;
            DateTime startedUtc = DateTime.UtcNow;

            try
            {
                httpResponse = await this.httpClient.GetAsync(requestUri);
            }
            catch (Exception ex)
            {
                this.LogRequestFailure(requestUri, startedUtc, ex);
            }

            return httpResponse;
        }

        public async Task<X> HttpGet<X>(string requestUri)
        {
            X response = default(X);
            string responseString = "";
            DateTime startedUtc = DateTime.UtcNow;

            try
            {
                // The status code is not checked, so an error body is deserialized like a success
                // body; a null result is logged with the URI and still returned.
                var resultMessage = await this.httpClient.GetAsync(requestUri);
                responseString = await resultMessage.Content.ReadAsStringAsync();
                response = JsonConvert.DeserializeObject<X>(responseString);
                if (response == null)
                {
                    this.Logger.Info("REQUEST: " + requestUri);
                }
            }
            catch (Exception ex)
            {
                this.LogRequestFailure(requestUri, startedUtc, ex);
            }

            return response;
        }

        // POST
        public async Task<Y> HttpPost<Y>(string requestUri)
        {
            Y response = default(Y);
            string responseString = "";
            DateTime startedUtc = DateTime.UtcNow;

            try
            {
                // Posts with no request content.
                var resultMessage = await this.httpClient.PostAsync(requestUri, null);
                responseString = await resultMessage.Content.ReadAsStringAsync();
                response = JsonConvert.DeserializeObject<Y>(responseString);
            }
            catch (Exception ex)
            {
                this.LogRequestFailure(requestUri, startedUtc, ex);
            }
            
            // Logs the result even when the call failed and the result is still default.
            this.Logger.Debug(response);

            return response;
        }

        public async Task<Y> HttpPost<X, Y>(X request, string requestUri)
        {
            Y response = default(Y);
            string requestJson = "";
            string responseJson = "";
            DateTime startedUtc = DateTime.UtcNow;

            try
            {
                // Serialization errors fall into the same catch and are logged against requestUri.
                requestJson = JsonConvert.SerializeObject(request);
                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                var resultMessage = await this.httpClient.PostAsync(requestUri, content);
                responseJson = await resultMessage.Content.ReadAsStringAsync();
                response = JsonConvert.DeserializeObject<Y>(responseJson);
                if (response == null)
                {
                    this.Logger.Info("REQUEST: " + requestJson + " response is empty");
                }
            }
            catch (Exception ex)
            {
                this.LogRequestFailure(requestUri, startedUtc, ex);
            }

            this.Logger.Debug(response);

            return response;
        }
    }
}
