using Selmeria.Utility;

namespace ConfigurationAPITest;

/// <summary>
/// Start of the ConfigurationAPITest web API: controllers, exported files from the web root, and
/// the settings that the code reads and nothing else sets.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        string webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        Directory.CreateDirectory(webRoot);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, WebRootPath = webRoot });
        builder.Services.AddControllers();
        var app = builder.Build();

        GlobalSettings._isWindows = OperatingSystem.IsWindows();
        GlobalSettings.utility_type = "AIGQuickON";
        GlobalSettings.SetLogPath();
        GlobalSettings.SetClientHandler();
        Selmeria.Utility.Setting.SetClientHandler();
        GlobalSettings._wwwrootPath = app.Environment.WebRootPath;

        app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });
        app.MapControllers();
        app.Run();
    }
}
