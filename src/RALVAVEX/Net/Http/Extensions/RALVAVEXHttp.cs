/*
 * Holds the shared IHttpClient instances, plus thin extension overloads that build a
 * HeaderParameter and then call the interface. Default and CreateAliyunLogClient each create their
 * client once under the shared lockObj, with a second null test inside the lock, so later reads
 * skip locking. When the AspectCore proxy is built, interface methods marked with
 * RALVAVEXLogIntercept run through that interceptor before reaching RestHttpClient. An exception
 * while building falls back to a plain RestHttpClient. GetTraceData supplies the per-request
 * values the interceptor writes into its log entries.
 */
using AspectCore.DynamicProxy;
using System;
using System.Threading.Tasks;

namespace RALVAVEX.Net.Http.Extensions
{
    public static class RALVAVEXHttp
    {
        
        /// <summary>
        /// One lock object shared by Default and CreateAliyunLogClient, so the two initialisations
        /// never run at the same time.
        /// </summary>
        private static volatile object lockObj = new object();

        /// <summary>
        /// Built lazily on first use of Default; kept until Default is assigned.
        /// </summary>
        private static IHttpClient httpClient;

        /// <summary>
        /// HttpClient
        /// </summary>
        public static IHttpClient Default
        {
            get
            {
                // Fast path: once the client has been built or assigned through the setter, it is
                // returned without taking the lock.
                if (httpClient != null)
                {
                    return httpClient;
                }
                
                lock(lockObj)
                {
                    // Checked again inside the lock, because another thread may have built the
                    // client while this one waited.
                    if (httpClient == null)
                    {
                        try
                        {
                            var logOpenVal = Trace.TraceDataHelper.GetApolloConfigFromNS("AppSettings", "RALVAVEX.Net.Http.Open.AliyunLog", "false");
                            // The value is lower-cased before the comparison, so "True" or "TRUE"
                            // enables the proxy. Any other value, such as the "false" default
                            // passed here, gives a plain client.
                            if (logOpenVal.ToLower() == "true")
                            {
                                var builder = new ProxyGeneratorBuilder();
                                builder.Configure(p =>
                                {
                                });
                               // The proxy implements IHttpClient over a RestHttpClient target, so
                               // interface methods carrying RALVAVEXLogIntercept are routed
                               // through that interceptor.
                               var proxy = builder.Build().CreateInterfaceProxy<IHttpClient, RestHttpClient>();
                                Serilog.Log.Information("RALVAVEX.Net.Http 开启阿里云日志 apollo->" + logOpenVal);
                                httpClient = proxy;
                            }
                            else
                            {
                                httpClient = new RestHttpClient();
                                Serilog.Log.Warning("RALVAVEX.Net.Http 未开启阿里云日志 apollo->" + logOpenVal);
                            }
                        }
                        catch(Exception ex)
                        {
                            // A configuration or proxy failure still leaves a plain client in
                            // place, so readers of Default get a RestHttpClient rather than the
                            // exception, which is only logged.
                            httpClient = new RestHttpClient();
                            Serilog.Log.Error(ex, "RALVAVEX.Net.Http AOP获取实例异常");
                        }
                    }
                }
                return httpClient;
            }
            // Replaces the cached client without taking the lock. Assigning null makes the next
            // read rebuild the client from configuration.
            set => httpClient = value;
        }

        /// <summary>
        /// Assigned by the first CreateAliyunLogClient call that reaches creation, before the proxy
        /// is built.
        /// </summary>
        internal static System.Reflection.SdkVersion SdkVersion { get; set; }
        /// <summary>
        /// Cached separately from Default, so this proxied client exists even when the
        /// configuration flag leaves Default unproxied.
        /// </summary>
        private static IHttpClient aliyunLogClient;
        /// <summary>
        /// HttpClient
        /// </summary>
        public static IHttpClient CreateAliyunLogClient(System.Reflection.SdkVersion sdkVersion)
        {
            // After the first creation the cached client is returned and sdkVersion is ignored; a
            // second call with a different version leaves SdkVersion unchanged.
            if (aliyunLogClient != null)
            {
                return aliyunLogClient;
            }
            lock (lockObj)
            {
                if (aliyunLogClient == null)
                {
                    try
                    {
                        SdkVersion = sdkVersion;
                            var builder = new ProxyGeneratorBuilder();
                        builder.Configure(p =>
                        {
                        });
                        var proxy = builder.Build().CreateInterfaceProxy<IHttpClient, RestHttpClient>();
                        Serilog.Log.Information("RALVAVEX.Net.Http 开启阿里云日志");
                        // A null proxy is replaced by a RestHttpClient before caching.
                        if(proxy ==null)
                        {
                            Serilog.Log.Error("RALVAVEX.Net.Http AOP获取实例异常 proxy为null");
                            proxy = new RestHttpClient();
                        }
                            aliyunLogClient = proxy;

                    }
                    catch (Exception ex)
                    {
                        aliyunLogClient = new RestHttpClient();
                        Serilog.Log.Error(ex, "RALVAVEX.Net.Http AOP获取实例异常");
                    }
                }
            }
            return aliyunLogClient;
        }

