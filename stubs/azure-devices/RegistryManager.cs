// Stand-in for the RegistryManager of the Microsoft.Azure.Devices package (not served here): only what the project uses,
// as REST calls to the IoT Hub that the connection string names, signed with a shared access signature from its key.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Azure.Devices
{
    public class RegistryManager : IDisposable
    {
        private readonly string hostName, keyName, key;
        private readonly HttpClient http = new HttpClient();

        private RegistryManager(string hostName, string keyName, string key)
        {
            this.hostName = hostName;
            this.keyName = keyName;
            this.key = key;
        }

        /// <summary>Reads HostName, SharedAccessKeyName and SharedAccessKey from "Name=value;..." pairs.</summary>
        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : "", StringComparer.OrdinalIgnoreCase);
            if (!parts.TryGetValue("HostName", out var host) || !parts.TryGetValue("SharedAccessKeyName", out var name) || !parts.TryGetValue("SharedAccessKey", out var key))
                throw new ArgumentException("The connection string needs HostName, SharedAccessKeyName and SharedAccessKey.", nameof(connectionString));
            return new RegistryManager(host, name, key);
        }

        /// <summary>DELETE /devices/{id} unconditionally (If-Match "*"); throws HttpRequestException unless the hub accepts.</summary>
        public async Task RemoveDeviceAsync(string deviceId)
        {
            string expiry = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString(), resource = WebUtility.UrlEncode(hostName);
            string signature = Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(key), Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
            var request = new HttpRequestMessage(HttpMethod.Delete, "https://" + hostName + "/devices/" + Uri.EscapeDataString(deviceId) + "?api-version=2018-06-30");
            request.Headers.TryAddWithoutValidation("Authorization", "SharedAccessSignature sr=" + resource + "&sig=" + WebUtility.UrlEncode(signature) + "&se=" + expiry + "&skn=" + keyName);
            request.Headers.TryAddWithoutValidation("If-Match", "\"*\"");
            using HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public Task CloseAsync()
        {
            http.Dispose();
            return Task.CompletedTask;
        }

        public void Dispose() => http.Dispose();
    }
}
