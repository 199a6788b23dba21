/*
 * Sets groups of settings on the device through Swift's job routes and reads each group back
 * through the program's GET routes, keyed by the device serial. Every test first calls
 * SwiftDevice.Unlocked. It then sends a job with client.Run, which waits for the job's completion
 * push and returns the device's row, and checks the status field in that row. Random values for
 * baud rates, addresses, communities, counts and ports make each read-back prove that this run's
 * job took effect.
 */
using Newtonsoft.Json.Linq;

namespace Selmeria.Tests;

/// <summary>
/// Swift's setting jobs (computer interface, network, protocols, security) on the stand-in device,
/// each checked through the program's own read routes.
/// </summary>
public class SwiftDeviceJobTests
{
    private readonly HttpClient client = Programs.Swift.CreateClient();

    /// <summary>
    /// Fails with the response body as the message when the status is not 200, and returns only the
    /// data member of the body.
    /// </summary>
    private async Task<JToken> Read(string route)
    {
        var (status, body) = await client.Call(HttpMethod.Get, route);
        Assert.True(status == 200, body?.ToString());
        return body["data"];
    }

    [Fact]
    public async Task ComputerInterfaceSetIsReadBack()
    {
        await SwiftDevice.Unlocked(client);
        // Random.Next excludes its upper bound, so the baud rate is 1200 to 921599 and the
        // interval 2 to 3599.
        int baudRate = Random.Shared.Next(1200, 921600), polling = Random.Shared.Next(2, 3600);
        var row = await client.Run(HttpMethod.Post, "computerInterface", new
        {
            deviceIpList = SwiftJob.Device,
            computerInterfaceItem = new
            {
                serialPort = new[] { new { id = 2, mode = "rs485-2w", device = "/dev/ttyM1", baudRate, parity = "even", dataBits = 7, stopBits = 2 } },
                dio = new { di = new[] { new { id = 3, mode = "di", edge = "rising", autoSampling = "true", pollingIntervalSec = polling, hookFileName = "", hookFileContent = "" } } },
                buttons = new { enable = true, name = "FN", action = "snapshotRevert", customScriptFileName = "", customScriptFileContent = "" }
            }
        });
        Assert.Equal("succeed", (string)row["computerInterfaceStatus"]);

        // Single throws unless exactly one port has id 2, so a duplicate row also fails the test.
        var port = (await Read("computerInterface/serialPort/" + SwiftDevice.Serial)).Single(p => (int)p["id"] == 2);
        Assert.Equal(baudRate, (int)port["baudRate"]);
        Assert.Equal("rs485-2w", (string)port["mode"]);
        var di = (await Read("computerInterface/dio/" + SwiftDevice.Serial))["di"].Single(p => (int)p["id"] == 3);
        Assert.Equal(polling, (int)di["pollingIntervalSec"]);
        Assert.Equal("rising", (string)di["edge"]);
        var button = await Read("computerInterface/pushButton/" + SwiftDevice.Serial);
        Assert.Equal("snapshotRevert", (string)button["action"]);
        // The request sends an empty script file name, and the read route reports customScript.sh
        // for it.
        Assert.Equal("customScript.sh", (string)button["customScriptFileName"]);
    }

    [Fact]
    public async Task EthernetsSetWithAndWithoutManagerThenResetToDefault()
    {
        await SwiftDevice.Unlocked(client);
        // Builds the same network request each time, varying only whether the manager is enabled
        // and the address of ethernet 2.
        object Network(bool enableMCM, string ip) => new
        {
            deviceIpList = SwiftJob.Device,
            enableMCM,
            logLevelOfMCM = new { enable = true, logLevel = "debug" },
            networkRelatedConfigurations = new
            {
                route = new { @default = "LAN1", priorityList = new[] { "LAN1", "LAN2" } },
                ethernets = new[] { new { id = 2, mode = "lan", profiles = new[] { new { id = 1, activate = true, ipMethod = "ipv4v6", ipv4Method = "static", ipv6Method = "auto", ip, netmask = "255.255.255.0", gateway = "", dns = Array.Empty<string>() } } } },
                cellulars = Array.Empty<object>(),
                wifis = Array.Empty<object>()
            }
        };

        // With the manager off the job still succeeds and leaves the device unlocked.
        var row = await client.Run(HttpMethod.Post, "ethernets", Network(false, "192.168.4.1"));
        Assert.Equal("succeed", (string)row["ethernetStatus"]);
        Assert.False((bool)row["lockStatus"]);
        // The request asks for the manager log to be on, yet it reads back off, so the log setting
        // is not applied while the manager is disabled.
        Assert.False((bool)(await Read("ethernets/" + SwiftDevice.Serial))["logLevelOfMCM"]["enable"]);

        // Next(2, 250) picks a host from 2 to 249, away from the .1 used just above.
        string ip = "192.168.4." + Random.Shared.Next(2, 250);
        row = await client.Run(HttpMethod.Post, "ethernets", Network(true, ip));
        Assert.Equal("succeed", (string)row["ethernetStatus"]);
        Assert.Equal(1, (int)row["ethernetId"]);
        var network = await Read("ethernets/" + SwiftDevice.Serial);
        Assert.Equal("debug", (string)network["logLevelOfMCM"]["logLevel"]);
        Assert.Equal(ip, (string)network["networkRelatedConfigurations"]["ethernets"].Single(e => (int)e["id"] == 2)["ip"]);

        // Resetting to defaults gets a 300-second wait instead of the default 120.
        row = await client.Run(HttpMethod.Post, "computerInterface/reset-default", new { deviceIpList = SwiftJob.Device }, 300);
        Assert.Equal("succeed", (string)row["resetStatus"]);
        network = await Read("ethernets/" + SwiftDevice.Serial);
        // The log level reads info, not the debug set above, so the value comes from the reset.
        Assert.Equal("info", (string)network["logLevelOfMCM"]["logLevel"]);
        Assert.Equal("192.168.4.127", (string)network["networkRelatedConfigurations"]["ethernets"].Single(e => (int)e["id"] == 2)["ip"]);
    }

