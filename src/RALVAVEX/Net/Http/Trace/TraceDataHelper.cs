/*
 * Reads tracing data about the ASP.NET Core request being handled: its URL, client IP, method and
 * trace ID. It also reads host-wide values such as the local IPv4 address, an Apollo setting, and
 * the SDK name and version. Every request-based method goes through Current and returns an empty
 * string when there is no HttpContext; GetTraceID returns a new ID instead. The local IP and the
 * assembly name and version are cached in static properties after a lookup.
 */
using Com.Ctrip.Framework.Apollo;
using Microsoft.AspNetCore.Http;
using RALVAVEX.Net.Http.Extensions;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace RALVAVEX.Net.Http.Trace
{
    internal static class TraceDataHelper
    {

        #region base settings
        /// <summary>
        /// 当前程序集的名称
        /// </summary>
        private static string AssemblyName
        {
            get;
            set;
        }

        /// <summary>
        /// 当前程序集的版本信息
        /// </summary>
        private static string AssemblyVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Cache for GetLocalIpAddress. It stays empty, and is recomputed on each call, while no
        /// address is found.
        /// </summary>
        private static string InterNetwork
        {
            get;
            set;
        }

        /// <summary>
        /// A new HttpContextAccessor still returns the current request's context, because the
        /// accessor keeps it in a static async-local slot. Outside a request it returns null.
        /// </summary>
        private static HttpContext Current
        {
            get
            {
                var httpContextAccessor = new HttpContextAccessor();
                return httpContextAccessor.HttpContext;
            }
        }

        #endregion
        /// <summary>
        /// 获取当前请求的网页
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentUrl()
        {
            if (Current == null)
            {
                return string.Empty;
            }

            // Combines scheme, host and path; the query string is not included.
            return $"{Current.Request.Scheme}://{Current.Request.Host}{Current.Request.Path}";
        }

        /// <summary>
        /// 获取请求方的IP地址(阿里云,nginx代理获取IP方式与传统方式不同)
        /// </summary>
        /// <returns></returns>
        public static string GetUserIpAddress()
        {
            if (Current == null)
            {
                return string.Empty;
            }

            string userIp = string.Empty;

            try
            {
                //以下方式为获取nginx代理请求方式下的真实IP
                if (Current.Request.Headers != null)
                {
                    // Only the first value of this header is read. A comma-separated chain inside
                    // that value is cut to its first address further down.
                    var forwardHeaderKey = "X-FORWARDED-FOR";
                    var forwardedHeaderValue = Current.Request.HttpContext.Request.Headers[forwardHeaderKey];
                    if (!Microsoft.Extensions.Primitives.StringValues.IsNullOrEmpty(forwardedHeaderValue))
                    {
                        userIp = forwardedHeaderValue.FirstOrDefault();
                    }
                }
                //Connection属性返回当前请求的信息。
                //当通过IP地址访问时,RemoteIpAddress属性返回客户端IP地址。
                //当通过域名访问时,RemoteIpAddress属性返回请求方的IP地址如：本地的127.0.0.1
                if (string.IsNullOrEmpty(userIp) && Current.Request.HttpContext.Connection.RemoteIpAddress != null)
                {
                    userIp = Current.Request.HttpContext.Connection.RemoteIpAddress.ToString();
                }
            }
            catch
            {
                // Any failure while reading headers or the connection yields an empty string
                // instead of propagating.
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(userIp))
            {
                //当使用nginx代理且多层代理时可能请求地址被转换地址加port（如：X-FORWARDED-FOR：AA.AA.AA.AA，BB.BB.BB.BB）
                //故而截取前面的第一个有效ip地址。
                userIp = userIp.Split(',').FirstOrDefault();
            }
            if (userIp != null && userIp.Equals("::1", StringComparison.InvariantCultureIgnoreCase))
            {
                userIp = "127.0.0.1";
            }
            // A parsable address is normalized by IPAddress. An unparsable one is cut at the first
            // colon, which strips the port from an IPv4 host:port form.
            if (IPAddress.TryParse(userIp ?? string.Empty, out IPAddress ipAddress))
            {
                userIp = ipAddress.ToString();
            }
            else if (!string.IsNullOrEmpty(userIp))
            {
                //可能包含端口
                userIp = userIp.Split(':').FirstOrDefault();
            }

            if (userIp == null)
            {
                return string.Empty;
            }
            // Lower-casing and removing the ::ffff: prefix turns an IPv4-mapped IPv6 address into
            // plain IPv4.
            return userIp.ToLower().Replace("::ffff:", string.Empty);
        }

        /// <summary>
        /// 调用该接口动作时带的Method，如Post、Get等
        /// </summary>
        /// <returns></returns>
        public static string GetRequestMethod()
        {
            if (Current == null)
            {
                return string.Empty;
            }
            return Current?.Request.Method;
        }

        /// <summary>
        /// 优先从请求头获取，如果没有则重新生成一个
        /// </summary>
        /// <returns></returns>
        public static string GetTraceID()
        {
            if (Current == null)
            {
                // Outside a request, each call makes a new ID of 32 hex digits without hyphens
                // (the N format).
                return Guid.NewGuid().ToString("N");
            }

            //优先从请求头获取
            Current.Request.Headers.TryGetValue(Constants.RALVAVEXTraceID, out var traceId);
            // Writing the new ID into the incoming request headers makes later calls during the
            // same request share one ID.
            if (string.IsNullOrEmpty(traceId))
            {
                //nginx取不到值的情况下重新生成一个
                traceId = Guid.NewGuid().ToString("N");
                //将生成的traceId添加到请求头中
                Current.Request.Headers.Add(Constants.RALVAVEXTraceID, traceId.ToString());
            }
            return traceId;
        }

        /// <summary>
        /// 获取局域网IP
        /// </summary>
        /// <returns></returns>
        public static string GetLocalIpAddress()
        {
            if (!string.IsNullOrEmpty(InterNetwork))
            {
                return InterNetwork;
            }

            // Takes the interfaces that are up and puts those with the most gateways first. It
            // returns the first non-loopback IPv4 unicast address, or null when there is none.
            InterNetwork = NetworkInterface.GetAllNetworkInterfaces()
                .Where(network => network.OperationalStatus == OperationalStatus.Up)
                .Select(network => network.GetIPProperties())
                .OrderByDescending(properties => properties.GatewayAddresses.Count)
                .SelectMany(properties => properties.UnicastAddresses)
                .FirstOrDefault(address => !IPAddress.IsLoopback(address.Address) && address.Address.AddressFamily == AddressFamily.InterNetwork)
                ?.Address?.ToString();

            return InterNetwork;
        }


        /// <summary>
        /// 获取Apollo的配置值
        /// </summary>
        /// <returns></returns>
        internal static string GetApolloConfigFromNS(string name, string key, string defaultValue = null)
        {
            try
            {
                var config = new ApolloConfigurationManager();
                // Blocks on the asynchronous config load via Result. Any exception returns
                // defaultValue.
                return config.GetConfig(name).Result.GetProperty(key, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// 设置堆栈中调用该类的DLL版本或名称信息
        /// </summary>
        /// <param name="traceType">跟踪类型是当前类的名称还是当前版本(1：类型 2：版本号)</param>
        /// <param name="currentMethod">当前方法</param>
        /// <returns></returns>
        internal static string GetStackTraceModelInfo(string currentMethod, short traceType = 1)
        {
            //使用内建的类型跟踪查询参数已经设置
            if (traceType == 1 && !string.IsNullOrEmpty(AssemblyName))
            {
                return AssemblyName;
            }
            if (traceType == 2 && !string.IsNullOrEmpty(AssemblyVersion))
            {
                return AssemblyVersion;
            }
            // traceType 1 asks for the name and 2 for the version. Any other value returns empty
            // without touching the caches.
            if (traceType != 1 && traceType != 2)
            {
                return string.Empty;
            }

            //使用内建的跟踪类型查询参数没有设置
            //内建类型跟踪类型没有设置(sdk作者忘记初始化跟踪参数，进度调用者未声明使用)
            if (RALVAVEXHttp.SdkVersion == null)
            {
                // Without an SdkVersion, both caches get placeholder values, so later calls of
                // either type return them at once.
                AssemblyName = "未传入SdkVersion";
                AssemblyVersion = "0.0.0";
            }
            else if (traceType == 1)
            {
                AssemblyName = RALVAVEXHttp.SdkVersion.Name;
            }
            else if (traceType == 2)
            {
                // Only the requested field is copied. An empty version is not cached and is read
                // again on the next call.
                AssemblyVersion = RALVAVEXHttp.SdkVersion.Version;
            }

            //作者将参数赋值为空,跟踪类型不为空,说明作者初始化了跟踪，但是未给赋值
            if (traceType == 1 && string.IsNullOrEmpty(AssemblyName))
            {
                // An empty name gets a placeholder, and the version cache is set to 0.0.0 too, so
                // a later type 2 call returns 0.0.0.
                AssemblyName = "未找到";
                AssemblyVersion = "0.0.0";
            }

            //返回最后的值
            if (traceType == 1)
            {
                return AssemblyName;

            }
            if (traceType == 2)
            {
                return AssemblyVersion;

            }

            return string.Empty;
        }
    }
}
