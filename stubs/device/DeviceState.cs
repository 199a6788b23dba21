// Stand-in for the device: its settings, account, stored files and reboot state, held in memory.
using System.Diagnostics;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

/// <summary>Settings of the stand-in, from environment variables (see README.md).</summary>
public static class Conf
{
    static string Env(string name, string fallback)
    {
        string value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    public static readonly string User = Env("DEVICE_USER", "selmeria");
    public static readonly string Password = Env("DEVICE_PASSWORD", "Device#Pass1");
    public static readonly string Model = Env("DEVICE_MODEL", "IPC-2000");
    public static readonly string Serial = Env("DEVICE_SERIAL", "IPC2000A0001");
    public static readonly string Mac = Env("DEVICE_MAC", "02:00:00:20:00:01").ToUpperInvariant();
    public static readonly string Ipv4 = Env("DEVICE_IPV4", "127.0.0.1");
    public static readonly string Netmask = Env("DEVICE_NETMASK", "255.0.0.0");
    public static readonly string Ipv6 = Env("DEVICE_IPV6", "::1");
    public static readonly string HostName = Env("DEVICE_HOSTNAME", "selmeria-device");
    public static readonly string Firmware = Env("DEVICE_FIRMWARE", "1.0.0");
    public static readonly string Software = Env("DEVICE_SOFTWARE_VERSION", "2.3.0-1000");
    public static readonly string Urls = Env("DEVICE_HTTPS_URLS", "https://127.0.0.1:8443;https://[::1]:8443");
    public static readonly int DsciPort = int.Parse(Env("DEVICE_DSCI_PORT", "4800"));
    public static readonly string DsFile = Env("DEVICE_DS_FILE", "ds-devices.json");
    public static readonly bool Mdns = Env("DEVICE_MDNS", "1") != "0";
    public static readonly int RebootSeconds = int.Parse(Env("DEVICE_REBOOT_SECONDS", "20"));
    public static readonly int UpgradeSeconds = int.Parse(Env("DEVICE_UPGRADE_SECONDS", "0"));
    public static readonly bool SystemAccount = Env("DEVICE_SYSTEM_ACCOUNT", "1") != "0";
    public static readonly bool MustChange = Env("DEVICE_PASSWORD_MUST_CHANGE", "0") == "1";
    public static readonly string NewUser = Env("DEVICE_NEW_USER", "newdevice");
    public static readonly int RestartSeconds = int.Parse(Env("DEVICE_RESTART_SECONDS", "3"));
    public const long DiskTotal = 16L << 30, DiskBase = 5L << 30;
}

/// <summary>A refusal of the device: answered as {"error":{"code","message"}} with that status.</summary>
public class Fail : Exception
{
    public int Code { get; }
    public Fail(int code, string message) : base(message) { Code = code; }
}

public record Stored(byte[] Data, string CreateTime);

public static class Dev
{
    public static readonly SemaphoreSlim Gate = new(1, 1);
    public static JObject Cfg = Defaults();
    public static string Password = Conf.Password;
    public static bool MustChange = Conf.MustChange, EulaAccepted;
    public static string ChangedPasswordAt = "";
    /// <summary>Session token → account name.</summary>
    public static readonly Dictionary<string, string> Tokens = new();
    public static Stored Backup, Snapshot;
    public static readonly List<JObject> Upgrades = new();
    public static readonly Dictionary<int, byte[]> UpgradeFiles = new();
    public static readonly Dictionary<string, byte[]> Files = new();
    public static DateTime BootUntil = DateTime.MinValue;
    public static string LastBoot = Now();
    public static Action<bool> DiscoveryChanged = _ => { };

    public static bool Rebooting => DateTime.UtcNow < BootUntil;

