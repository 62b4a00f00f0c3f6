/*
 * Tests StateBridge over real HTTP on the fixed loopback port 17352. Each test starts a bridge
 * whose callback records "state|message" strings in a list, sends requests through Send, and then
 * checks both the status codes and what the callback recorded. Because every bridge binds the same
 * port, the tests depend on xUnit running the tests of one class one after another, which it does
 * by default.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace LuoXiaoheiCodexPet.Tests {
    public sealed class StateBridgeTests {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so this list starts empty in
        /// every test.
        /// </summary>
        private readonly List<string> received = new List<string>();

        private StateBridge StartBridge() {
            var bridge = new StateBridge(delegate(string state, string message) { received.Add(state + "|" + message); });
            bridge.Start();
            return bridge;
        }

        /// <summary>
        /// Returns the response body and puts the HTTP status in code. Setting Proxy to null keeps
        /// loopback calls away from any system proxy. Error responses arrive as a WebException, and
        /// its Response is read so that 4xx codes can still be checked.
        /// </summary>
        private static string Send(string method, string path, string body, out int code) {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:17352" + path);
            request.Method = method; request.Proxy = null;
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json; charset=utf-8";
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) { response = (HttpWebResponse)e.Response; }
            using (response) {
                code = (int)response.StatusCode;
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }

        [Fact]
        public void PostedStatusReachesTheCallbackAndHealthAnswers() {
            int code;
            using (StartBridge()) {
                Assert.Equal("{\"ok\":true}", Send("POST", "/status", "{\"state\": \"running\", \"message\": \"正在跑测试\"}", out code));
                Assert.Equal(200, code);
                Assert.Equal("{\"ok\":true}", Send("GET", "/health", null, out code));
                Assert.Equal(200, code);
            }
            // Only the POST reaches the callback; the health check records nothing.
            Assert.Equal(new[] { "running|正在跑测试" }, received);
        }

        [Fact]
        public void BadRequestsAreRefusedAndAMissingMessageGetsTheDefault() {
            int code;
            using (StartBridge()) {
                // An unknown state or a missing state is rejected with 400. A wrong method or a
                // wrong path gets 404. None of these requests reach the callback.
                Send("POST", "/status", "{\"state\":\"sleeping\",\"message\":\"x\"}", out code);
                Assert.Equal(400, code);
                Send("POST", "/status", "{\"message\":\"x\"}", out code);
                Assert.Equal(400, code);
                Send("GET", "/status", null, out code);
                Assert.Equal(404, code);
                Send("POST", "/other", "{\"state\":\"idle\"}", out code);
                Assert.Equal(404, code);
                // A valid state with no message is accepted, and the callback receives a default
                // message instead.
                Send("POST", "/status", "{\"state\":\"completed\"}", out code);
                Assert.Equal(200, code);
            }
            Assert.Equal(new[] { "completed|本地状态已更新。" }, received);
        }

        [Fact]
        public void AHeldPortIsReportedAsAnError() {
            // The second bridge cannot bind the port that the first one holds. It reports this
            // through its callback as an "error" state instead of throwing, so the nested using
            // completes and exactly one entry is recorded.
            using (StartBridge())
            using (StartBridge()) { }
            Assert.Equal(new[] { "error|状态端口 17352 无法启用。" }, received);
        }
    }
}
