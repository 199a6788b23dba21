namespace DeviceSearchUtility;

/// <summary>
/// Start of the DeviceSearchUtility web API: controllers, Swagger and the WebSocket at /ws.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddControllers();
        builder.Services.AddSwaggerGen();
        var app = builder.Build();

        app.UseSwagger();
        app.UseSwaggerUI();
        app.UseWebSockets();
        app.Map("/ws", WebSocketHandler.Accept);
        app.MapControllers();
        app.Run();
    }
}
