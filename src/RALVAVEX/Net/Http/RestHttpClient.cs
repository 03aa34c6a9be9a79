/*
 * Sends GET, POST, XML, multipart upload and download requests through RestSharp and wraps each
 * result in a RALVAVEXHttpResponse. Every public method goes through GetRestClient, which builds a
 * new RestClient per call and copies the HeaderParameter onto the request. When the caller gives
 * no trace ID or Referer, it adds both from the current ASP.NET Core request. The GET and POST
 * helpers then add query, form or JSON parameters. Finally the public method executes the request
 * synchronously or asynchronously and converts the response.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using RestSharp;
using Newtonsoft.Json;
using EnumsNET;
using RALVAVEX.Net.Http.Trace;
using System.IO;
using System.Linq;
using System.Net;
using System.ComponentModel;

namespace RALVAVEX.Net.Http
{
    /// <summary>
    /// REST客户端实现
    /// </summary>
    public partial class RestHttpClient : IHttpClient
    {
        /// <summary>
        /// Builds scheme, host and port with the port always written out, so an https URL without a
        /// port gives port 443. The Uri constructor throws UriFormatException on a relative or
        /// malformed URL.
        /// </summary>
        private static string GetOriginFromUri(string url)
        {
            Uri uri = new Uri(url);
            return $"{uri.Scheme}://{uri.DnsSafeHost}:{uri.Port}";
        }

        /// <summary>
        /// 获取http客户端
        /// </summary>
        /// <param name="url">完整请求地址</param>
        /// <param name="method">get、post等请求方法</param>
        /// <param name="header">请求头属性</param>
        /// <param name="timeout">超时时间</param>
        /// <param name="restRequest"></param>
        /// <returns></returns>
        private RestClient GetRestClient(string url,
            Method method,
            HeaderParameter header,
            int timeout,
            out RestRequest restRequest)
        {
            // SecurityProtocol is a process-wide static setting, so this change is not limited to
            // the current request.
            if (url.StartsWith("https"))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                    | System.Net.SecurityProtocolType.Tls11
                    | System.Net.SecurityProtocolType.Tls12;
            }
            // The scheme and authority (host plus any non-default port) become the client's base
            // URL and PathAndQuery becomes the resource, so a query string written into url is
            // kept on the request.
            Uri uri = new Uri(url);
            //服务器域名
            var serverDomain = uri.Scheme + "://" + uri.Authority;
            //路径
            var serverResource = uri.PathAndQuery;

            // A null header is replaced by a local default. A header passed in by the caller is
            // modified, because Origin is overwritten with the base URL on the caller's own
            // object.
            header = header ?? new HeaderParameter(HttpContentType.Default);
            header.Origin = serverDomain;
            //Option中统一设置Http请求的host、请求结果不抛异常

            var client = new RestClient(new RestClientOptions(serverDomain)
            {
                UserAgent = header.UserAgent,
                ThrowOnAnyError = false,
                //超时时间
                Timeout = TimeSpan.FromSeconds(timeout)
            });

            // TimeSpan.FromSeconds above means timeout is given in seconds. With ThrowOnAnyError
            // false, failures come back inside the response instead of being thrown.
            restRequest = new RestRequest(serverResource, method);
            if (header != null)
            {
                // The property dictionary uses DisplayName attributes as keys, e.g. ContentType
                // becomes Content-Type, so these keys are the header names that get sent.
                IDictionary<string, object> headerdic=header.AsDictionary();

                // Extra headers are merged after the properties, so they win on an identical key.
                if (header.Headers != null && header.Headers.Any())
                {
                    foreach (var kvp in header.Headers)
                    {
                        if (!headerdic.ContainsKey(kvp.Key))
                        {
                            headerdic.Add(kvp.Key, kvp.Value);
                        }
                        else
                        {
                            headerdic[kvp.Key] = kvp.Value;
                        }
                    }
                }
                bool haveTraceHeader = false;
                bool isReferer = false;
                foreach (var headerkv in headerdic)
                {
                    string key = headerkv.Key;
                    string value = (headerkv.Value == null ? "" : headerkv.Value.ToString());
                    // ContentType arrives as the enum member name via ToString. Parsing it back
                    // and formatting with EnumFormat.Description sends the member's Description
                    // text instead of its name.
                    if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && EnumsNET.Enums.TryParse(value, out HttpContentType contentType))
                    {
                        value = EnumsNET.Enums.AsString(contentType, EnumFormat.Description);
                    }
                    // Only the presence of the key counts here, compared case-insensitively, so a
                    // caller-supplied trace ID is never replaced by a generated one.
                    if (key.Equals(Constants.RALVAVEXTraceID, StringComparison.OrdinalIgnoreCase))
                    {
                        haveTraceHeader = true;
                    }
                    if (key.Equals("Referer", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value))
                    {
                        isReferer = true;
                    }
                    // Null and empty values are skipped, which keeps unset properties such as Host
                    // or Authorization out of the request.
                    if (!string.IsNullOrEmpty(value))
                    {
                        restRequest.AddHeader(key, value);
                    }
                }

                // GetTraceID reuses the trace ID of the incoming request or creates one, so
                // outgoing calls made while handling that request carry the same ID.
                if (!haveTraceHeader)
                {
                    restRequest.AddHeader(Constants.RALVAVEXTraceID, TraceDataHelper.GetTraceID());
                }
                // Without a non-empty Referer, the URL of the current incoming request is sent
                // instead, which is empty when there is no HttpContext.
                if (!isReferer)
                {
                    restRequest.AddHeader("Referer", TraceDataHelper.GetCurrentUrl());
                }
            }

            return client;
        }

        private RestClient GetRestGetClient(string url,
            HeaderParameter header,
            out RestRequest restRequest)
        {
            // Uses a fixed 300-second timeout.
            return GetRestClient(url, Method.Get, header, 300, out restRequest);
        }

        private RestClient GetRestGetClient(string url,
            HeaderParameter header,
            IDictionary<string, object> reqParam,
            int timeout,
            out RestRequest restRequest)
        {
            // Query parameters are added after the URL's own query string. Null values are skipped
            // and the rest are sent via ToString.
            var client = GetRestClient(url, Method.Get, header, timeout, out restRequest);
            if (reqParam != null)
            {
                foreach (KeyValuePair<string, object> kv in reqParam)
                {
                    if (kv.Value != null)
                    {
                        restRequest.AddQueryParameter(kv.Key, kv.Value.ToString());
                    }
                }
            }
            return client;
        }

        private RestClient GetRestPostClient(string url,
            HeaderParameter header,
            IDictionary<string, object> reqBody, int timeout,
            out RestRequest restRequest)
        {
            restRequest = null;
            var client = GetRestClient(url, Method.Post, header, timeout, out restRequest);
            // GetRestClient replaced a null header only on its own copy, so the default is
            // recreated here to choose the body encoding.
            header = header ?? new HeaderParameter(HttpContentType.Default);
            // Default sends each non-null value as a form parameter and Json serializes the whole
            // dictionary. Any other ContentType leaves reqBody out of the request.
            if (header.ContentType == HttpContentType.Default)//Content-Type = application/x-www-form-urlencoded
            {
                if (reqBody != null)
                {
                    foreach (KeyValuePair<string, object> kv in reqBody)
                    {
                        if (kv.Value != null)
                        {
                            restRequest.AddParameter(kv.Key, kv.Value.ToString());
                        }
                    }
                }
            }
            else if (header.ContentType == HttpContentType.Json)//Content-Type = application/json
            {
                if (reqBody != null)
                {
                    var configex = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    };
                    // NullValueHandling.Ignore drops null-valued entries from the JSON object,
                    // matching how null form values are skipped above.
                    string jsonbody = JsonConvert.SerializeObject(reqBody, Newtonsoft.Json.Formatting.Indented, configex);
                    restRequest.AddParameter("application/json", jsonbody, ParameterType.RequestBody);
                    restRequest.RequestFormat = DataFormat.Json;
                }
            }
            return client;
        }

        private RestClient GetRestPostClient<D>(string url,
            HeaderParameter header,
            D reqBody, int timeout,
            out RestRequest restRequest) where D : class
        {
            // A body that already is an IDictionary<string, object> is used as is. Any other
            // object is flattened into its public properties keyed by DisplayName. A null body
            // stays null, so no parameters are added.
            return GetRestPostClient(url, header, reqBody as IDictionary<string, object> ?? reqBody?.AsDictionary(), timeout, out restRequest);
        }


        #region Get


        /// <summary>
        /// This overload rejects a blank url up front with a plain Exception. The other methods
        /// fail later inside GetRestClient instead.
        /// </summary>
        public RALVAVEXHttpResponse Get(string url,
            IDictionary<string, object> reqParam = null,
            HeaderParameter header = null, int timeout = 10)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new Exception("url参数不能为空");
            }
            var client = GetRestGetClient(url, header, reqParam, timeout, out RestRequest request);
            return client.Execute(request).ToRALVAVEXResponse();
        }

        public async Task<RALVAVEXHttpResponse> GetAsync(string url,
            IDictionary<string, object> reqParam = null,
            HeaderParameter header = null, int timeout = 10)
        {
            var client = GetRestGetClient(url, header, reqParam, 300, out RestRequest request);
            var response = await client.ExecuteAsync(request);
            return response.ToRALVAVEXResponse();
        }

        public RALVAVEXHttpResponse<T> Get<T>(string url,
            IDictionary<string, object> reqParam = null,
            HeaderParameter header = null, int timeout = 10) where T : class
        {
            var client = GetRestGetClient(url, header, reqParam, 300, out RestRequest request);
            return client.Execute(request).ToRALVAVEXResponse<T>();
        }

        public async Task<RALVAVEXHttpResponse<T>> GetAsync<T>(string url,
            IDictionary<string, object> reqParam = null,
            HeaderParameter header = null, int timeout = 10) where T : class
        {
            var client = GetRestGetClient(url, header, reqParam, timeout, out RestRequest request);
            var response = await client.ExecuteAsync(request);
            return response.ToRALVAVEXResponse<T>();
        }

        #endregion


        #region Post
        /// <summary>
        /// With a typed body, D's public properties become form fields or JSON members according to
        /// header.ContentType, and the reply is returned untyped.
        /// </summary>
        public RALVAVEXHttpResponse Post<D>(string url,
            D body = null,
            HeaderParameter header = null, int timeout = 10) where D : class
        {
            var client = this.GetRestPostClient(url, header, body, timeout, out RestRequest request);
            return client.Execute(request).ToRALVAVEXResponse();
        }

        public RALVAVEXHttpResponse<T> Post<T>(string url,
            IDictionary<string, object> body = null,
            HeaderParameter header = null,
            int timeout = 10) where T : class
        {
            var client = GetRestPostClient(url, header, body, timeout, out RestRequest request);
            return client.Execute(request).ToRALVAVEXResponse<T>();
        }

        /// <summary>
        /// Sends a typed body and deserializes the JSON reply into T.
        /// </summary>
        public RALVAVEXHttpResponse<T> Post<D, T>(string url, D body,
            HeaderParameter header = null,
            int timeout = 10) where T : class
            where D : class
        {
            var client = this.GetRestPostClient(url, header, body, timeout, out RestRequest request);
            return client.Execute(request).ToRALVAVEXResponse<T>();
        }

        public async Task<RALVAVEXHttpResponse> PostAsync<D>(string url,
            D body,
            HeaderParameter header = null,
            int timeout = 10) where D : class
        {
            var client = GetRestPostClient(url, header, body, timeout, out RestRequest request);
            var response = await client.ExecuteAsync(request);
            return response.ToRALVAVEXResponse();
        }

        public async Task<RALVAVEXHttpResponse<T>> PostAsync<T>(string url,
            IDictionary<string, object> body = null,
            HeaderParameter header = null,
            int timeout = 10) where T : class
        {
            var client = this.GetRestPostClient(url, header, body, timeout, out RestRequest request);
            var response = await client.ExecuteAsync(request);
            return response.ToRALVAVEXResponse<T>();
        }

        public async Task<RALVAVEXHttpResponse<T>> PostAsync<D, T>(string url,
            D body = null,
            HeaderParameter header = null,
            int timeout = 10)
            where T : class
            where D : class
        {
            var client = this.GetRestPostClient(url, header, body, timeout, out RestRequest request);
            var response = await client.ExecuteAsync(request);
            return response.ToRALVAVEXResponse<T>();
        }

        public RALVAVEXHttpResponse Post(string url,
            IDictionary<string, object> body = null,
            HeaderParameter header = null,
            int timeout = 10)
        {
            var client = GetRestPostClient(url, header, body, timeout, out RestRequest request);
            return client.Execute(request).ToRALVAVEXResponse();
        }

        public async Task<RALVAVEXHttpResponse> PostAsync(string url,
            IDictionary<string, object> body = null,
            HeaderParameter header = null,
            int timeout = 10)
        {
            var client = this.GetRestPostClient(url, header, body, timeout, out RestRequest request);
            var resp = await client.ExecuteAsync(request);
            return resp.ToRALVAVEXResponse();
        }
        #endregion

        #region Upload

        /// <summary>
        /// The file is attached under a form field named fileName and also uses fileName as its
        /// file name. The body's non-null properties follow as text fields.
        /// </summary>
        private static void InitMultipartDataContent<D>(byte[] bytes, string fileName, RestRequest request, D body) where D : class
        {
            request.AddFile(fileName, bytes, fileName);
            if (body != null)
            {
                foreach (KeyValuePair<string, object> kv in body.AsDictionary())
                {
                    if (kv.Value != null)
                    {
                        request.AddParameter(kv.Key, kv.Value.ToString());
                    }
                }
            }
        }

        public RALVAVEXHttpResponse<T> HttpClientPostUpload<D, T>(string url, byte[] bytes, string fileName, D body = null, HeaderParameter header = null, int timeout = 60)
            where T : class
            where D : class
        {
            // A caller-supplied header keeps its own ContentType; only a missing header gets
            // UploadFile.
            header = header ?? new HeaderParameter(HttpContentType.UploadFile);
            var client = GetRestClient(url, Method.Post, header, timeout, out RestRequest request);
            InitMultipartDataContent(bytes, fileName, request, body);
            // AlwaysMultipartFormData forces a multipart body, so the file and the fields travel
            // together in one multipart request.
            request.AlwaysMultipartFormData = true;
            return client.Execute(request).ToRALVAVEXResponse<T>();
        }

        public RALVAVEXHttpResponse PostXml(string url, string xmlBody, HeaderParameter header = null, int timeout = 10)
        {
            // A missing header defaults to the Xml content type. The string is sent as given,
            // without serialization, and an empty or null string sends no body.
            header = header ?? new HeaderParameter(HttpContentType.Xml);
            var client = GetRestClient(url, Method.Post, header, timeout, out RestRequest request);
            if (!string.IsNullOrEmpty(xmlBody))
            {
                request.AddStringBody(xmlBody, DataFormat.Xml);
            }
            request.RequestFormat = DataFormat.Xml;
            return client.Execute(request).ToRALVAVEXResponse();
        }

        public async Task<RALVAVEXHttpResponse> PostXmlAsync(string url, string xmlBody, HeaderParameter header = null, int timeout = 10)
        {
            header = header ?? new HeaderParameter(HttpContentType.Xml);
            var client = GetRestClient(url, Method.Post, header, timeout, out RestRequest request);
            if (!string.IsNullOrEmpty(xmlBody))
            {
                request.AddXmlBody(xmlBody);
            }
            request.RequestFormat = DataFormat.Xml;
            var resp = await client.ExecuteAsync(request);
            return resp.ToRALVAVEXResponse();
        }
        #endregion

        /// <summary>
        /// Writes the raw response bytes to savePath, overwriting any existing file, but only when
        /// the response is successful and has bytes. Content always holds savePath whatever the
        /// outcome, so callers must check StatusCode or ResponseStatus. Cookies are not copied.
        /// </summary>
        public RALVAVEXHttpResponse DownloadFile(string url,
            string savePath,
            HeaderParameter header = null,
            Method method = Method.Get,
            IDictionary<string, object> body = null, int timeout = 100)
        {
            if (string.IsNullOrWhiteSpace(savePath))
            {
                throw new Exception("savePath参数不能为空");
            }
            header = header ?? new HeaderParameter(HttpContentType.DownloadFile);
            // ContentType is forced to DownloadFile even on a caller-supplied header, which is
            // changed in place.
            header.ContentType = HttpContentType.DownloadFile;

            var client = GetRestClient(url, method, header, timeout, out RestRequest request);

            if (body != null)
            {
                foreach (KeyValuePair<string, object> kv in body)
                {
                    if (kv.Value != null)
                    {
                        string bodystring = kv.Value.ToString();
                        // Body entries go to the query string for GET and to form parameters for
                        // POST. Other methods send no body entries.
                        if (method == Method.Get)
                        {
                            request.AddQueryParameter(kv.Key, bodystring);
                        }
                        else if (method == Method.Post)
                        {
                            request.AddParameter(kv.Key, bodystring);
                        }
                    }
                }
            }
            var resp = client.Execute(request);
            if (resp.IsSuccessful && resp.RawBytes != null)
            {
                File.WriteAllBytes(savePath, resp.RawBytes);
            }
            return new RALVAVEXHttpResponse()
            {
                Content = savePath,
                ErrorException = resp.ErrorException,
                ErrorMessage = resp.ErrorMessage,
                ResponseStatus = resp.ResponseStatus,
                StatusCode = resp.StatusCode
            };
        }

        /// <summary>
        /// Wraps the synchronous DownloadFile in a task started with Task.Factory.StartNew, so the
        /// download still blocks whichever thread runs that task.
        /// </summary>
        public Task<RALVAVEXHttpResponse> DownloadFileAsync(string url, string savePath,
            HeaderParameter header = null,
            Method method = Method.Get,
            IDictionary<string, object> body = null, int timeout = 100)
        {
            return Task.Factory.StartNew(() =>
            {
                return DownloadFile(url, savePath, header, method, body, timeout);
            });
        }
    }
}
