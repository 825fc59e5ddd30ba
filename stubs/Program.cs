// Stand-in for Microsoft Graph (GET /v1.0/me) and for a Qlik Sense server (Repository, Proxy, hub and Engine),
// which can't be had here. It only lets the proxy's own code run on this machine: Graph's /me reads the caller
// from an unsigned JWT, and Qlik Sense answers every request with what arrived.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace QopsProxy.Stubs
{
    public static class StubServer
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            app.UseWebSockets();
            app.MapGet("/v1.0/me", GraphMe);
            app.MapFallback(Qlik);
            return app;
        }

        private static IResult GraphMe(HttpContext context)
        {
            var payload = ReadTokenPayload(context.Request.Headers.Authorization.ToString());
            // Neither the signature nor the expiry is checked, so any three-part token with a upn
            // claim passes; Graph answers tokens that fail validation with this same 401 body.
            if (payload?["upn"] == null)
            {
                var error = new { error = new { code = "InvalidAuthenticationToken", message = "Access token validation failure." } };
                return Results.Json(error, statusCode: 401);
            }
            // Here mail is copied from the upn claim, whereas Graph returns the user's own mail
            // attribute, which can differ from the UPN or be null.
            return Results.Json(new
            {
                id = payload["oid"]?.ToString(),
                userPrincipalName = payload["upn"].ToString(),
                mail = payload["upn"].ToString(),
                displayName = payload["name"]?.ToString()
            });
        }

        private static JsonNode ReadTokenPayload(string authorization)
        {
            var parts = authorization.StartsWith("Bearer ") ? authorization.Substring("Bearer ".Length).Split('.') : Array.Empty<string>();
            if (parts.Length != 3)
            {
                return null;
            }
            try
            {
                var base64 = parts[1].Replace('-', '+').Replace('_', '/');
                base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
                return JsonNode.Parse(Convert.FromBase64String(base64)) as JsonObject;
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                return null;
            }
        }

        private static async Task Qlik(HttpContext context)
        {
            var request = context.Request;
            var user = request.Headers["X-Qlik-User"].ToString();
            var certificate = context.Connection.ClientCertificate?.Subject;
            if (!context.WebSockets.IsWebSocketRequest)
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                await context.Response.WriteAsJsonAsync(new
                {
                    method = request.Method,
                    path = request.Path.Value,
                    query = request.QueryString.Value,
                    user,
                    certificate,
                    body
                });
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, received.Count);
                }
                while (!received.EndOfMessage);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                var rpc = JsonNode.Parse(message.ToArray());
                var answer = new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = rpc["id"]?.DeepClone(),
                    ["result"] = new JsonObject
                    {
                        ["method"] = rpc["method"]?.DeepClone(),
                        ["path"] = request.Path.Value,
                        ["user"] = user,
                        ["certificate"] = certificate
                    }
                };
                await socket.SendAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
    }
}
