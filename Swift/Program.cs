using Selmeria.Device.GeneralInformation;
using Selmeria.Utility;

namespace Swift;

/// <summary>
/// Start of the Swift web API: controllers, the WebSocket at /ws, downloads from the web root,
/// and the settings that the code reads and nothing else sets.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        string webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        Directory.CreateDirectory(webRoot);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = webRoot });
        // Newtonsoft, as the devices' records are written for it ([JsonObject] settings; tunnel objects it leaves alone while null)
        builder.Services.AddControllers().AddNewtonsoftJson();
        var app = builder.Build();

        Selmeria.Utility.Setting.SetClientHandler();
        GlobalSettings.SetClientHandler();
        Selmeria.Device.Job.Setting.SetLogPath();
        Selmeria.Device.Job.Setting._wwwrootPath = app.Environment.WebRootPath;
        Selmeria.Device.GeneralInformation.Setting.utility_type = UtilityType.Swift;

        app.UseWebSockets();
        app.Map("/ws", WebSocketHandler.Accept);
        app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });
        app.MapControllers();
        app.Run();
    }
}
