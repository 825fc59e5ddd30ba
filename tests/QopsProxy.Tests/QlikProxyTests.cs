/*
 * Starts the stub server on a free loopback port, then points an in-memory proxy at it through
 * in-memory configuration and captures its log messages. The tests send HTTP and WebSocket
 * requests through the proxy and check the stub's echoes for the path, user, method and body that
 * arrived. All tests in the class share one fixture, so log messages accumulate and configuration
 * changes carry over between tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QopsProxy.Stubs;
using Xunit;

namespace QopsProxy.Tests
{
    public class ProxyFixture : IAsyncLifetime
    {
        public WebApplication Stub { get; private set; }
        public WebApplicationFactory<Program> Proxy { get; private set; }
        public LogCollector Logs { get; } = new LogCollector();

        public async Task InitializeAsync()
        {
            Stub = StubServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await Stub.StartAsync();
            var stub = new Uri(Stub.Urls.First()).Authority;
            var settings = new Dictionary<string, string>
            {
                ["QlikUrls:BaseUrl"] = stub + "/base",
                ["QlikUrls:QrsUrl"] = stub + "/qrs",
                ["QlikUrls:QpsUrl"] = stub + "/qps",
                ["QlikUrls:EngineUrl"] = stub + "/engine",
                ["UserIdMapping:anna@example.com:UserId"] = "anna.t",
                ["UserIdMapping:anna@example.com:UserDirectory"] = "TESTDIR",
                ["QlikClientCertificate:Path"] = System.IO.Path.Combine(AppContext.BaseDirectory, "client.pfx"),
                ["QlikClientCertificate:Password"] = "qlik",
                ["GraphUrl"] = $"http://{stub}/v1.0",
            };
            // These in-memory settings are added after the proxy's own configuration sources, so
            // they take precedence. The Logs provider receives messages from every logging
            // category.
            Proxy = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                builder.ConfigureAppConfiguration((context, configuration) => configuration.AddInMemoryCollection(settings));
                builder.ConfigureLogging(logging => logging.AddProvider(Logs));
            });
        }

        public async Task DisposeAsync()
        {
            Proxy.Dispose();
            // Stopping is given one second before its token cancels.
            await Stub.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token);
            await Stub.DisposeAsync();
        }
    }

    /// <summary>
    /// A single instance acts as both the provider and the logger for every category. It ignores
    /// level, category and scopes and keeps only the formatted text. A concurrent queue is used
    /// because requests log on other threads while the tests read the messages.
    /// </summary>
    public class LogCollector : ILoggerProvider, ILogger
    {
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            Messages.Enqueue(formatter(state, exception));
        }

        public void Dispose()
        {
        }
    }

    public class QlikProxyTests : IClassFixture<ProxyFixture>
    {
        private readonly ProxyFixture _fixture;

        public QlikProxyTests(ProxyFixture fixture)
        {
            _fixture = fixture;
        }

        private static string Token(string upn)
        {
            // Base64url drops the padding and swaps "+/" for "-_". The 14-byte header
            // {"alg":"none"} encodes to 20 characters with one "=", so 19 remain, and the stub
            // pads back to 20 because 19 % 4 is 3.
            static string Base64Url(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The result is an unsigned JWT with three dot-separated parts, as the stub's parser
            // requires. The upn is inserted unescaped, so it must not contain quotes.
            return Base64Url("{\"alg\":\"none\"}") + "." + Base64Url("{\"oid\":\"1\",\"upn\":\"" + upn + "\",\"name\":\"Test\"}") + ".signature";
        }

        /// <summary>
        /// The token travels in X-Qops-Authorization, not Authorization, and a null token leaves
        /// the header out. A null json sends no content, while an empty string sends empty content
        /// typed as JSON.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpMethod method, string path, string token, string json = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null)
            {
                request.Headers.Add("X-Qops-Authorization", token);
            }
            if (json != null)
            {
                request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
                request.Content.Headers.Add("Content-Type", "application/json; charset=utf-8");
            }
            return await _fixture.Proxy.CreateClient().SendAsync(request);
        }

        private async Task<JsonNode> Relayed(HttpMethod method, string path, string token, string json = null)
        {
            var response = await Send(method, path, token, json);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The body is the stub's echo of what reached it: method, path, query, user and body.
            return JsonNode.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task HttpRequestsReachQlikAsTheMappedUser()
        {
            // The token is sent once with the "Bearer " prefix and later without it, so both forms
            // must be accepted. The xrfkey query must pass through unchanged.
            var about = await Relayed(HttpMethod.Get, "/qrs/about?xrfkey=0123456789abcdef", "Bearer " + Token("anna@example.com"));
            Assert.Equal("/qrs/about", (string)about["path"]);
            Assert.Equal("?xrfkey=0123456789abcdef", (string)about["query"]);
            Assert.Equal("UserDirectory=TESTDIR;UserId=anna.t", (string)about["user"]);

            var ticket = await Relayed(HttpMethod.Post, "/qps/ticket", Token("anna@example.com"), "{\"UserId\":\"anna.t\"}");
            Assert.Equal("POST", (string)ticket["method"]);
            Assert.Equal("/qps/ticket", (string)ticket["path"]);
            Assert.Equal("{\"UserId\":\"anna.t\"}", (string)ticket["body"]);

            // An empty body still attaches JSON content, and the request must nevertheless arrive
            // as a GET.
            var typedGet = await Relayed(HttpMethod.Get, "/qrs/app", Token("anna@example.com"), "");
            Assert.Equal("GET", (string)typedGet["method"]);

            var hub = await Relayed(HttpMethod.Get, "/hub/stream", Token("anna@example.com"));
            // A /qrs path arrives unchanged, while a /hub path gains the /base path of BaseUrl.
            Assert.Equal("/base/hub/stream", (string)hub["path"]);

            var unmapped = await Relayed(HttpMethod.Get, "/qrs/about", Token("bob@example.com"));
            // A UPN with no mapping falls back to the AZURE directory, with the UPN itself as the
            // user id.
            Assert.Equal("UserDirectory=AZURE;UserId=bob@example.com", (string)unmapped["user"]);
        }

        [Fact]
        public async Task WebSocketRequestsReachTheEngineAsTheMappedUser()
        {
            var client = _fixture.Proxy.Server.CreateWebSocketClient();
            // The token is set on the upgrade request, because a WebSocket cannot carry headers
            // afterwards.
            client.ConfigureRequest = request => request.Headers["X-Qops-Authorization"] = Token("anna@example.com");
            using var socket = await client.ConnectAsync(new Uri("ws://localhost/engine/app/sales"), CancellationToken.None);
            var buffer = new byte[4096];
            // Sending two messages over the same socket checks that the relay stays open and that
            // each answer carries its own request id.
            foreach (var id in new[] { 1, 2 })
            {
                var rpc = "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"OpenDoc\",\"handle\":-1,\"params\":[\"sales\"]}";
                await socket.SendAsync(Encoding.UTF8.GetBytes(rpc), WebSocketMessageType.Text, true, CancellationToken.None);
                // A single receive assumes that the whole answer fits in 4096 bytes and arrives as
                // one frame.
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                var answer = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count));
                Assert.Equal(id, (int)answer["id"]);
                Assert.Equal("OpenDoc", (string)answer["result"]["method"]);
                Assert.Equal("/engine/app/sales", (string)answer["result"]["path"]);
                // Unlike the HTTP case, the user header expected here has a space after the
                // semicolon.
                Assert.Equal("UserDirectory=TESTDIR; UserId=anna.t", (string)answer["result"]["user"]);
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);

            // The proxy logs "Listening finished" after the close completes and asynchronously to
            // it, so the test polls every 50 ms for up to 5 seconds. The text must match a whole
            // message exactly.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!_fixture.Logs.Messages.Contains("Listening finished") && DateTime.UtcNow < deadline)
            {
                await Task.Delay(50);
            }
            Assert.Contains("Listening finished", _fixture.Logs.Messages);
        }

        [Fact]
        public async Task RequestsWithoutAValidTokenAreRefused()
        {
            var missing = await Send(HttpMethod.Get, "/qrs/about", null);
            // A missing header is refused with 403 and a plain-text message.
            Assert.Equal(HttpStatusCode.Forbidden, missing.StatusCode);
            Assert.Equal("X-Qops-Authorization header is required", await missing.Content.ReadAsStringAsync());

            var rejected = await Send(HttpMethod.Get, "/qrs/about", "not-a-token");
            Assert.Equal(HttpStatusCode.Forbidden, rejected.StatusCode);
            // A token that Graph rejects also gives 403, carrying the error message from Graph's
            // 401 body.
            Assert.Equal("Access token validation failure.", await rejected.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task FullLoggingLogsRelayedBodiesWhileItIsOn()
        {
            // Writes go to the same configuration that RuntimeConfigurationService reads on each
            // access, so each toggle applies from the next request. FullLogging is left on for the
            // tests that run after this one.
            var configuration = _fixture.Proxy.Services.GetRequiredService<IConfiguration>();
            configuration["FullLogging"] = "false";
            await Relayed(HttpMethod.Get, "/qrs/logging-off", Token("anna@example.com"));
            configuration["FullLogging"] = "true";
            await Relayed(HttpMethod.Get, "/qrs/logging-on", Token("anna@example.com"));

            // The logs are shared across the fixture, so these checks rely on paths that only this
            // test uses.
            var bodies = _fixture.Logs.Messages.Where(message => message.StartsWith("=== Body: ")).ToList();
            Assert.DoesNotContain(bodies, body => body.Contains("/qrs/logging-off"));
            Assert.Contains(bodies, body => body.Contains("/qrs/logging-on"));
        }
    }
}