    [Fact]
    public async Task AssignIpSetsTheInterfaceAddress()
    {
        await SwiftDevice.Unlocked(client);
        string ip = "192.168.4." + Random.Shared.Next(2, 250);
        // This PATCH body is a bare array of interfaces that names the device by its ipv6Address
        // instead of a deviceIpList, and it is given 300 seconds.
        var row = await client.Run(HttpMethod.Patch, "ethernets", new[]
        {
            new { id = 2, mode = "lan", enable = true, ipv6Address = SwiftDevice.Ip, profiles = new[] { new { activate = true, ipMethod = "ipv4", ipv4Method = "static", ipv6Method = "auto", ip, netmask = "255.255.255.0", gateway = "192.168.4.254", dns = new[] { "192.168.4.254" } } } }
        }, 300);
        Assert.Equal("succeed", (string)row["ethernetStatus"]);
        Assert.Equal(1, (int)row["ethernetId"]);
        var lan = (await Read("ethernets/" + SwiftDevice.Serial))["networkRelatedConfigurations"]["ethernets"].Single(e => (int)e["id"] == 2);
        Assert.Equal(ip, (string)lan["ip"]);
        Assert.Equal("192.168.4.254", (string)lan["gateway"]);
    }

    [Fact]
    public async Task ProtocolsSetAreReadBack()
    {
        await SwiftDevice.Unlocked(client);
        // Eight hex digits of a new GUID make a community that no earlier run has left on the
        // device.
        string community = "c" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            var row = await client.Run(HttpMethod.Post, "protocol", new
            {
                deviceIpList = SwiftJob.Device,
                protocolItem = new
                {
                    snmp = new { enable = true, version = "v2c", readCommunity = community, writeCommunity = "private", encryptionMode = "noAuthNoPriv", authentication = "MD5", encryptProtocol = "DES" },
                    mdns = new { enable = false }
                }
            });
            Assert.Equal("succeed", (string)row["protocolStatus"]);
            var snmp = await Read("protocol/snmp/" + SwiftDevice.Serial);
            Assert.Equal(community, (string)snmp["readCommunity"]);
            Assert.True((bool)snmp["enable"]);
            Assert.False((bool)(await Read("protocol/mdns/" + SwiftDevice.Serial))["enable"]);
        }
        finally
        {
            // mDNS back on, or later scans do not find the device.
            await DeviceRest.Send(HttpMethod.Put, "api/v1/system/provision", new { enable = true });
        }
    }

    [Fact]
    public async Task SecuritySetIsReadBack()
    {
        await SwiftDevice.Unlocked(client);
        // Next excludes its upper bound: retries run 3 to 9, idle 60 to 3599 seconds and port 1024
        // to 65534, sent as a string as the firewall fields are read back.
        int retries = Random.Shared.Next(3, 10), idle = Random.Shared.Next(60, 3600);
        string port = Random.Shared.Next(1024, 65535).ToString();
        var row = await client.Run(HttpMethod.Patch, "security", new
        {
            deviceIpList = SwiftJob.Device,
            securityItem = new
            {
                fail2ban = new { enable = true, maxRetryCount = retries, findDuration = 300, bannedDuration = 900 },
                idleTimeout = new { enable = true, second = idle },
                firewall = new[] { new { id = 1, type = "input", name = "web", gatewayPort = port, protocol = "tcp", sourceIp = "any", sourcePort = "any", destinationIp = "any", destinationPort = port } }
            }
        });
        Assert.Equal("succeed", (string)row["securityStatus"]);
        Assert.Equal(retries, (int)(await Read("security/loginAttempts/" + SwiftDevice.Serial))["maxRetryCount"]);
        Assert.Equal(idle, (int)(await Read("security/logoutTime/" + SwiftDevice.Serial))["second"]);
        // The type=input query filters the firewall list, and Single requires exactly the one rule
        // sent.
        Assert.Equal(port, (string)(await Read("security/firewall/" + SwiftDevice.Serial + "?type=input")).Single()["gatewayPort"]);
    }
}
