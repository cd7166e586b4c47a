/*
 * Sends authenticated HTTP calls to the mobile API and turns the replies into strings, streams or
 * objects deserialized with Newtonsoft.Json. QuabeRiaApiClient holds one relative path. Each
 * public call appends that path to the configured host and API version, resolves the HTTP builder,
 * token provider and device service from DIContainer, and hands the Uri to a new private
 * RestClient. RestClient builds a fresh HttpClient for each request with JSON, device and auth
 * headers, sends the request, and passes every response through one status handler. That handler
 * reports each failed status to HttpClientErrorHook and always throws on 401. It throws
 * RequestFailedException only on the paths that ask for it; on the other paths the error body is
 * returned as the result.
 */
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services.User;
using QuabeRia.Apps.Common.Utils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http
{
    /// <summary>
    /// Raised for a failed status other than 401 on the throwing paths. code is the numeric HTTP
    /// status, reason is the status phrase, Content is the response body and RequestMessage is the
    /// request text from HttpRequestMessage.ToString.
    /// </summary>
    public class RequestFailedException : Exception{

        public int code;
        public string reason;
        public string Content { get; }
        public string RequestMessage { get; }

        /// <summary>
        /// Leaves Content and RequestMessage null.
        /// </summary>
        public RequestFailedException(int code, string reason) : this(code, reason, null, null) { }

        public RequestFailedException(int code, string reason, string content, string requestMessage)
        {
            this.code = code;
            this.reason = reason;
            Content = content;
            RequestMessage = requestMessage;
        }

        public override string ToString()
        {
            // Puts the status, reason, request and body ahead of the base text, so a logged
            // exception shows the server reply.
            return $"RequestFailedException {code} {reason} {RequestMessage} {Content} {base.ToString()}";
        }
    }

    public sealed class QuabeRiaApiClient
    {
        /// <summary>
        /// Relative path plus any query string, placed after mobile/{ApiVersion}/ by BuildUri. It
        /// is fixed for each instance, so each endpoint call creates its own client.
        /// </summary>
        private readonly string UriQuery;

        public QuabeRiaApiClient(string uriQuery)
        {
            UriQuery = uriQuery;
        }

        /// <summary>
        /// The token is dropped, because the bearer header is always read from ITokenProvider when
        /// each HttpClient is built.
        /// </summary>
        [Obsolete]
        public QuabeRiaApiClient(string uriQuery, string accessToken) : this(uriQuery)
        { }

        /// <summary>
        /// Resolves the services from DIContainer.Shared on every call instead of holding them, so
        /// each request uses whatever the container returns at that moment.
        /// </summary>
        private RestClient CreateClient() => new RestClient(DIContainer.Shared.Resolve<IHTTPServiceBuilder>(),
            DIContainer.Shared.Resolve<ITokenProvider>(),
            DIContainer.Shared.Resolve<IDeviceHardwareService>());

        /// <summary>
        /// Same path as RequestGetThrowable: a failed status raises RequestFailedException, or
        /// HttpUnauthorizedException for 401.
        /// </summary>
        public async Task<string> RequestOneGet(CancellationToken cancelToken)
        {
            var uri = BuildUri();
            return await CreateClient().GetThrowable(uri, cancelToken);
        }

        /// <summary>
        /// Returns null after notifying HttpClientErrorHook when the status is not a success; on
        /// this path a 401 does not throw.
        /// </summary>
        public async Task<Stream> RequestGetStream(CancellationToken cancelToken)
        {
            var uri = BuildUri();
            return await CreateClient().GetStream(uri, cancelToken);
        }

        /// <summary>
        /// Swallowing variant. A 401, any other failed status, a network error or bad JSON all
        /// yield null; only TaskCanceledException reaches the caller, which HttpClient raises both
        /// for cancellation and for its timeout.
        /// </summary>
        public async Task<T> RequestGet<T>(CancellationToken cancelToken) where T : class
        {
            try
            {
                var uri = BuildUri();

                var resultJson = await CreateClient().GetThrowable(uri, cancelToken);

                return FromJson<T>(resultJson);
            }
            catch (TaskCanceledException)
            {
                // Rethrown so that cancellation and timeout are not read as an empty result.
                throw;
            }
            catch (Exception)
            {
                return default;
            }
        }

        public async Task<string> RequestGetThrowable(CancellationToken cancelToken)
        {
            var uri = BuildUri();
            return await CreateClient().GetThrowable(uri, cancelToken);
        }

        /// <summary>
        /// Status errors propagate, and so do Newtonsoft parse exceptions when the body does not
        /// fit T.
        /// </summary>
        public async Task<T> RequestGetThrowable<T>(CancellationToken cancelToken) where T : class
        {
            var uri = BuildUri();
         
            var resultJson = await CreateClient().GetThrowable(uri, cancelToken);

            return FromJson<T>(resultJson);
        }

        /// <summary>
        /// PUT with no body; failed statuses throw.
        /// </summary>
        public async Task<string> RequestPut(CancellationToken cancelToken)
        {
            var uri = BuildUri();
            return await CreateClient().Put(uri, cancelToken);
        }

        /// <summary>
        /// Non-throwing POST with an empty JSON body. A failed status other than 401 returns the
        /// error body as the result, so the string alone does not show success.
        /// </summary>
        public async Task<string> RequestOnePost(CancellationToken cancelToken)
        {
            var uri = BuildUri();
            return await CreateClient().Post(uri, cancelToken);
        }

        /// <summary>
        /// DELETE through the non-throwing handler, with the same error-body behaviour as
        /// RequestOnePost.
        /// </summary>
        public async Task<string> Delete(CancellationToken cancelToken)
        {
            var uri = BuildUri();
            return await CreateClient().Delete(uri, cancelToken);
        }

        /// <summary>
        /// Serializes data to JSON and posts it; failed statuses other than 401 do not throw.
        /// </summary>
        public async Task<string> RequestOnePost<T>(T data, CancellationToken cancelToken) where T : class
        {
            var uri = BuildUri();
            return await CreateClient().Post(uri, ToJson(data), cancelToken);
        }

        /// <summary>
        /// Posts data as JSON, or sends no body at all when data is null. It then strips every
        /// leading and trailing double quote, so a JSON string reply "abc" in quotes becomes abc.
        /// </summary>
        public async Task<string> RequestThrowable(object data, CancellationToken cancelToken)
        {
            var uri = BuildUri();
            var client = CreateClient();
         
            var result = await (data != null ? client.PostThrowable(uri, ToJson(data), cancelToken) : client.PostThrowable(uri, cancelToken));
          
            return result?.Trim('"');
        }

        /// <summary>
        /// Not async: returns the RestClient task directly. The JSON is gzip-compressed before it
        /// is sent, and failed statuses throw.
        /// </summary>
        public Task<string> CompressedRequestThrowable<T>(T data, CancellationToken cancelToken) where T : class
        {
            var uri = BuildUri();
            return CreateClient().PostCompressedDataThrowable(uri, ToJson(data), cancelToken);
        }

        /// <summary>
        /// Posts data and deserializes the reply into the same type T. Transport errors and 401
        /// propagate, but a reply that does not parse becomes null, including an error body from
        /// another failed status.
        /// </summary>
        public async Task<T> RequestPost<T>(T data, CancellationToken cancelToken) where T : class
        {
            var uri = BuildUri();
            var client = CreateClient();
            var resultTask = data != null ? client.Post(uri, ToJson(data), cancelToken) : client.Post(uri, cancelToken);
            
            var result = await resultTask;

            try
            {
                return JsonConvert.DeserializeObject<T>(result);
            }
            catch (Exception)
            {
                return default;
            }
        }

        public async Task<string> RequestPostBytes(byte[] data, CancellationToken cancelToken)
        {
            var uri = BuildUri();
            return await CreateClient().PostBytes(uri, data, cancelToken);
        }

        /// <summary>
        /// Null JSON maps to null; otherwise Newtonsoft errors propagate.
        /// </summary>
        private T FromJson<T>(string json) where T : class
        {
            if (json == null)
                return default;

            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Null data yields a null string, not the JSON literal null.
        /// </summary>
        private string ToJson<T>(T data)
        {
            if (data != null)
            {
                return JsonConvert.SerializeObject(data);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Joins the host, the literal mobile/ segment, ApiVersion and UriQuery in that order. For
        /// UriQuery "about" the Uri ends in mobile/{ApiVersion}/about. ApiHostSetting is
        /// concatenated straight onto mobile/, so it needs its own trailing slash.
        /// </summary>
        private Uri BuildUri()
        {
            return new Uri(string.Format(Config.ApiHostSetting + "mobile/{0}/{1}", Config.ApiVersion, UriQuery));
        }


        private sealed class RestClient
        {
            /// <summary>
            /// Applied to every HttpClient built here; HttpClient signals expiry with
            /// TaskCanceledException.
            /// </summary>
            private readonly TimeSpan Timeout = TimeSpan.FromSeconds(150);

            private readonly ITokenProvider TokenProvider;
            private readonly IDeviceHardwareService DeviceHardwareService;
            private readonly IHTTPServiceBuilder HttpClientFactory;

            public RestClient(IHTTPServiceBuilder httpClientFactory, ITokenProvider tokenProvider, IDeviceHardwareService deviceHardwareService)
            {
                HttpClientFactory = httpClientFactory;
                TokenProvider = tokenProvider;
                DeviceHardwareService = deviceHardwareService;
            }

            /// <summary>
            /// Each RestClient method builds one HttpClient, sends one request and disposes the
            /// client once the response has been handled.
            /// </summary>
            public async Task<string> GetThrowable(Uri query, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                {
                    var response = await client.GetAsync(query, cancelToken);
                    return await HandleContentThrowable(query, response);
                }
            }

            public async Task<Stream> GetStream(Uri query, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                {
                    var response = await client.GetAsync(query, cancelToken);
                    if (!response.IsSuccessStatusCode)
                    {
                        HttpClientErrorHook.OnReceiveUnsucessfulCode(query, response.StatusCode);
                        return null;
                    }
                    return await response.Content.ReadAsStreamAsync();
                }
            }

            /// <summary>
            /// Sends an empty body tagged application/json; setting ContentType replaces the
            /// default text/plain type of StringContent.
            /// </summary>
            public async Task<string> Post(Uri query, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                using (HttpContent httpContent = new StringContent(""))
                {
                    httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var response = await client.PostAsync(query, httpContent, cancelToken);

                    return await HandleContent(query, response);
                }
            }

            public async Task<string> Delete(Uri query, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                {
                    var response = await client.DeleteAsync(query, cancelToken);

                    return await HandleContent(query, response);
                }
            }

            public async Task<string> Put(Uri query, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                {
                    // Sends PUT with no content object.
                    var response = await client.PutAsync(query, null, cancelToken);

                    return await HandleContentThrowable(query, response);
                }
            }

            public async Task<string> Post(Uri query, string jsonData, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                using (HttpContent httpContent = new StringContent(jsonData))
                {
                    httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var response = await client.PostAsync(query, httpContent, cancelToken);

                    return await HandleContent(query, response);
                }
            }

            public async Task<string> PostCompressedDataThrowable(Uri query, string jsonData, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                using (HttpContent httpContent = ToCompressedJson(jsonData))
                {
                    var response = await client.PostAsync(query, httpContent, cancelToken);
                    return await HandleContentThrowable(query, response);
                }
            }

            /// <summary>
            /// Gzips the UTF-8 bytes of jsonData into a body labelled JSON, with Content-Encoding
            /// gzip and an explicit length equal to the compressed size.
            /// </summary>
            private static ByteArrayContent ToCompressedJson(string jsonData)
            {
                byte[] buffer  = Encoding.UTF8.GetBytes(jsonData);

                using (var ms = new MemoryStream())
                {
                    // leaveOpen is true, so ms stays readable after the GZipStream is disposed.
                    // Disposing it first writes the remaining compressed data and the gzip footer,
                    // which ms.ToArray needs.
                    using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Compress, true))
                    {
                        zipStream.Write(buffer, 0, buffer.Length);
                    }

                    byte[] compressedBytes = ms.ToArray();
                    var byteArrayContent = new ByteArrayContent(compressedBytes);
                    byteArrayContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    byteArrayContent.Headers.ContentEncoding.Add("gzip");
                    byteArrayContent.Headers.ContentLength = compressedBytes.Length;
                   
                    return byteArrayContent;
                }
            }

            /// <summary>
            /// StringContent encodes as UTF-8 by default, so the byte count set below matches the
            /// bytes actually sent.
            /// </summary>
            public async Task<string> PostThrowable(Uri query, string jsonData, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                using (HttpContent httpContent = new StringContent(jsonData))
                {
                    httpContent.Headers.ContentLength = Encoding.UTF8.GetByteCount(jsonData);//this is needed because not compilant with api
                    httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var response = await client.PostAsync(query, httpContent, cancelToken);

                    return await HandleContentThrowable(query, response);
                }
            }

            /// <summary>
            /// POST with no content object, unlike Post(query), which sends an empty JSON body.
            /// </summary>
            public async Task<string> PostThrowable(Uri query, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                {
                    var response = await client.PostAsync(query, null, cancelToken);

                    return await HandleContentThrowable(query, response);
                }
            }

            /// <summary>
            /// Raw bytes as application/octet-stream; failed statuses other than 401 return the
            /// body.
            /// </summary>
            public async Task<string> PostBytes(Uri query, byte[] data, CancellationToken cancelToken)
            {
                using (var client = BuidHttpClient())
                using (HttpContent httpContent = new ByteArrayContent(data))
                {
                    httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    var response = await client.PostAsync(query, httpContent, cancelToken);

                    return await HandleContent(query, response);
                }
            }

            private async Task<string> HandleContent(Uri uri, HttpResponseMessage response)
            {
                return await HandleContent(uri, response, false);
            }

            private async Task<string> HandleContentThrowable(Uri uri, HttpResponseMessage response)
            {
                return await HandleContent(uri, response, true);
            }

            /// <summary>
            /// Every failed status is reported to HttpClientErrorHook first. A 401 always throws
            /// HttpUnauthorizedException. Other failures throw RequestFailedException with the body
            /// and request text only when canThrowException is set; otherwise they fall through and
            /// the error body is returned like a success body.
            /// </summary>
            private async Task<string> HandleContent(Uri uri, HttpResponseMessage response, bool canThrowException)
            {
                if (!response.IsSuccessStatusCode)
                {
                    HttpClientErrorHook.OnReceiveUnsucessfulCode(uri, response.StatusCode);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                         throw new HttpUnauthorizedException((int)response.StatusCode, response.ReasonPhrase);
                    else if (canThrowException)
                        throw new RequestFailedException((int)response.StatusCode, response.ReasonPhrase, await response.Content.ReadAsStringAsync(), response.RequestMessage.ToString());
                }
                return await response.Content.ReadAsStringAsync();
            }

            /// <summary>
            /// Headers are rebuilt on every call. Clear drops whatever the factory set, and then
            /// the JSON accept type, the identity and gzip encodings, the device and app headers
            /// and the agent name are added.
            /// </summary>
            private HttpClient BuidHttpClient()
            {
                var client = HttpClientFactory.Build();
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                client.DefaultRequestHeaders.Add("x-device-version", DeviceHardwareService.GetDeviceModel());
                client.DefaultRequestHeaders.Add("x-os-version", DeviceHardwareService.GetOsVersion());
                client.DefaultRequestHeaders.Add("x-app-version", AppPropertiesExtensions.ObtainAppVersionHeaderValue(DeviceHardwareService));
                client.DefaultRequestHeaders.Add("x-device-name", DeviceHardwareService.GetDeviceName());
                client.DefaultRequestHeaders.Add("x-device-id", DeviceHardwareService.GetDeviceId());
                client.DefaultRequestHeaders.Add("User-Agent", Config.AgentName);


                // Tokens are read here for each request, so a refreshed token is used by the next
                // call.
                var token = TokenProvider.GetAccessToken();
                var tokenPair = TokenProvider.GetTokenPair();
                // The Authorization header is left out entirely when there is no access token.
                if (token != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                // The authTicket header is always sent, and it is empty when there is no token
                // pair or ticket. A Guid formatted with "N" is 32 hex digits with no hyphens.
                var authTicket = "";
                if (tokenPair != null && tokenPair.AuthTicket.HasValue)
                {
                    authTicket = tokenPair.AuthTicket.Value.ToString("N");
                }
                client.DefaultRequestHeaders.Add("authTicket", authTicket);

                client.Timeout = Timeout;
                return client;
            }
        }
    }
}
