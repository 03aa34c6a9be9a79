// A small back end that uses the library: /call sends its query on to /echo through the shared client.
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RALVAVEX.Net.Http;
using RALVAVEX.Net.Http.Extensions;
using RALVAVEX.Net.Http.Trace;
using Serilog;

// The log writer sends its entries through Serilog's global logger, so this puts them on the
// console.
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
var app = builder.Build();

// Reflects what arrived, so the result of /call shows the trace id and Referer that the shared
// client added.
app.MapGet("/echo", (HttpRequest request) => new
{
    request.Method,
    Query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
    TraceId = request.Headers[Constants.RALVAVEXTraceID].ToString(),
    Referer = request.Headers.Referer.ToString()
});

// Forwards the query to /echo on this same host, each value as a string; Echo holds the JSON text
// from /echo, and the trace values are read while this request is live.
app.MapGet("/call", (HttpRequest request) => new
{
    Echo = RALVAVEXHttp.Default.Get($"{request.Scheme}://{request.Host}/echo", request.Query.ToDictionary(q => q.Key, q => (object)q.Value.ToString())).Content,
    TraceId = RALVAVEXHttp.GetTraceData(TraceType.TraceID),
    UserIpAddress = RALVAVEXHttp.GetTraceData(TraceType.UserIpAddress)
});

app.Run("http://127.0.0.1:5000");