        /// <summary>
        /// 获取请求的跟踪数据
        /// </summary>
        /// <param name="traceType"></param>
        /// <returns></returns>
        public static string GetTraceData(Trace.TraceType traceType)
        {
            // Maps each TraceType to its source. Values without a case return string.Empty.
            switch (traceType)
            {
                case Trace.TraceType.HttpMethod:
                    return Trace.TraceDataHelper.GetRequestMethod();
                case Trace.TraceType.UserIpAddress:
                    return Trace.TraceDataHelper.GetUserIpAddress();
                case Trace.TraceType.CurrentUrl:
                    return Trace.TraceDataHelper.GetCurrentUrl();
                case Trace.TraceType.TraceID:
                    return Trace.TraceDataHelper.GetTraceID();
                case Trace.TraceType.LocalIpAddress:
                    return Trace.TraceDataHelper.GetLocalIpAddress();
                case Trace.TraceType.MachineName:
                    return System.Environment.MachineName;
                case Trace.TraceType.ApplicationName:
                    return Trace.TraceDataHelper.GetApolloConfigFromNS("AppSettings", "ApplicationName", "默认项目");
                default:
                    return string.Empty;
            }

        }

        /// <summary>
        /// Get请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="client"></param>
        /// <param name="url">请求地址</param>
        /// <param name="reqParam">请求参数，可空（默认会在URL上带参数，可通过addr=0指定BODY传递参数）</param>
        /// <param name="authorization">Authorization 带此参数可添加Authorization到请求头</param>
        /// <returns></returns>
        public static RALVAVEXHttpResponse<T> Get<T>(this IHttpClient client, string url,string authorization="", System.Collections.Generic.IDictionary<string, object> reqParam = null) 
            where T : class
        {
            // Only reorders arguments: authorization comes before reqParam here, and the header
            // always uses HttpContentType.Default. Callers needing another content type must call
            // the interface overload with their own HeaderParameter.
            return client.Get<T>(url, reqParam, new HeaderParameter(HttpContentType.Default, authorization));
        }

        /// <summary>
        /// Post请求
        /// </summary>
        /// <typeparam name="D"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="client"></param>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        /// <param name="authorization">Authorization 带此参数可添加Authorization到请求头</param>
        public static RALVAVEXHttpResponse<T> Post<D,T>(this IHttpClient client, string url, D body, HttpContentType contentType = HttpContentType.Default, string authorization = "")
            where D : class
            where T : class
        {
            // Binds to the interface Post<D,T> that takes a HeaderParameter, because an instance
            // method that fits the arguments wins over this extension. The call therefore does not
            // recurse.
            return client.Post<D, T>(url, body, new HeaderParameter(contentType, authorization));
        }

        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="client"></param>
        /// <param name="url"></param>
        /// <param name="header"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static async Task<RALVAVEXHttpResponse> PostAsync(this IHttpClient client, string url, HeaderParameter header = null, int timeout = 10)
        {
            // Sends a POST with a null body. The header and timeout pass through unchanged, so a
            // null header is left for the client to handle.
            return await client.PostAsync<object>(url, null, header,timeout);
        }

        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="client"></param>
        /// <param name="url"></param>
        /// <param name="header"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static RALVAVEXHttpResponse Post(this IHttpClient client, string url, HeaderParameter header = null, int timeout = 10)
        {
            // Synchronous counterpart of the PostAsync above, with the same null body.
            return client.Post<object>(url, null, header, timeout);
        }

        /// <summary>
        /// Post请求
        /// </summary>
        /// <typeparam name="D"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="client"></param>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="authorization">Authorization 带此参数可添加Authorization到请求头</param>
        public static RALVAVEXHttpResponse<T> PostDefault<D, T>(this IHttpClient client, string url, D body, string authorization = "")
            where D : class
            where T : class
        {
            // Same as the Post<D,T> extension, with contentType fixed to HttpContentType.Default.
            return client.Post<D,T>(url, body, new HeaderParameter(HttpContentType.Default, authorization));
        }
    }
}