    /// <summary>The agent service restarts (systemctl restart, SIGHUP): not ready for a few seconds; settings and sessions stay.</summary>
    public static void Restart()
    {
        var until = DateTime.UtcNow.AddSeconds(Conf.RestartSeconds);
        if (until > BootUntil)
        {
            BootUntil = until;
        }
    }
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    public static JObject Defaults()
    {
        var leds = new JObject();
        foreach (string led in new[] { "SIGNAL1-1", "SIGNAL1-2", "SIGNAL1-3", "SIGNAL2-1", "SIGNAL2-2", "SIGNAL2-3", "PROGRAMMABLE1-1", "PROGRAMMABLE1-2" })
        {
            leds[led] = JObject.FromObject(new { mode = "off", timer = 0, timeoutMode = "off" });
        }
        return JObject.FromObject(new
        {
            general = new
            {
                description = "", hostName = Conf.HostName, modelName = Conf.Model, serialNumber = Conf.Serial,
                firmwareVersion = Conf.Firmware, softwareVersion = Conf.Software, thingsproVersion = Conf.Software,
                biosVersion = "V1.0.0", cpu = "4-core 1.6 GHz", memorySize = 4L << 30, imageVersion = Conf.Model + "_" + Conf.Firmware,
                buildDate = "2026-01-01", milVersion = "3.3", secureType = "Standard", secureBootEnable = false
            },
            network = new
            {
                route = new { @default = "LAN1", priorityList = new[] { "LAN1", "LAN2" } },
                ethernets = new[] { Lan(1, Conf.Mac, Conf.Ipv4, Conf.Netmask, Conf.Ipv6, true), Lan(2, NextMac(Conf.Mac), "192.168.4.127", "255.255.255.0", "", false) },
                cellulars = Array.Empty<object>(),
                wifis = Array.Empty<object>()
            },
            connectionManager = new { enable = true, logLevel = "info" },
            snmp = new
            {
                enable = false, version = "v2c", userName = "", password = "", encryptionMode = "noAuthNoPriv", authentication = "MD5",
                writeCommunity = "private", readCommunity = "public", encryptProtocol = "DES", encryptPassword = ""
            },
            provision = new { enable = true, schedule = new { enable = false, disableAfterSec = 900 } },
            serials = new[] { SerialPort(1), SerialPort(2) },
            di = Enumerable.Range(1, 4).Select(id => new
            {
                id, displayName = "DI" + id, autoSampling = "false", pollingIntervalSec = 1, mode = "di", channel = id - 1,
                status = "low", edge = "none", hookFileName = "", hookFileContent = ""
            }),
            buttons = new[] { new { enable = true, name = "FN", action = "none", customScriptFileName = "", customScriptFileContent = "" } },
            sshserver = new
            {
                enable = true, port = 22,
                fail2ban = new { enable = false, maxRetryCount = 5, findDuration = 600, bannedDuration = 600 },
                idleTimeout = new { enable = false, second = 900 }
            },
            firewall = new { },
            reboot = new { enableScheduler = false, cronSchedule = "" },
            leds,
            dlm = new { enable = false, retryDelaySec = 60, certFilename = "", keyFilename = "", connection = new { picTarget = "prod", enable = false, retryDelaySec = 60 } },
            azureIotedge = new
            {
                provisioning = new
                {
                    enable = false, source = "", method = "", globalEndpoint = "", connectionString = "", scopeId = "",
                    endorsementKey = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes("ek:" + Conf.Serial))), symmetricKey = "", registrationId = ""
                },
                downstreamCerts = new { mode = "selmeria" },
                iotedge = new { version = "1.4.10", status = "stopped", since = "", modules = Array.Empty<object>() }
            },
            azureDevice = new { provisioning = new { enable = false, authenticationType = "", supportTwin = false, connectionString = "", keepAlive = 60, protocol = new { protocol = "mqtt" } } },
            aws = new { provisioning = new { enable = false } }
        });
    }

    static object Lan(int id, string mac, string ip, string mask, string ip6, bool wan) => new
    {
        id, displayName = "LAN" + id, name = "eth" + (id - 1), status = wan ? "connected" : "disconnected",
        ipv4Method = wan ? "dhcp" : "static", ip, netmask = mask, gateway = "", dns = Array.Empty<string>(),
        ipv6Method = "auto", ipv6Address = ip6, mac, linkSpeed = wan ? 1000 : 0, enable = true, mode = wan ? "wan" : "lan", wan,
        profileTimeout = 90, profileRetry = 2, connectionKeepAlive = new { enable = false }, bridgeIpv4 = new { ip = "", netmask = "" },
        dhcpServer = new { enable = false, status = false, startIp = "", endIp = "", leaseTime = "86400" },
        profiles = new[] { new { id = 1, activate = true, ipMethod = "ipv4v6", ipv4Method = wan ? "dhcp" : "static", ipv6Method = "auto", ip = wan ? "" : ip, netmask = wan ? "" : mask, gateway = "", dns = Array.Empty<string>() } }
    };

    /// <summary>The address an interface gets when it is set to DHCP.</summary>
    public static string DhcpAddress(int id) => id == 1 ? Conf.Ipv4 : "";

    static string NextMac(string mac)
    {
        long value = Convert.ToInt64(mac.Replace(":", ""), 16) + 1;
        return string.Join(":", value.ToString("X12").Chunk(2).Select(c => new string(c)));
    }

    static object SerialPort(int id) => new
    {
        id, mode = "rs232", displayName = "P" + id, device = "/dev/ttyM" + (id - 1), baudRate = 115200, parity = "none",
        dataBits = 8, stopBits = 1, flowControl = "none",
        capabilities = new
        {
            mode = new[] { "rs232", "rs485-2w", "rs422/rs485-4w" }, baudRate = new { special = "false", range = new[] { 50, 921600 } },
            parities = new[] { "none", "odd", "even", "space", "mark" }, dataBits = new[] { 5, 6, 7, 8 }, stopBits = new[] { 1, 2 },
            flowControl = new[] { "none", "rts/cts", "xon/xoff" }
        }
    };

    /// <summary>Deep merge: objects are merged, other values replaced; nulls in the source are skipped.</summary>
    public static void Merge(JObject target, JObject source)
    {
        foreach (var property in source.Properties())
        {
            if (property.Value.Type == JTokenType.Null)
            {
                continue;
            }
            if (property.Value is JObject inner && target[property.Name] is JObject existing)
            {
                Merge(existing, inner);
            }
            else
            {
                target[property.Name] = property.Value.DeepClone();
            }
        }
    }

    /// <summary>
    /// Disk use is a fixed 5 GiB base plus the bytes held in memory for the backup, the snapshot,
    /// upgrade files and stored files, out of a fixed 16 GiB total, rather than measured on a file
    /// system as on a real device; for example, a 1 MiB backup alone gives 5 GiB + 1 MiB used.
    /// </summary>
    public static long Used() => Conf.DiskBase + (Backup?.Data.Length ?? 0) + (Snapshot?.Data.Length ?? 0)
        + UpgradeFiles.Values.Sum(f => (long)f.Length) + Files.Values.Sum(f => (long)f.Length);

    public static long Free() => Conf.DiskTotal - Used();

    public static JObject General()
    {
        if (File.Exists(Conf.Serial + ".version"))
        {
            // a software pack that the OS's mx-sw-updater installed leaves its version here
            Cfg["general"]["softwareVersion"] = File.ReadAllText(Conf.Serial + ".version").Trim();
            Cfg["general"]["thingsproVersion"] = Cfg["general"]["softwareVersion"].DeepClone();
            File.Delete(Conf.Serial + ".version");
        }
        var general = (JObject)Cfg["general"].DeepClone();
        long used = Used(), free = Conf.DiskTotal - used;
        double percent = Math.Round(used * 100.0 / Conf.DiskTotal, 1);
        general["lastBootTime"] = LastBoot;
        general["disk"] = new JArray(JObject.FromObject(new
        {
            name = "root", mount = "/", device = "/dev/mmcblk0p3", total = Conf.DiskTotal, free, used, percent,
            tags = new { used = SizeText(used), free = SizeText(free), percent = percent + "%" }
        }));
        return general;
    }

    public static string SizeText(long bytes) => bytes < 1024 ? bytes + " B"
        : bytes < 1 << 20 ? (bytes / 1024.0).ToString("0.##", CultureInfo.InvariantCulture) + " KB"
        : bytes < 1L << 30 ? (bytes / 1048576.0).ToString("0.##", CultureInfo.InvariantCulture) + " MB"
        : (bytes / 1073741824.0).ToString("0.##", CultureInfo.InvariantCulture) + " GB";

    /// <summary>The settings that a backup or a configuration export carries (all but the identity and versions).</summary>
    public static JObject Settings()
    {
        var settings = (JObject)Cfg.DeepClone();
        settings["general"] = new JObject { ["hostName"] = Cfg["general"]["hostName"], ["description"] = Cfg["general"]["description"] };
        return settings;
    }

    public static void ApplySettings(JObject settings)
    {
        foreach (var property in settings.Properties())
        {
            if (property.Name == "general")
            {
                Merge((JObject)Cfg["general"], (JObject)property.Value);
            }
            else if (Cfg[property.Name] != null)
            {
                Cfg[property.Name] = property.Value.DeepClone();
            }
        }
        DiscoveryChanged((bool)Cfg["provision"]["enable"]);
    }

    /// <summary>A backup (settings) or a snapshot (the whole system state) as a tar file.</summary>
    public static byte[] Archive(string kind, string createTime)
    {
        var content = new JObject
        {
            ["kind"] = kind, ["modelName"] = Conf.Model, ["serialNumber"] = Conf.Serial, ["createTime"] = createTime,
            ["settings"] = kind == "snapshot" ? Cfg.DeepClone() : Settings()
        };
        using var stream = new MemoryStream();
        using (var writer = new TarWriter(stream, leaveOpen: true))
        {
            writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, kind + ".json") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(content.ToString())) });
        }
        return stream.ToArray();
    }

    public static JObject ReadArchive(byte[] data, string kind)
    {
        try
        {
            using var reader = new TarReader(new MemoryStream(data));
            for (TarEntry entry; (entry = reader.GetNextEntry()) != null;)
            {
                if (entry.Name == kind + ".json" && entry.DataStream != null)
                {
                    var content = JObject.Parse(new StreamReader(entry.DataStream).ReadToEnd());
                    if ((string)content["modelName"] != Conf.Model)
                    {
                        throw new Fail(400, $"The {kind} file was made on model {content["modelName"]}, not on {Conf.Model}");
                    }
                    return (JObject)content["settings"];
                }
            }
        }
        catch (Exception ex) when (ex is not Fail)
        {
        }
        throw new Fail(400, $"The file is not a {kind} file of this device");
    }

    public static string EstimateMB(string kind) => Math.Max(1, (long)Math.Ceiling(Archive(kind, Now()).Length / 1048576.0)).ToString();

    /// <summary>Configuration export: gzip'd JSON, AES-encrypted with a key from the password when asked.</summary>
    public static byte[] ExportConfiguration(bool encrypt, string password)
    {
        var content = new JObject { ["model"] = Conf.Model, ["tpeversion"] = Cfg["general"]["thingsproVersion"], ["settings"] = Settings() };
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal, true))
        {
            gzip.Write(Encoding.UTF8.GetBytes(content.ToString()));
        }
        if (!encrypt)
        {
            return Encoding.ASCII.GetBytes("SCFP").Concat(packed.ToArray()).ToArray();
        }
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = ConfigKey(password, salt);
        aes.GenerateIV();
        return Encoding.ASCII.GetBytes("SCFE").Concat(salt).Concat(aes.IV).Concat(aes.EncryptCbc(packed.ToArray(), aes.IV)).ToArray();
    }

    static byte[] ConfigKey(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);

    public static JObject ReadConfiguration(byte[] data, string password)
    {
        string magic = data.Length >= 4 ? Encoding.ASCII.GetString(data, 0, 4) : "";
        byte[] packed;
        if (magic == "SCFP")
        {
            packed = data[4..];
        }
        else if (magic == "SCFE" && data.Length > 36)
        {
            using var aes = Aes.Create();
            aes.Key = ConfigKey(password ?? "", data[4..20]);
            try
            {
                packed = aes.DecryptCbc(data[36..], data[20..36]);
            }
            catch (CryptographicException)
            {
                throw new Fail(400, "Incorrect password for the configuration file");
            }
        }
        else
        {
            throw new Fail(400, "The file is not a configuration file");
        }
        try
        {
            using var gzip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
            return JObject.Parse(new StreamReader(gzip).ReadToEnd());
        }
        catch (Exception)
        {
            throw new Fail(400, "Incorrect password for the configuration file");
        }
    }

    /// <summary>The device goes down for the configured time; every call meanwhile answers 503.</summary>
    public static void Reboot()
    {
        // Nothing actually restarts: only a window of Conf.RebootSeconds is set, during which
        // Rebooting is true, and all state held in memory stays as it was. LastBoot is set to the
        // end of that window, not to the moment of the call.
        BootUntil = DateTime.UtcNow.AddSeconds(Conf.RebootSeconds);
        LastBoot = BootUntil.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    public static void FactoryReset()
    {
        Cfg = Defaults();
        SetPassword(Conf.Password);
        MustChange = Conf.MustChange;
        EulaAccepted = false;
        Tokens.Clear();
        Backup = null;
        Upgrades.Clear();
        UpgradeFiles.Clear();
        Files.Clear();
        DiscoveryChanged(true);
        Reboot();
    }

    /// <summary>The REST account is also the OS account that SSH uses, so its password follows (chpasswd, as root).</summary>
    public static void SetPassword(string password)
    {
        Password = password;
        ChangedPasswordAt = Now();
        if (Conf.SystemAccount)
        {
            SetSystemPassword(Conf.User, password);
        }
    }

    /// <summary>The REST account's password check: with an OS account, the OS password, so that one changed over SSH
    /// (passwd) counts for REST too.</summary>
    public static bool CheckPassword(string password) =>
        Conf.SystemAccount && Shadow(Conf.User) != null ? CheckSystemPassword(Conf.User, password, out _) : password == Password;

    static bool IsRoot => Environment.UserName == "root";

    static string[] Shadow(string user) => IsRoot && File.Exists("/etc/shadow")
        ? File.ReadLines("/etc/shadow").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[0] == user) : null;

    public static void SetSystemPassword(string user, string password)
    {
        if (Shadow(user) == null)
        {
            return;
        }
        using var chpasswd = Process.Start(new ProcessStartInfo("chpasswd") { RedirectStandardInput = true, UseShellExecute = false });
        chpasswd.StandardInput.Write(user + ":" + password + "\n");
        chpasswd.StandardInput.Close();
        chpasswd.WaitForExit();
    }

    [System.Runtime.InteropServices.DllImport("libcrypt.so.1", EntryPoint = "crypt")]
    static extern IntPtr Crypt(string key, string setting);

    /// <summary>The password check of the device's second (new-device) account, which only the OS knows: its hash in
    /// /etc/shadow (as root). mustChange: the password is expired (chage -d 0), as a new device's first password is.</summary>
    public static bool CheckSystemPassword(string user, string password, out bool mustChange)
    {
        var entry = Shadow(user);
        mustChange = entry != null && entry[2] == "0";
        if (entry == null || entry[1].Length < 3 || entry[1][0] != '$' || password == null)
        {
            return false;
        }
        IntPtr hash = Crypt(password, entry[1]);
        return hash != IntPtr.Zero && System.Runtime.InteropServices.Marshal.PtrToStringUTF8(hash) == entry[1];
    }
}
