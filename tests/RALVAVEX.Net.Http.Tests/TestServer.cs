/*
 * Hosts the test endpoints on one Kestrel app, which starts the first time Url is read. It also
 * holds the state the tests share: a queue of every Serilog event and the AppSettings.json file
 * that the config client reads. /echo reflects a request back as Echo JSON, /slow answers late,
 * /html returns an HTML page and /trace reports trace data from inside a request. Parallel test
 * runs are off for the assembly because tests rewrite that one file and clear that one queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RALVAVEX.Net.Http;
using RALVAVEX.Net.Http.Extensions;
using RALVAVEX.Net.Http.Trace;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALVAVEX.Net.Http.Tests
{
    /// <summary>
    /// What the server's /echo endpoint received.
    /// </summary>
    public class Echo
    {
        public string Method { get; set; }
        public Dictionary<string, string> Query { get; set; }
        /// <summary>
        /// Header names are lowercased, so tests can look up content-type however the client cased
        /// it.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; }
        /// <summary>
        /// Form and Files are set only for form content; otherwise they stay null and Body holds
        /// the raw text.
        /// </summary>
        public Dictionary<string, string> Form { get; set; }
        public Dictionary<string, string> Files { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// The tests' own Kestrel server on 127.0.0.1, their Apollo values and the log events they read.
    /// </summary>
    public static class TestServer
    {
        /// <summary>
        /// Receives every event in the process once Start replaces the global logger; tests clear
        /// it before use.
        /// </summary>
        public static readonly ConcurrentQueue<LogEvent> LogEvents = new ConcurrentQueue<LogEvent>();

        /// <summary>
        /// Lazy runs Start once, on the first read of Url, even when several callers read it at the
        /// same time.
        /// </summary>
        private static readonly Lazy<string> url = new Lazy<string>(Start);

        public static string Url => url.Value;

        private static string Start()
        {
            // The logger is replaced before the app is built, so the log writer's entries land in
            // the queue.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().WriteTo.Sink(new QueueSink()).CreateLogger();
            var builder = WebApplication.CreateBuilder();
            builder.Services.AddHttpContextAccessor();
            var app = builder.Build();
            // Port 0 lets the OS pick a free port; after the start, Urls holds the address
            // actually bound, which Start returns.
            app.Urls.Add("http://127.0.0.1:0");
            // Map without a verb accepts both GET and POST.
            app.Map("/echo", async (HttpContext context) =>
            {
                var request = context.Request;
                var echo = new Echo
                {
                    Method = request.Method,
                    Query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
                    Headers = request.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString())
                };
                // True for urlencoded and multipart bodies, which are read as a form; anything
                // else is read as raw text.
                if (request.HasFormContentType)
                {
                    var form = await request.ReadFormAsync();
                    echo.Form = form.ToDictionary(f => f.Key, f => f.Value.ToString());
                    echo.Files = form.Files.ToDictionary(f => f.Name, f => f.FileName + ":" + new StreamReader(f.OpenReadStream()).ReadToEnd());
                }
                else
                {
                    echo.Body = await new StreamReader(request.Body).ReadToEndAsync();
                }
                // Returned as a string, so the client gets the JSON as plain text and tests
                // deserialize Content themselves.
                return JsonConvert.SerializeObject(echo);
            });
            app.MapGet("/slow", async () =>
            {
                await Task.Delay(3000);
                return "late";
            });
            app.MapGet("/html", () => Results.Content("<html><body><h1>Server Error</h1></body></html>", "text/html"));
            // TraceID is read twice to show that it stays the same within one request; Outgoing
            // calls /echo from inside this request so that the headers it carries can be checked.
            app.MapGet("/trace", (HttpContext context) => JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["CurrentUrl"] = RALVAVEXHttp.GetTraceData(TraceType.CurrentUrl),
                ["UserIpAddress"] = RALVAVEXHttp.GetTraceData(TraceType.UserIpAddress),
                ["HttpMethod"] = RALVAVEXHttp.GetTraceData(TraceType.HttpMethod),
                ["TraceID"] = RALVAVEXHttp.GetTraceData(TraceType.TraceID),
                ["TraceIDAgain"] = RALVAVEXHttp.GetTraceData(TraceType.TraceID),
                ["MachineName"] = RALVAVEXHttp.GetTraceData(TraceType.MachineName),
                ["ApplicationName"] = RALVAVEXHttp.GetTraceData(TraceType.ApplicationName),
                ["Outgoing"] = new RestHttpClient().Get(context.Request.Scheme + "://" + context.Request.Host + "/echo").Content
            }));
            // Blocks until the app is listening, so Url never returns an address that isn't ready.
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First();
        }

        /// <summary>
        /// Writes the Apollo stand-in's AppSettings namespace: the log connection and the pairs given.
        /// </summary>
        public static void WriteAppSettings(params string[] keysAndValues)
        {
            // The log connection keys are written every time, and each call rewrites the whole
            // file, so pairs from an earlier call are gone: WriteAppSettings("A","1") followed by
            // WriteAppSettings("B","2") leaves no A.
            var settings = new Dictionary<string, string>
            {
                ["AliyunLog:EndPoint"] = "localhost",
                ["AliyunLog:Project"] = "tests",
                ["AliyunLog:NetHttpLogStoreName"] = "net-http"
            };
            // Needs an even count: even indexes are keys and each is followed by its value, so a
            // trailing key makes keysAndValues[i + 1] out of range. A later pair overrides an
            // earlier one or a default.
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                settings[keysAndValues[i]] = keysAndValues[i + 1];
            }
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "apollo"));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "apollo", "AppSettings.json"), JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// The log entries written since the queue was last cleared: the model's type and its Content.
        /// </summary>
        public static List<(string Type, Dictionary<string, string> Content)> LogEntries()
        {
            // Only the log writer's events carry LogModel; destructured with @, it is a
            // StructureValue whose TypeTag is the class name of the model. Its Content dictionary
            // is turned into strings, with null kept as null.
            return LogEvents.Where(e => e.Properties.ContainsKey("LogModel"))
                .Select(e => (StructureValue)e.Properties["LogModel"])
                .Select(model => (model.TypeTag, ((DictionaryValue)model.Properties.Single(p => p.Name == "Content").Value).Elements
                    .ToDictionary(kv => kv.Key.Value.ToString(), kv => ((ScalarValue)kv.Value).Value?.ToString())))
                .ToList();
        }

        /// <summary>
        /// Serilog calls Emit once per event, and each event is queued as it is.
        /// </summary>
        private class QueueSink : ILogEventSink
        {
            public void Emit(LogEvent logEvent)
            {
                LogEvents.Enqueue(logEvent);
            }
        }
    }
}
