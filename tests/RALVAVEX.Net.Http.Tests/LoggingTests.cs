/*
 * Checks the logging client from CreateAliyunLogClient and the switch that decides what
 * RALVAVEXHttp.Default builds. Both are driven through the AppSettings file that TestServer
 * writes, and the entries are read back from its Serilog queue. The level key controls the output:
 * 0 logs nothing, 1 logs only exceptions and 2 logs call entries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using RALVAVEX.Net.Http.Extensions;
using Xunit;

namespace RALVAVEX.Net.Http.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Each entry reports this name and version as AssemblyName and AssemblyVersion.
        /// </summary>
        private static readonly SdkVersion sdkVersion = typeof(LoggingTests).Assembly.GetNameAndVersion();

        /// <summary>
        /// The settings are written and the queue is cleared before the client is built, so
        /// LogEntries sees only the calls of this test.
        /// </summary>
        private static IHttpClient LogClient(string level)
        {
            TestServer.WriteAppSettings("RALVAVEX.Net.Http.Open.AliyunLog.Level", level);
            TestServer.LogEvents.Clear();
            return RALVAVEXHttp.CreateAliyunLogClient(sdkVersion);
        }

        [Fact]
        public void Default_IsTheLoggingProxyOnlyWhenSwitchedOn_AndIsBuiltOnce()
        {
            TestServer.WriteAppSettings("RALVAVEX.Net.Http.Open.AliyunLog", "TRUE");
            // Setting null forces Default to be built again from the current setting.
            RALVAVEXHttp.Default = null;
            var proxy = RALVAVEXHttp.Default;
            Assert.IsNotType<RestHttpClient>(proxy);

            TestServer.WriteAppSettings("RALVAVEX.Net.Http.Open.AliyunLog", "yes");
            // Once built, Default is kept even after the setting changes; after another reset,
            // "yes" does not switch logging on.
            Assert.Same(proxy, RALVAVEXHttp.Default);
            RALVAVEXHttp.Default = null;
            Assert.IsType<RestHttpClient>(RALVAVEXHttp.Default);
            // Reset so that later tests build their own Default.
            RALVAVEXHttp.Default = null;
        }

        [Fact]
        public async Task LogClient_AtLevel2_LogsEachMarkedCall()
        {
            string url = TestServer.Url + "/echo";
            var client = LogClient("2");

            await client.GetAsync(url);
            IDictionary<string, object> body = new Dictionary<string, object> { ["a"] = 1 };
            client.Post(url, body);
            await client.PostAsync(url, body);

            // Three calls give one entry, so at this level not every call is logged.
            var (type, content) = Assert.Single(TestServer.LogEntries());
            Assert.Equal("VisitorModel", type);
            Assert.Equal(sdkVersion.Name, content["AssemblyName"]);
            Assert.Equal(sdkVersion.Version, content["AssemblyVersion"]);
            Assert.Equal(url, content["ToUrl"]);
            Assert.Equal("200", content["StatusCode"]);
            Assert.Equal("Completed", content["ResponseStatus"]);
            Assert.False(string.IsNullOrEmpty(content["RALVAVEXTraceID"]));

            LogClient("0").Get(url);
            Assert.Empty(TestServer.LogEntries());
        }

        [Fact]
        public void LogClient_AtLevel1_LogsOnlyExceptions_WhichStillReachTheCaller()
        {
            var client = LogClient("1");

            client.Get(TestServer.Url + "/echo");
            // The empty-url exception still reaches the caller, and only it is logged; the
            // successful Get before it is not.
            Assert.Contains("url参数不能为空", Assert.ThrowsAny<Exception>(() => client.Get("")).Message);

            var (type, content) = Assert.Single(TestServer.LogEntries());
            Assert.Equal("ExceptionModel", type);
            Assert.Equal("url参数不能为空", content["ErrorMessage"]);
        }

        [Fact]
        public void LogClient_LogsATimeoutAs408()
        {
            // The timeout ends the call well before /slow answers after its 3-second delay.
            var response = LogClient("2").Get(TestServer.Url + "/slow", timeout: 1);

            Assert.Equal(RestSharp.ResponseStatus.TimedOut, response.ResponseStatus);
            var (_, content) = Assert.Single(TestServer.LogEntries());
            // The timed-out call is logged with status 408 even though no response arrived.
            Assert.Equal("408", content["StatusCode"]);
            Assert.Equal("TimedOut", content["ResponseStatus"]);
        }
    }
}
