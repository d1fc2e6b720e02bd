// Plays the library's caller: a host and a client on this machine exchange one message each way.
// Usage: dotnet run --project example -- PORT "message to host" "message to client"
using System;
using System.Text;
using System.Threading.Tasks;
using DRAROLIO.Communication.Contracts.Authentication;
using DRAROLIO.Communication.Pipeline.NetCoreWebSocket;
using Microsoft.Extensions.Logging;

// The port defaults to 5000, and int.Parse throws if the first argument is not a number.
int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
string toHost = args.Length > 1 ? args[1] : "hello host";
string toClient = args.Length > 2 ? args[2] : "hello client";

// Only warnings and worse reach the console, so the numbered lines this program prints stay
// readable.
using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning));
var logger = loggerFactory.CreateLogger("example");
// Host and client use the same settings shape and differ only in ClientIdentity: null for the host
// and the client's own Guid for the client. Both sides name the same cookie keys, "auth" and
// "clientId".
WebSocketPipelineSettings Settings(Guid? clientId) => new WebSocketPipelineSettings
{
    Scheme = "ws", Host = "localhost", Port = port, Path = "/pipeline", AuthKey = "auth", ClientIdKey = "clientId", ClientIdentity = clientId,
};

// The receive handlers complete these sources. TrySetResult keeps only the first message, so any
// later delivery is ignored instead of throwing.
var hostReceived = new TaskCompletionSource<string>();
var clientReceived = new TaskCompletionSource<string>();

// The host and the client get equal secrets, so the client's GetAuthorizationCode value passes the
// host's ValidateValue.
var host = new WebSocketHost_BiDirectionalPipeline(Settings(null), new SharedSecret("s3cret"), logger);
host.SetDataReceivedHandler((data, clientId) => { hostReceived.TrySetResult($"{Encoding.UTF8.GetString(data)} (from {clientId})"); return Task.CompletedTask; });
host.SetClientsChangedHandler(ids => Console.WriteLine($"host: clients changed: [{string.Join(", ", ids)}]"));
await host.BeginHostingAsync();
Console.WriteLine($"1. host is hosting: {host.IsHosting()}");

var clientId = Guid.NewGuid();
var client = new WebSocketClient_BiDirectionalPipeline(Settings(clientId), logger, new SharedSecret("s3cret"));
client.SetDataReceivedHandler((data, id) => { clientReceived.TrySetResult($"{Encoding.UTF8.GetString(data)} (as {id})"); return Task.CompletedTask; });
bool connected = await client.ConnectToHostAsync(2, info => Console.WriteLine($"client: disconnected, status {info.CloseStatus}, reason '{info.Reason}'"));
await Task.Delay(1500); // the host tells of a new client a second after admitting it
Console.WriteLine($"2. client {clientId} connected: {connected}; host's clients: [{string.Join(", ", host.GetActiveClientIds())}]");

// Each await on a source's Task below waits until the matching data handler has fired.
await client.SendDataAsync(Encoding.UTF8.GetBytes(toHost));
Console.WriteLine($"3. host received: {await hostReceived.Task}");
await host.SendDataAsync(Encoding.UTF8.GetBytes(toClient), clientId);
Console.WriteLine($"   client received: {await clientReceived.Task}");

// The intruder's secret is "wrong", so the host's SharedSecret.ValidateValue returns false for the
// code it sends.
using (var intruder = new WebSocketClient_BiDirectionalPipeline(Settings(Guid.NewGuid()), logger, new SharedSecret("wrong")))
    Console.WriteLine($"4. client with a wrong secret connected: {await intruder.ConnectToHostAsync(0, info => { })}");

Console.WriteLine($"5. host removes client {clientId}: {host.RemoveActiveClient(clientId)}");
await Task.Delay(500);
client.Dispose();
host.Dispose();
Console.WriteLine("   both sides disposed");

/// <summary>
/// One record plays both roles: the host calls ValidateValue and the client calls
/// GetAuthorizationCode. The check is plain ordinal string equality.
/// </summary>
record SharedSecret(string Secret) : IHostAuthenticator, IClientAuthenticationValueGetter
{
    public bool ValidateValue(string value) => value == Secret;
    public string GetAuthorizationCode() => Secret;
}
