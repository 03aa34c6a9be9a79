/*
 * Runs a RestHttpClient against TestServer and checks what the server actually received by reading
 * back the Echo JSON from /echo, along with the 404 of /missing and the HTML page of /html. Most
 * tests send one request through sync, async, generic and untyped overloads and expect the same
 * result each time. Read asserts a 200 before parsing, so a failed call shows up as a status
 * mismatch rather than as a null Echo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RALVAVEX.Net.Http.Extensions;
using RestSharp;
using Xunit;

namespace RALVAVEX.Net.Http.Tests
{
    public class HttpClientTests
    {
        /// <summary>
        /// DisplayName sets the field name, so Name travels as user_name in both form fields and
        /// JSON while Age keeps its own name; Note is never set, and no expected form contains it.
        /// </summary>
        public class Person
        {
            [DisplayName("user_name")]
            public string Name { get; set; }

            public int Age { get; set; }

            public string Note { get; set; }
        }

        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so each test gets its own
        /// client.
        /// </summary>
        private readonly IHttpClient client = new RestHttpClient();

        /// <summary>
        /// Reading TestServer.Url starts the server on first use.
        /// </summary>
        private static string Echo => TestServer.Url + "/echo";

        private static Echo Read(RALVAVEXHttpResponse response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonConvert.DeserializeObject<Echo>(response.Content);
        }

        [Fact]
        public async Task Get_SendsQueryHeadersAndTraceId_AndParsesBody()
        {
            var header = new HeaderParameter(HttpContentType.Default, "Bearer token");
            header.Headers["X-Custom"] = "custom";
            // The null entry is dropped and 1 is sent as text, so /echo sees only a=1.
            var query = new Dictionary<string, object> { ["a"] = 1, ["skipped"] = null };

            var echo = client.Get<Echo>(Echo, query, header).Body;

            Assert.Equal("GET", echo.Method);
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1" }, echo.Query);
            Assert.Equal("Bearer token", echo.Headers["authorization"]);
            Assert.Equal("custom", echo.Headers["x-custom"]);
            // A trace id header is added even though no incoming request is in progress.
            Assert.False(string.IsNullOrEmpty(echo.Headers["teltatra-trace-id"]));
            Assert.Equal("1", Read(client.Get(Echo, query)).Query["a"]);
            Assert.Equal("1", Read(await client.GetAsync(Echo, query)).Query["a"]);
            Assert.Equal("1", (await client.GetAsync<Echo>(Echo, query)).Body.Query["a"]);
        }

        [Fact]
        public async Task Post_WithDefaultOrNoHeader_SendsFormFields()
        {
            var form = new HeaderParameter(HttpContentType.Default);
            var person = new Person { Name = "ann", Age = 30 };
            var expected = new Dictionary<string, string> { ["user_name"] = "ann", ["Age"] = "30" };

            // As with queries, the null field b is left out of the form.
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1" }, client.Post<Echo>(Echo, new Dictionary<string, object> { ["a"] = 1, ["b"] = null }, form).Body.Form);
            Assert.Equal(expected, client.Post<Person, Echo>(Echo, person, form).Body.Form);
            // The form is the same with or without a Default header, so a header-less Post sends
            // form fields.
            Assert.Equal(expected, client.Post<Person, Echo>(Echo, person).Body.Form);
            Assert.Equal(expected, Read(await client.PostAsync<Person>(Echo, person)).Form);
            // Declared as IDictionary so that these calls bind to the overloads that take a
            // dictionary body.
            IDictionary<string, object> body = new Dictionary<string, object> { ["a"] = 1 };
            Assert.Equal("1", Read(client.Post(Echo, body)).Form["a"]);
            Assert.Equal("1", Read(await client.PostAsync(Echo, body)).Form["a"]);
        }

        [Fact]
        public async Task Post_WithJsonHeader_SendsJsonBody()
        {
            // The Json content type switches the body to JSON, which still honours DisplayName.
            var json = new HeaderParameter(HttpContentType.Json);

            var echo = (await client.PostAsync<Person, Echo>(Echo, new Person { Name = "ann", Age = 30 }, json)).Body;

            Assert.StartsWith("application/json", echo.Headers["content-type"]);
            var body = JObject.Parse(echo.Body);
            Assert.Equal("ann", (string)body["user_name"]);
            Assert.Equal(30, (int)body["Age"]);
            Assert.Equal(1, (int)JObject.Parse(client.Post<Echo>(Echo, new Dictionary<string, object> { ["a"] = 1 }, json).Body.Body)["a"]);
        }

        [Fact]
        public async Task PostXml_SendsXmlBody()
        {
            var echo = Read(client.PostXml(Echo, "<a>1</a>"));
            Assert.Equal("<a>1</a>", echo.Body);
            Assert.StartsWith("application/xml", echo.Headers["content-type"]);
            Assert.Equal("<b>2</b>", Read(await client.PostXmlAsync(Echo, "<b>2</b>")).Body);

            // A Content-Type set in Headers wins over the one from the content type, so text/xml
            // is sent.
            var header = new HeaderParameter(HttpContentType.Xml);
            header.Headers["Content-Type"] = "text/xml";
            Assert.StartsWith("text/xml", Read(client.PostXml(Echo, "<c>3</c>", header)).Headers["content-type"]);
        }

        [Fact]
        public void Upload_SendsFileAndFieldsAsMultipart()
        {
            // The bytes go as a file part named after the file, and the properties of the Person
            // go as form fields; Age sends its default of 0.
            var echo = client.HttpClientPostUpload<Person, Echo>(Echo, System.Text.Encoding.UTF8.GetBytes("content"), "a.txt", new Person { Name = "ann" }).Body;

            Assert.StartsWith("multipart/form-data", echo.Headers["content-type"]);
            Assert.Equal(new Dictionary<string, string> { ["a.txt"] = "a.txt:content" }, echo.Files);
            Assert.Equal(new Dictionary<string, string> { ["user_name"] = "ann", ["Age"] = "0" }, echo.Form);
        }

        [Fact]
        public async Task DownloadFile_SavesBytesAtSavePath()
        {
            string path = Path.GetTempFileName();
            var body = new Dictionary<string, object> { ["k"] = "v" };

            // With the default method the body lands in the query; Content holds the save path,
            // not the bytes.
            var response = client.DownloadFile(Echo, path, body: body);
            Assert.Equal(path, response.Content);
            Assert.Equal("v", JsonConvert.DeserializeObject<Echo>(File.ReadAllText(path)).Query["k"]);

            // With POST the same body arrives as form fields.
            await client.DownloadFileAsync(Echo, path, method: Method.Post, body: body);
            Assert.Equal("v", JsonConvert.DeserializeObject<Echo>(File.ReadAllText(path)).Form["k"]);

            // A 404 leaves the earlier content of the file untouched.
            File.WriteAllText(path, "kept");
            Assert.Equal(HttpStatusCode.NotFound, client.DownloadFile(TestServer.Url + "/missing", path).StatusCode);
            Assert.Equal("kept", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public async Task Shorthands_SendAuthorizationAndContentType()
        {
            var person = new Person { Name = "ann" };

            Assert.Equal("Bearer g", client.Get<Echo>(Echo, "Bearer g", new Dictionary<string, object> { ["a"] = 1 }).Body.Headers["authorization"]);
            var json = client.Post<Person, Echo>(Echo, person, HttpContentType.Json, "Bearer p").Body;
            Assert.Equal("Bearer p", json.Headers["authorization"]);
            Assert.Equal("ann", (string)JObject.Parse(json.Body)["user_name"]);
            Assert.Equal("ann", client.PostDefault<Person, Echo>(Echo, person, "Bearer d").Body.Form["user_name"]);
            // With only a header and no body, Post still sends POST.
            Assert.Equal("POST", Read(client.Post(Echo, new HeaderParameter { Authorization = "Bearer e" })).Method);
            Assert.Equal("POST", Read(await client.PostAsync(Echo, new HeaderParameter())).Method);
        }

        [Fact]
        public void ErrorPaths_EmptyUrlOrSavePathThrow_UnreachablePortIsAnError()
        {
            Assert.ThrowsAny<Exception>(() => client.Get(""));
            // A blank save path throws, just like an empty url.
            Assert.ThrowsAny<Exception>(() => client.DownloadFile(Echo, " "));

            // Binding port 0 and then stopping yields a port with nothing listening on it, so the
            // call below fails to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var response = client.Get("http://127.0.0.1:" + port + "/");
            // A connection failure comes back as an Error response with a message, not as an
            // exception.
            Assert.Equal(ResponseStatus.Error, response.ResponseStatus);
            Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
        }

        [Fact]
        public void GetT_OfHtmlPage_ThrowsWithTagsRemoved()
        {
            var ex = Assert.ThrowsAny<Exception>(() => client.Get<Echo>(TestServer.Url + "/html"));
            // The HTML can't be parsed into Echo; the exception text carries the page with its
            // tags removed, which leaves Server Error.
            Assert.Contains("Content:Server Error", ex.Message);
        }
    }
}
