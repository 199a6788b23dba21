/*
 * Keeps one JSON document per product holding its free-form preference map, its device list
 * columns and its items-per-page count. Each setter does a locked read-modify-write of that file:
 * it loads the current document, or defaults if none exists, replaces one section and writes the
 * whole document back. Setting one section keeps the other two as they were on disk. The getter
 * reads the file under the same lock.
 */
using System.Text.Json;

namespace Selmeria.Device.Preference
{
    /// <summary>
    /// Preferences of a front end ("product"): its own settings, the columns shown in the device
    /// list and the number of devices per page. They are kept per product in a JSON file under the
    /// program's base directory, so that they survive a restart.
    /// </summary>
    public class DsPreferenceUCO
    {
        /// <summary>
        /// One static lock for every instance and product, so concurrent writes cannot interleave
        /// and lose each other's section.
        /// </summary>
        private static readonly object _lock = new object();

        private static string GetFilePath(string product)
        {
            // The folder is created on every lookup, so the first read or write never fails for a
            // missing folder.
            string folder = Path.Combine(Selmeria.Device.TPEInformation.Setting.SetBasePath(), "Preference");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, product + ".json");
        }

        private static ResponsePreferenceData Read(string product)
        {
            string path = GetFilePath(product);
            // With no file yet the defaults are an empty map, an empty column list and a count of
            // 0.
            return File.Exists(path) ? JsonSerializer.Deserialize<ResponsePreferenceData>(File.ReadAllText(path)) : new ResponsePreferenceData();
        }

        private static void Update(string product, Action<ResponsePreferenceData> change)
        {
            // Read and write sit inside one lock, so a second setter always sees the first
            // setter's change.
            lock (_lock)
            {
                ResponsePreferenceData data = Read(product);
                change(data);
                File.WriteAllText(GetFilePath(product), JsonSerializer.Serialize(data));
            }
        }

        public void GetPreferenceSetting(ref ResponsePreference response, string product)
        {
            lock (_lock)
            {
                response.data = Read(product);
            }
        }

        public void SetPreferenceSetting(RequestPreference request, string product)
        {
            // The whole preference map is replaced, not merged: keys missing from the request are
            // dropped from the file.
            Update(product, data => data.preference = request.preference);
        }

        public void WritePageColumnsSetting(PageColumns request, string product)
        {
            Update(product, data => data.columns = request.columns);
        }

        public void WritePagePerItemsSetting(PerPageItems request, string product)
        {
            Update(product, data => data.count = request.count);
        }
    }

    public class RequestPreference
    {
        public Dictionary<string, JsonElement> preference { get; set; }
    }

    public class PageColumns
    {
        public List<string> columns { get; set; }
    }

    public class PerPageItems
    {
        public int count { get; set; }
    }

    public class ResponsePreferenceData
    {
        public Dictionary<string, JsonElement> preference { get; set; } = new Dictionary<string, JsonElement>();
        public List<string> columns { get; set; } = new List<string>();
        public int count { get; set; }
    }

    public class ResponsePreference
    {
        public ResponsePreferenceData data { get; set; }
    }
}
