/*
 * Checks GetTraceData inside a live request through /trace and outside any request, then checks
 * the extension helpers AsDictionary, ToObject, RemoveHtmlTag and GetNameAndVersion. Requests go
 * through a plain HttpClient, so /trace sees only the headers that a test passes in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using Newtonsoft.Json;
using RALVAVEX.Net.Http.Extensions;
using RALVAVEX.Net.Http.Trace;
using Xunit;

namespace RALVAVEX.Net.Http.Tests
{
    public class TraceAndHelperTests
    {
        /// <summary>
        /// Both properties map to the name key, so AsDictionary meets a duplicate and throws.
        /// </summary>
        public class Twice
        {
            [DisplayName("key")]
            public string First { get; set; }

            [DisplayName("key")]
            public string Second { get; set; }
        }

        /// <summary>
        /// Send is the synchronous HttpClient call, and the result of ReadAsStringAsync is waited
        /// on.
        /// </summary>
        private static Dictionary<string, string> GetTrace(params (string Name, string Value)[] headers)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, TestServer.Url + "/trace");
            foreach (var (name, value) in headers)
            {
                request.Headers.Add(name, value);
            }
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(http.Send(request).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void TraceData_InsideARequest_ComesFromTheRequest_AndTravelsOnOutgoingCalls()
        {
            TestServer.WriteAppSettings("ApplicationName", "tests-app");

            var trace = GetTrace((Constants.RALVAVEXTraceID, "abc"), ("X-FORWARDED-FOR", "127.0.0.9:8080, 127.0.0.8"));

            Assert.Equal(TestServer.Url + "/trace", trace["CurrentUrl"]);
            Assert.Equal("127.0.0.9", trace["UserIpAddress"]);
            Assert.Equal("GET", trace["HttpMethod"]);
            Assert.Equal("abc", trace["TraceID"]);
            Assert.Equal(Environment.MachineName, trace["MachineName"]);
            // ApplicationName comes from the ApplicationName key written above.
            Assert.Equal("tests-app", trace["ApplicationName"]);
            var outgoing = JsonConvert.DeserializeObject<Echo>(trace["Outgoing"]);
            // The outgoing call carries the incoming trace id abc and sends the current URL as
            // Referer.
            Assert.Equal("abc", outgoing.Headers["teltatra-trace-id"]);
            Assert.Equal(trace["CurrentUrl"], outgoing.Headers["referer"]);

            // With no forwarded header, the caller's own address is used; with no trace header, a
            // 32-character id is made and kept for the rest of the request.
            trace = GetTrace();
            Assert.Equal("127.0.0.1", trace["UserIpAddress"]);
            Assert.Equal(32, trace["TraceID"].Length);
            Assert.Equal(trace["TraceID"], trace["TraceIDAgain"]);
        }

        [Fact]
        public void TraceData_OutsideARequest_IsEmpty_WithANewTraceIdEachTime()
        {
            Assert.Equal("", RALVAVEXHttp.GetTraceData(TraceType.CurrentUrl));
            Assert.Equal("", RALVAVEXHttp.GetTraceData(TraceType.UserIpAddress));
            Assert.Equal("", RALVAVEXHttp.GetTraceData(TraceType.HttpMethod));
            // Outside a request, each read makes a new trace id.
            Assert.NotEqual(RALVAVEXHttp.GetTraceData(TraceType.TraceID), RALVAVEXHttp.GetTraceData(TraceType.TraceID));
        }

        [Fact]
        public void ObjectHelpers_MapPropertiesAndStripTags()
        {
            var header = new HeaderParameter(HttpContentType.Json, "Bearer t").AsDictionary();
            Assert.Equal(HttpContentType.Json, header["Content-Type"]);
            Assert.Equal("Bearer t", header["Authorization"]);
            // Assert.Throws requires exactly Exception, not a subclass of it.
            Assert.Throws<Exception>(() => new Twice().AsDictionary());

            var parsed = new Dictionary<string, object> { ["Authorization"] = "Bearer o" }.ToObject<HeaderParameter>();
            Assert.Equal("Bearer o", parsed.Authorization);
            // Tags are dropped and the text between them is kept: "<p>a</p> <br/>b" → "a b".
            Assert.Equal("a b", "<p>a</p> <br/>b".RemoveHtmlTag());
        }

        [Fact]
        public void GetNameAndVersion_PrefersTheInformationalVersion()
        {
            var assembly = typeof(TraceAndHelperTests).Assembly;
            var sdk = assembly.GetNameAndVersion();
            Assert.Equal("RALVAVEX.Net.Http.Tests", sdk.Name);
            // The informational version wins over the assembly version.
            Assert.Equal(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, sdk.Version);

            var dynamic = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Dynamic") { Version = new Version(1, 2, 3, 4) }, AssemblyBuilderAccess.Run);
            Assert.Equal("1.2.3.4", dynamic.GetNameAndVersion().Version);
        }
    }
}
