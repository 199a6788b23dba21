using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;

namespace Selmeria.Tests;

/// <summary>
/// One started copy of each program (through its own Program) for the whole test run, and the
/// helpers the tests share: JSON calls and a WebSocket client that collects what the program pushes.
/// </summary>
public static class Programs
{
    public static readonly WebApplicationFactory<DeviceSearchUtility.Program> Dsu = new();
    public static readonly WebApplicationFactory<Swift.Program> Swift = new();
    public static readonly WebApplicationFactory<ConfigurationAPITest.Program> QuickOn = new();

    static Programs()
    {
        // The programs share the library's statics: each start sets the shared HTTPS handler, which
        // cannot be changed once it has sent a request. So all three start before any test calls one.
        _ = Dsu.Server;
        _ = Swift.Server;
        _ = QuickOn.Server;
    }

    public static async Task<(int status, JToken body)> Call(this HttpClient client, HttpMethod method, string route, object body = null)
    {
        var request = new HttpRequestMessage(method, "api/v1/utility/" + route);
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }
        var response = await client.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        JToken json = null;
        try { json = string.IsNullOrEmpty(text) ? null : JToken.Parse(text); } catch (Newtonsoft.Json.JsonReaderException) { json = text; }
        return ((int)response.StatusCode, json);
    }
}

/// <summary>
/// A WebSocket connection to a program that keeps every message it receives.
/// </summary>
public sealed class Pushes : IAsyncDisposable
{
    private readonly WebSocket socket;
    private readonly List<JObject> messages = new();
    private readonly Task reader;

    private Pushes(WebSocket socket)
    {
        this.socket = socket;
        reader = Task.Run(Read);
    }

    public static async Task<Pushes> Connect<T>(WebApplicationFactory<T> factory) where T : class
    {
        var client = factory.Server.CreateWebSocketClient();
        var pushes = new Pushes(await client.ConnectAsync(new Uri(factory.Server.BaseAddress, "ws"), CancellationToken.None));
        // the server registers the socket just after the handshake
        for (var tries = 0; !Selmeria.Device.Job.Setting.websocketExist && tries < 50; tries++)
        {
            await Task.Delay(100);
        }
        return pushes;
    }

    private async Task Read()
    {
        var buffer = new byte[1 << 20];
        while (socket.State == WebSocketState.Open)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }
            lock (messages)
            {
                messages.Add(JObject.Parse(text.ToString()));
            }
        }
    }

    /// <summary>
    /// Waits for the first message that the test accepts.
    /// </summary>
    public async Task<JObject> WaitFor(Func<JObject, bool> match, int seconds = 60)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(100))
        {
            lock (messages)
            {
                var found = messages.FirstOrDefault(match);
                if (found != null)
                {
                    return found;
                }
            }
        }
        throw new TimeoutException("no matching WebSocket message");
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is ObjectDisposedException || ex is WebSocketException || ex is InvalidOperationException)
        {
        }
        await Task.WhenAny(reader, Task.Delay(2000));
    }
}
