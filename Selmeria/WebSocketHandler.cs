using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Selmeria.Device.Scanning;

/// <summary>
/// The WebSocket of DeviceSearchUtility and Swift: keeps every open socket and pushes search
/// results and job status to all of them. A socket's index is its place in WebSockets.
/// </summary>
public class WebSocketHandler
{
    private static readonly object _lock = new object();
    private static readonly Dictionary<WebSocket, SemaphoreSlim> _sendLocks = new Dictionary<WebSocket, SemaphoreSlim>();

    public static List<WebSocket> WebSockets { get; } = new List<WebSocket>();

    /// <summary>
    /// Serves one WebSocket connection until the client closes it.
    /// </summary>
    public static async Task Accept(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        lock (_lock)
        {
            WebSockets.Add(socket);
            _sendLocks[socket] = new SemaphoreSlim(1, 1);
            Selmeria.Device.Job.Setting.websocketExist = true;
            DsScanDeviceBehavior._webSocketCallback = () => { lock (_lock) { return WebSockets.Count - 1; } };
        }
        try
        {
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
        {
        }
        finally
        {
            lock (_lock)
            {
                WebSockets.Remove(socket);
                _sendLocks.Remove(socket);
                Selmeria.Device.Job.Setting.websocketExist = WebSockets.Count > 0;
            }
        }
    }

    /// <summary>
    /// Sends the text to every open socket, one message at a time per socket.
    /// </summary>
    public void Broadcast(string json)
    {
        KeyValuePair<WebSocket, SemaphoreSlim>[] targets;
        lock (_lock)
        {
            targets = _sendLocks.ToArray();
        }
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        foreach (var target in targets)
        {
            target.Value.Wait();
            try
            {
                if (target.Key.State == WebSocketState.Open)
                {
                    target.Key.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                target.Value.Release();
            }
        }
    }

    /// <summary>
    /// Pushes a job's status (start, running, complete, stop) with a copy of its rows.
    /// </summary>
    public static void wsJobStatus(string status, Selmeria.Device.Job.JobStatus jobStatus)
    {
        var message = new Dictionary<string, object>
        {
            ["eventType"] = "JOB_STATUS",
            ["status"] = status,
            ["data"] = jobStatus?.Clone(true)
        };
        new WebSocketHandler().Broadcast(JsonConvert.SerializeObject(message));
    }
}
