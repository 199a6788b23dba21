using Microsoft.AspNetCore.Http;
using System.IO;

namespace Selmeria.Device.Script
{
    /// <summary>
    /// A script as the front end shows it before the script job runs.
    /// </summary>
    public class ScriptContent
    {
        public string fileName { get; set; }
        public string content { get; set; }
    }

    public class ScriptUCO
    {
        /// <summary>
        /// Reads the uploaded script, which the controller saved into folderName under its own name.
        /// </summary>
        public ScriptContent GetContent(string folderName, IFormFile scriptFile)
        {
            string fileName = Path.GetFileName(scriptFile.FileName);
            return new ScriptContent
            {
                fileName = fileName,
                content = File.ReadAllText(Path.Combine(folderName, fileName))
            };
        }
    }
}
