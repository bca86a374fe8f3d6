/*
 * Tests the fluent ApiUtils request builder against a one-shot HTTP listener on loopback. Each
 * test builds a request, points Execute at the listener's URL and checks the Data or Error of the
 * result. A JSON body yields parsed data. A status field of 401 inside a 200 body yields an
 * authorization error. An HTTP failure or a refused connection also yields an error.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObriDex.Helper;
using Xunit;

namespace ObriDex.Tests
{
    public class ApiUtilsTests
    {
        /// <summary>Answers one request on loopback with <paramref name="status"/> and <paramref name="body"/>.</summary>
        private static string ServeOnce(int status, string body, Action<HttpListenerRequest> seen = null)
        {
            // Port 0 makes the OS pick a free port, which is read from LocalEndpoint. The probe is
            // then stopped so that HttpListener can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The handler serves exactly one request and then closes the listener, so each URL
            // returned here answers only once.
            Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                seen?.Invoke(context.Request);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                listener.Close();
            });
            return prefix + "api";
        }

        [Fact]
        public void A_JSON_body_gives_data()
        {
            string query = null;
            string url = ServeOnce(200, "{\"name\":\"family\",\"status\":200}", r => query = r.Url.Query);

            var result = ApiUtils.Of().AddToParam("key", "abc").SetPrint(false).Execute(url);

            Assert.Null(result.Error);
            Assert.Equal("family", (string)((JObject)result.Data)["name"]);
            // The recorded query shows that the builder puts a '&' after each parameter, including
            // the last one.
            Assert.Equal("?key=abc&", query);
        }

        [Fact]
        public void Status_401_in_the_body_is_an_authorization_error()
        {
            var result = ApiUtils.Of().SetMethod(HttpMethod.Post).AddToBody("k", "v").SetPrint(false)
                .Execute(ServeOnce(200, "{\"status\":401}"));

            Assert.Null(result.Data);
            Assert.Equal("authorization error", result.Error);
        }

        [Fact]
        public void An_HTTP_error_or_no_server_gives_an_error()
        {
            Assert.Equal("down", ApiUtils.Of().SetPrint(false).Execute(ServeOnce(503, "down")).Error);
            // Nothing normally listens on loopback port 1, so the connection fails. Error then
            // holds an exception object instead of a string.
            Assert.IsAssignableFrom<Exception>(ApiUtils.Of().SetPrint(false).Execute("http://127.0.0.1:1/api").Error);
        }
    }
}
