/*
 * Builds the proxy host. It registers controllers and two singleton services, and adds a named
 * HttpClient "test" whose handler presents the configured Qlik client certificate. WebSocket
 * support is enabled ahead of controller routing.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using QopsProxy.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddSingleton<RuntimeConfigurationService>();
builder.Services.AddSingleton<QlikClientCertificateContainer>();
builder.Services.AddHttpClient("test").ConfigurePrimaryHttpMessageHandler(services =>
{
    var handler = new HttpClientHandler();
    // Resolving the container here means the certificate file is read no later than when the first
    // handler for this client is built.
    handler.ClientCertificates.Add(services.GetRequiredService<QlikClientCertificateContainer>().Certificate);
    return handler;
});

var app = builder.Build();
app.UseWebSockets();
app.MapControllers();
app.Run();
