// Stand-in for the serial device servers that the native search libraries find: answers the UDP text
// protocol of stubs/dsci (lines key=value; op=search|login|setdefault|locate) from ds-devices.json.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

public static class DsResponder
{
    static readonly string[] Hidden = { "user", "password", "locked", "locate", "tz" };

    public static void Start(string file, int port)
    {
        var devices = JArray.Parse(File.ReadAllText(file)).Children<JObject>().ToList();
        // Listens on the loopback address only, whereas real device servers answer on their
        // network interfaces; changes made by setdefault and locate stay in memory and are never
        // written back to the file.
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var request = await udp.ReceiveAsync();
                foreach (string reply in Answer(devices, Encoding.UTF8.GetString(request.Buffer)))
                {
                    await udp.SendAsync(Encoding.UTF8.GetBytes(reply), request.RemoteEndPoint);
                }
            }
        });
    }

    static IEnumerable<string> Answer(List<JObject> devices, string text)
    {
        var request = text.Split('\n').Select(line => line.Split('=', 2)).Where(kv => kv.Length == 2).GroupBy(kv => kv[0]).ToDictionary(g => g.Key, g => g.First()[1].TrimEnd('\r'));
        string Get(string key) => request.TryGetValue(key, out var value) ? value : "";
        string op = Get("op");
        lock (devices)
        {
            if (op == "search")
            {
                return devices.Where(d => Get("ip") == "" || SameAddress((string)d["ip"], Get("ip")) || SameAddress((string)d["ip6"], Get("ip"))).Select(Describe).ToList();
            }
            var device = devices.FirstOrDefault(d => string.Equals((string)d["mac"], Get("mac"), StringComparison.OrdinalIgnoreCase));
            bool account = device != null && (string)device["user"] == Get("user") && (string)device["password"] == Get("password");
            bool ok = false;
            switch (op)
            {
                case "login":
                    ok = account;
                    break;
                case "setdefault":
                    ok = device != null && Get("user") != "" && Get("password") != "";
                    if (ok)
                    {
                        device["user"] = Get("user");
                        device["password"] = Get("password");
                        device["tz"] = Get("tz");
                        device["newsetup"] = 0;
                    }
                    break;
                case "locate":
                    ok = account && (Get("on") == "1" || Get("on") == "0");
                    if (ok)
                    {
                        device["locate"] = int.Parse(Get("on"));
                    }
                    break;
            }
            return new[] { $"op={op}\nok={(ok ? 1 : 0)}\n" };
        }
    }

    /// <summary>Every field of the entry but the account, then locked (it has a password, or the file says so) and locate.</summary>
    static string Describe(JObject device)
    {
        var text = new StringBuilder("op=search\n");
        foreach (var field in device.Properties().Where(p => !Hidden.Contains(p.Name)))
        {
            text.Append(field.Name).Append('=').Append(field.Value.Type == JTokenType.Boolean ? ((bool)field.Value ? "1" : "0") : field.Value.ToString()).Append('\n');
        }
        bool locked = !string.IsNullOrEmpty((string)device["password"]) || (int?)device["locked"] == 1;
        text.Append("locked=").Append(locked ? 1 : 0).Append('\n');
        text.Append("locate=").Append((int?)device["locate"] ?? 0).Append('\n');
        return text.ToString();
    }

    static bool SameAddress(string a, string b) =>
        IPAddress.TryParse(a ?? "", out var x) && IPAddress.TryParse(b, out var y) && x.Equals(y);
}
