/*
 * Forwards every HTTP and WebSocket request that reaches this catch-all route to a backend picked
 * by the first path segment, after identifying the caller through Microsoft Graph. ProxyRequests
 * first calls Authorize, which resolves the X-Qops-Authorization header to a Graph user through
 * GetUserFromHeader, then maps that user's mail to UserId and UserDirectory from configuration.
 * Plain requests go through HttpProxy, which rebuilds the request with an X-Qlik-User identity
 * header and copies the buffered response back. WebSocket requests go through WsProxy, which opens
 * a client socket to the backend and runs two CopyMessage loops, one per direction. Static lists
 * shared across requests track socket pairs so CleanupSockets can close pairs left half open.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Azure.Core;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Graph;
using Microsoft.Graph.Authentication;
using QopsProxy.Services;
using User = Microsoft.Graph.Models.User;

namespace QopsProxy.Controllers
{
    [Route("/",Order = Int32.MinValue)]
    public class QlikProxyController : ControllerBase
    {
        /// <summary>
        /// LogFull reads FullLogging from this service on every call rather than caching it.
        /// </summary>
        private readonly RuntimeConfigurationService _runtimeConfigurationService;
        /// <summary>
        /// Attached as the client certificate of the outgoing backend WebSocket in WsProxy;
        /// HttpProxy does not reference it.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate AuthenticationCertificate { get; }

        public QlikProxyController(
            IConfiguration configuration,
            IHttpClientFactory httpClientFactory,
            QlikClientCertificateContainer qlikClientCertificateContainer,
            Microsoft.Extensions.Logging.ILogger<QlikProxyController> logger, RuntimeConfigurationService runtimeConfigurationService)
        {
            // These values hold host and optional path without a scheme, because
            // GetApiUrlForPrefix builds "{scheme}://{url}/{path}" from them.
            BaseUrl = configuration["QlikUrls:BaseUrl"];
            QrsUrl = configuration["QlikUrls:QrsUrl"];
            QpsUrl = configuration["QlikUrls:QpsUrl"];
            EngineUrl = configuration["QlikUrls:EngineUrl"];
            // Keys are mail addresses and values are field maps, so a setting at
            // UserIdMapping:<mail>:UserId overrides the UserId for that mail. A missing section
            // has no children and yields an empty map.
            UserIdMapping = configuration.GetSection("UserIdMapping")?.GetChildren().ToDictionary(x=>x.Key, x=>x.GetChildren().ToDictionary(field=>field.Key, field=>field.Value)) ?? new Dictionary<string, Dictionary<string, string>>();

            AuthenticationCertificate = qlikClientCertificateContainer.Certificate;
            Configuration = configuration;
            HttpClientFactory = httpClientFactory;
            Logger = logger;
            _runtimeConfigurationService = runtimeConfigurationService;
        }

        public string BaseUrl { get; set; }
        public IConfiguration Configuration { get; }
        public string EngineUrl { get; set; }
        public IHttpClientFactory HttpClientFactory { get; }
        public Microsoft.Extensions.Logging.ILogger<QlikProxyController> Logger { get; }
        public string QpsUrl { get; set; }
        public string QrsUrl { get; set; }
        /// <summary>
        /// ProxyRequests sets UserDirectory and UserId before either proxy path runs, and both
        /// proxy methods read them to build the X-Qlik-User header.
        /// </summary>
        public string UserDirectory { get; set; }
        public string UserId { get; set; }

        public Dictionary<string, Dictionary<string, string>> UserIdMapping { get; }

        /// <summary>
        /// The raw header value becomes the bearer credential, limited to the Graph URL's host, and
        /// the call reads the signed-in user from the /me endpoint. Any failure here propagates to
        /// Authorize, which turns it into a 403 response.
        /// </summary>
        public static async Task<User> GetUserFromHeader(string header, string graphUrl)
        {
            var tokenCredential = new BearerTokenCredential(header);

            var authenticationProvider = new AzureIdentityAuthenticationProvider(tokenCredential, new[] { new Uri(graphUrl).Host }, null, true, "https://graph.microsoft.com/mail.read");
            var graphServiceClient = new GraphServiceClient(authenticationProvider, graphUrl);
            return await graphServiceClient.Me.GetAsync();
        }

        /// <summary>
        /// Order = Int32.MaxValue makes these catch-all templates the last candidates, so any route
        /// with a lower order is matched first.
        /// </summary>
        [HttpGet("{*url}", Order = Int32.MaxValue)]
        [HttpPost("{*url}", Order = Int32.MaxValue)]
        [HttpPut("{*url}", Order = Int32.MaxValue)]
        [HttpDelete("{*url}", Order = Int32.MaxValue)]
        [HttpPatch("{*url}", Order = Int32.MaxValue)]
        [HttpHead("{*url}", Order = Int32.MaxValue)]
        [Route("{*url}", Order = Int32.MaxValue)]
        public async Task ProxyRequests()
        {
            // A null user means Authorize has already written a 403 response, so nothing else may
            // be written.
            var user = await Authorize();
            if (user==null) return;

            // A mapped mail with UserId=svc1 gives UserId svc1 and UserDirectory from its entry,
            // or "AZURE" if the entry lacks it. An unmapped mail gives UserId equal to the mail
            // and directory "AZURE". A null mail looks up the "" key and leaves UserId null.
            UserId = UserIdMapping.GetValueOrDefault(user.Mail??"")?.GetValueOrDefault("UserId", user.Mail) ?? user.Mail;
            UserDirectory = UserIdMapping.GetValueOrDefault(user.Mail??"")?.GetValueOrDefault("UserDirectory", "AZURE") ?? "AZURE";

            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                await WsProxy(HttpContext);
            }
            else
            {
                await  HttpProxy(HttpContext);
            }
        }

        /// <summary>
        /// _sockets holds every pair registered by CleanupSockets, and _problems records pairs that
        /// cleanup force-closed. Both are static, so all requests share them, and both are guarded
        /// by _socketsListLock.
        /// </summary>
        private static List<SocketPair> _problems=new List<SocketPair>(2000);
        private static List<SocketPair> _sockets =new List<SocketPair>(2000);
        private static object _socketsListLock = new object();

        /// <summary>
        /// Takes a snapshot under the lock, closes stale pairs outside it because await is not
        /// allowed inside a lock, then registers the new pair. The parameters are used only for
        /// that final registration.
        /// </summary>
        private static async Task CleanupSockets(WebSocket webSocket, ClientWebSocket qlikSocket)
        {
            List<SocketPair> halfopened;
            lock (_socketsListLock)
            {
                // The XOR picks pairs where exactly one side is open, so pairs that are fully open
                // or fully closed are left alone.
                halfopened = _sockets.Where(x =>
                    x.ClientSocket.State == WebSocketState.Open ^ x.QlikSocket.State == WebSocketState.Open).ToList();
            }
            foreach (var o in halfopened)
            {
                // Pairs younger than 30 seconds are not touched even when half open.
                if (DateTimeOffset.UtcNow - o.Created > new TimeSpan(0, 0, 30))
                {
                    lock (_socketsListLock)
                    {
                        // Clearing _problems once it passes 1000 entries keeps that record from
                        // growing without limit.
                        if (_problems.Count > 1000)
                        {
                            _problems.Clear();
                        }
                        _problems.Add(o);
                    }
                    // Selection by XOR means only one side is open here, and that side is the one
                    // closed.
                    if (o.ClientSocket.State == WebSocketState.Open)
                    {
                        await o.ClientSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                    else
                    {
                        await o.QlikSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                }
            }

            lock (_socketsListLock)
            {
                // Fully closed pairs are pruned only after the list passes 1000 entries, not on
                // every call.
                if (_sockets.Count > 1000)
                {
                    _sockets.RemoveAll(x => x.ClientSocket.State != WebSocketState.Open && x.QlikSocket.State != WebSocketState.Open);
                }
                _sockets.Add(new SocketPair(webSocket, qlikSocket));
            }
            
        }

        /// <summary>
        /// Example: "a+b/c d" becomes "a%2Bb/c d", which UrlDecode turns back into "a+b/c d" with
        /// the plus kept instead of turned into a space. That is escaped to "a%2Bb%2Fc%20d" and
        /// returned as "a%2Bb/c%20d" so the slashes still separate segments. Already-encoded input
        /// is decoded first, so it is not double-encoded.
        /// </summary>
        private static string EncodePath(string path)
        {
            path= WebUtility.UrlDecode(path.Replace("+", "%2B"));
            return Uri.EscapeDataString(path).Replace("%2F", "/");
        }

        private async Task<User> Authorize()
        {
            // Only the first value of the header is used if several are sent.
            var authheader = HttpContext.Request.Headers["X-Qops-Authorization"].FirstOrDefault();
            Logger.LogInformation("X-Qops-Authorization header present: {0}", authheader != null);
            if (authheader == null)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
                await HttpContext.Response.WriteAsync("X-Qops-Authorization header is required");
                return null;
            }

            try
            {
                return await GetUserFromHeader(authheader, Configuration["GraphUrl"]);
            }
            catch (Exception e)
            {
                Logger?.LogError("Cant read credentials: {0}", e);
                HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
                await HttpContext.Response.WriteAsync(e.Message);
                return null;
            }
        }

        /// <summary>
        /// The using block disposes the socket on both branches. CloseOutputAsync sends the close
        /// frame without waiting for the peer's reply.
        /// </summary>
        private async Task CloseSocket(WebSocket ws)
        {
            using (ws)
            {
                if (ws.State == WebSocketState.Closed || ws.State == WebSocketState.Aborted)
                {
                    Logger.LogInformation("===== WS Already Closed");
                    return;
                }
                Logger.LogInformation("===== Closing WS");
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                Logger.LogInformation("===== WS Closed");
            }
        }
        /// <summary>
        /// Pumps one direction until a close frame arrives. The 4 KB buffer splits larger messages
        /// into fragments, and each fragment is forwarded at once with its own message type and
        /// EndOfMessage flag, so the message framing survives. The first receive sits outside the
        /// try, so an error there propagates to WsProxy instead of closing both sockets.
        /// </summary>
        private async Task CopyMessage(WebSocket @from, WebSocket @to, string socketId)
        {
            Logger.LogInformation("Started copying socket: {0}", socketId);
            var buffer = new byte[1024 * 4];
            var receiveResult = await @from.ReceiveAsync(
                new ArraySegment<byte>(buffer), CancellationToken.None);
            // message gathers a message's fragments only for logging and is reset once
            // EndOfMessage is seen.
            string message = "";
            try
            {
                while (!receiveResult.CloseStatus.HasValue)
                {
                    if (receiveResult.EndOfMessage)
                    {
                        message += Encoding.UTF8.GetString(buffer, 0, receiveResult.Count);
                        LogFull("==WS {0} Received: {1}", socketId, message);
                    }
                    else
                    {
                        message += Encoding.UTF8.GetString(buffer, 0, receiveResult.Count);
                    }
                    
                    LogFull("==WS Sending from {0}[{1}]: {2}; {3} {4}", socketId, receiveResult.Count, message, receiveResult.MessageType, receiveResult.EndOfMessage);
                    await @to.SendAsync(
                        new ArraySegment<byte>(buffer, 0, receiveResult.Count),
                        receiveResult.MessageType,
                        receiveResult.EndOfMessage,
                        CancellationToken.None);
                    LogFull("==WS Sent from {0}", socketId);
                    if (receiveResult.EndOfMessage)
                    {
                        message = "";
                    }

                    receiveResult = await @from.ReceiveAsync(
                        new ArraySegment<byte>(buffer), CancellationToken.None);
                }
                LogFull("==WS {0} Received: {1}", socketId, message);
                LogFull("==WS {0} Closed", socketId);
                // The opposite loop may already have closed @to, hence the check before sending
                // the close status on.
                if (@to.State == WebSocketState.Open)
                {
                    await @to.CloseOutputAsync(receiveResult.CloseStatus.Value, receiveResult.CloseStatusDescription, CancellationToken.None);
                }
                // CloseReceived means the peer started the close, so CloseAsync completes that
                // handshake with the same status and description.
                if (@from.State == WebSocketState.CloseReceived)
                {
                    await @from.CloseAsync(
                        receiveResult.CloseStatus.Value,
                        receiveResult.CloseStatusDescription,
                        CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                Logger.LogInformation("==WS {0} Failed: {1}", socketId, e);
                // Any send or receive failure closes and disposes both sockets, which also ends
                // the opposite loop.
                await Task.WhenAll(CloseSocket(@from), CloseSocket(@to));
                
            }
        }



        private Uri GetApiUrlForPrefix(string path, string scheme, string queryParams="")
        {
            var prefix = (path.TrimStart('/').Split("/").FirstOrDefault()??"");
            var prefixes = new Dictionary<string, string>
            {
                ["qrs"] = QrsUrl,
                ["qps"] = QpsUrl,
                ["engine"] = EngineUrl,
                [""] = BaseUrl,
            };
            var actual = prefixes.GetValueOrDefault(prefix, prefixes[""]);
            path = path.TrimStart('/');
            if (prefixes.ContainsKey(prefix))
            {
                // The +1 also skips the slash after the prefix. A bare "/qrs" leaves an empty
                // path.
                path = path.Length > prefix.Length ? path.Substring(prefix.Length+1) : "";
            }
            path = EncodePath(path);
            var result = $"{scheme}://{actual}/{path}?{queryParams}";
            Logger.LogInformation(result);
            

            return new Uri(result);

        }

        private async Task HttpProxy(HttpContext context)
        {
            Logger.LogInformation("===== Proxying http =====");
            // The two-hour timeout lets long backend calls finish before HttpClient cancels them.
            var httpClient = HttpClientFactory.CreateClient("test");
            httpClient.Timeout = new TimeSpan(2, 0, 0);
            var httpRequestMessage = new HttpRequestMessage();
            httpRequestMessage.Method = new HttpMethod(context.Request.Method);
            var keys = new List<KeyValuePair<string, string>>();
            // The query is rebuilt through FormUrlEncodedContent, which form-encodes every value,
            // spaces becoming '+', and keeps repeated keys as separate pairs.
            foreach (var parameter in context.Request.Query)
            {
                keys.AddRange(parameter.Value.Select(value => new KeyValuePair<string, string>(parameter.Key, value)));
            }
            var formcontent = new FormUrlEncodedContent(keys);
            var qs = await formcontent.ReadAsStringAsync();
            httpRequestMessage.RequestUri = GetApiUrlForPrefix(context.Request.Path, context.Request.Scheme, qs);
            // GET and DELETE never carry a body. For other methods the request stream is forwarded
            // without being read into memory.
            if (!new[]{"GET", "DELETE"}.Contains(context.Request.Method) && context.Request.Body != null)
            {
                httpRequestMessage.Content = new StreamContent(context.Request.Body);
            }
            foreach (var header in context.Request.Headers)
            {
                // TryAddWithoutValidation puts headers on the request message, where content
                // headers such as Content-Type are refused. That is why Content-Type is set on the
                // content separately below.
                httpRequestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
            if (context.Request.ContentType!=null && httpRequestMessage.Content != null)
            {
                httpRequestMessage.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(context.Request.ContentType);
            }
            // Removing the header first replaces any client-supplied X-Qlik-User with the identity
            // resolved by ProxyRequests.
            httpRequestMessage.Headers.Remove("X-Qlik-User");
            httpRequestMessage.Headers.Add("X-Qlik-User", $"UserDirectory={UserDirectory};UserId={UserId}");
           
            Logger.LogInformation($"=== Method: {httpRequestMessage.Method}");
            Logger.LogInformation($"=== Path: {context.Request.Path.Value}->{httpRequestMessage.RequestUri}");
            LogFull("=== Options: " +
                    string.Join('&', httpRequestMessage.Options.Select(x =>
                        $"{x.Key}={x.Value}")));

            // X-Qops-Authorization carries the bearer token passed to Graph, so it is left out of
            // the header log.
            LogFull("=== Headers: " +
                    string.Join('\n', httpRequestMessage.Headers
                        .Where(x => !string.Equals(x.Key, "X-Qops-Authorization", StringComparison.OrdinalIgnoreCase))
                        .Select(x =>
                        $"{x.Key}={string.Join(',', x.Value)}")));
            var response = await httpClient.SendAsync(httpRequestMessage);
            Logger.LogInformation($"Status: {response.StatusCode}");
            Logger.LogInformation($"ContentType: {response.Content.Headers.ContentType}");
            LogFull("=== Headers: " +
                   
                    string.Join('\n', response.Headers.Select(x =>
                        $"{x.Key}={string.Join(',', x.Value)}")));
            LogFull("=== Content Headers: " +
                    string.Join(',', response.Content?.Headers.Select(x =>
                        $"{x.Key}={string.Join(',', x.Value)}")));
            Logger.LogInformation($"Content-Length: " + response.Content?.Headers?.ContentLength);

            // The body is fully buffered and written by this method, so the backend's
            // Transfer-Encoding and Content-Length are not copied. TryAdd keeps any header the
            // response already has.
            foreach (var header in response.Headers)
            {
                if (header.Key == "Transfer-Encoding") continue;
                context.Response.Headers.TryAdd(header.Key, new StringValues(header.Value.ToArray()));
            }

            foreach (var header in response.Content?.Headers)
            {
                if (header.Key == "Content-Length") continue;

                context.Response.Headers.TryAdd(header.Key, new StringValues(header.Value.ToArray()));
            }

            // The whole response body is held in memory before it is written to the client.
            var bytes = await response.Content.ReadAsByteArrayAsync();
            LogFull("=== Body: "+Encoding.Default.GetString(bytes));
            context.Response.StatusCode = (int)response.StatusCode;
            await context.Response.Body.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Body.Close();
            Logger.LogInformation("BODY SENT");

        }

        /// <summary>
        /// Writes through Logger only when FullLogging is on, so bodies, messages and certificates
        /// are logged only in that mode.
        /// </summary>
        private void LogFull(string message, params object[] data)
        {
            if (_runtimeConfigurationService.FullLogging)
            {
                Logger.LogInformation(message, data);
            }
        }

        /// <summary>
        /// The accepted client socket and the backend socket are both disposed by their using
        /// scopes once both copy loops have finished.
        /// </summary>
        private async Task WsProxy(HttpContext context)
        {
            Logger.LogInformation("====== Proxying WS =====");
            using (var webSocket = await context.WebSockets.AcceptWebSocketAsync())
            {
                using var qlikSocket = new ClientWebSocket();

                
                var keys = new List<KeyValuePair<string, string>>();
                foreach (var parameter in context.Request.Query)
                {
                    keys.AddRange(parameter.Value.Select(value => new KeyValuePair<string, string>(parameter.Key, value)));
                }
                var queryContent = new FormUrlEncodedContent(keys);
                var qs = await queryContent.ReadAsStringAsync();
                // Replacing "http" in the scheme maps http to ws and https to wss.
                var url = GetApiUrlForPrefix(context.Request.Path, context.Request.Scheme.Replace("http", "ws"), qs);
                Logger.LogInformation("=== Method: " + context.Request.Method);
                Logger.LogInformation("=== SubProtocol: " + webSocket.SubProtocol);
                Logger.LogInformation($"=== Path: {context.Request.Path.Value}->{url}");
                Logger.LogInformation("=== Headers: " +

                        string.Join('\n', context.Request.Headers
                            .Where(x => !string.Equals(x.Key, "X-Qops-Authorization", StringComparison.OrdinalIgnoreCase))
                            .Select(x =>
                            $"{x.Key}={string.Join(',', x.Value)}"))
                    );

                qlikSocket.Options.ClientCertificates.Add(AuthenticationCertificate);
                qlikSocket.Options.SetRequestHeader("X-Qlik-Session", "/");
                // The client's Sec-WebSocket-Key value is passed to the backend under the
                // Sec-WebSocket-Accept header name.
                qlikSocket.Options.SetRequestHeader("Sec-WebSocket-Accept",
                    context.Request.Headers["Sec-WebSocket-Key"].First());
                var qlikUserHeader = "UserDirectory=" + UserDirectory + "; UserId=" + UserId;
                qlikSocket.Options.SetRequestHeader("X-Qlik-User",
                    qlikUserHeader);
                Logger.LogInformation("X-Qlik-User2={0}", qlikUserHeader);

                // The last certificate in the collection is the one added just above.
                LogFull("Certificate: {0}", qlikSocket.Options.ClientCertificates[qlikSocket.Options.ClientCertificates.Count - 1].GetRawCertDataString());
                await qlikSocket.ConnectAsync(url, CancellationToken.None);
                Logger.LogInformation("QlikSocket connection: {0}; {1}", qlikSocket.State,
                    qlikSocket.CloseStatus);
                // The pair is registered only after the backend connection succeeds, and stale
                // half-open pairs from earlier requests are closed at the same time.
                await CleanupSockets(webSocket, qlikSocket);
                var task1 = CopyMessage(qlikSocket, webSocket, "FromQlik");
                var task2 = CopyMessage(webSocket, qlikSocket, "FromClient");
                // Each loop ends on a close frame or an error, so this waits until both directions
                // have stopped.
                await Task.WhenAll(task1, task2);
                Logger.LogInformation("Listening finished");
            }
        }
    }
}
