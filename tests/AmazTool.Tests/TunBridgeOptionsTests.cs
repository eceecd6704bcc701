/*
 * Tests TunBridgeOptions by parsing the JSON text from BuildConfig with JsonNode and checking
 * single fields. The cases cover a JsonSerializer round trip like a parent's options line,
 * rejection of bad values, optional switches, and how RouteProbeAddress picks an address.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using V2rayN.TunBridge;
using Xunit;

namespace AmazTool.Tests;

public class TunBridgeOptionsTests
{
    /// <summary>
    /// The temp path is absolute, unlike the relative directory that InvalidOptions expects to
    /// fail.
    /// </summary>
    private static readonly string WorkingDirectory = Path.GetTempPath();
    /// <summary>
    /// Base record for the other cases; each with-expression changes one property so a failure has
    /// one cause.
    /// </summary>
    private static readonly TunBridgeOptions Valid = new() { WorkingDirectory = WorkingDirectory, SocksPort = 1 };

    private static JsonNode Config(TunBridgeOptions options) => JsonNode.Parse(options.BuildConfig())!;

    [Fact]
    public void OptionsLineFromParentBuildsTunConfig()
    {
        // Serializing and then deserializing shows the record survives System.Text.Json unchanged.
        var line = JsonSerializer.Serialize(new TunBridgeOptions
        {
            WorkingDirectory = WorkingDirectory, SocksPort = 10808,
            RouteAddresses = new[] { "1.0.0.0/8" }, RealDomains = new[] { "example.com" }
        });
        // Setting ReadyPort adds a second inbound and a first route rule that rejects its traffic.
        var options = JsonSerializer.Deserialize<TunBridgeOptions>(line)! with { ReadyPort = 20808 };
        var config = Config(options);

        var tun = config["inbounds"]![0]!;
        Assert.Equal("v2rayN-TUN", (string?)tun["interface_name"]);
        Assert.Equal("[\"172.18.0.1/30\"]", tun["address"]!.ToJsonString());
        Assert.Equal(1500, (int)tun["mtu"]!);
        Assert.Equal("mixed", (string?)tun["stack"]);
        Assert.Equal("[\"1.0.0.0/8\"]", tun["route_address"]!.ToJsonString());
        var ready = config["inbounds"]![1]!;
        Assert.Equal(("mixed", "ready", "127.0.0.1", 20808), ((string?)ready["type"], (string?)ready["tag"], (string?)ready["listen"], (int)ready["listen_port"]!));
        Assert.Equal("{\"inbound\":\"ready\",\"action\":\"reject\"}", config["route"]!["rules"]![0]!.ToJsonString());
        var socks = config["outbounds"]![0]!;
        Assert.Equal(("socks", 10808), ((string?)socks["type"], (int)socks["server_port"]!));
        var real = config["dns"]!["servers"]![0]!;
        Assert.Equal(("tcp", "real", "119.29.29.29", 53), ((string?)real["type"], (string?)real["tag"], (string?)real["server"], (int)real["server_port"]!));
        var dnsRules = config["dns"]!["rules"]!.AsArray();
        // RealDomains fill the first DNS rule, ahead of a rule that uses the fake server.
        Assert.Equal("[\"example.com\"]", dnsRules[0]!["domain"]!.ToJsonString());
        Assert.Equal("fake", (string?)dnsRules[1]!["server"]);
        Assert.Equal(Path.Combine(WorkingDirectory, "singbox-tun-cache.db"), (string?)config["experimental"]!["cache_file"]!["path"]);
    }

    /// <summary>
    /// Each entry breaks one rule: a port of 0, 65536 or -1, an MTU of 575, an unknown stack or DNS
    /// type, a host name as DnsServer, or a relative directory.
    /// </summary>
    public static TheoryData<TunBridgeOptions> InvalidOptions => new()
    {
        Valid with { SocksPort = 0 },
        Valid with { DnsPort = 65536 },
        Valid with { Mtu = 575 },
        Valid with { ReadyPort = -1 },
        Valid with { Stack = "lwip" },
        Valid with { DnsType = "https" },
        Valid with { DnsServer = "dns.example" },
        Valid with { WorkingDirectory = "relative" },
    };

    /// <summary>
    /// Constructing these records does not throw; validation happens only inside BuildConfig.
    /// </summary>
    [Theory]
    [MemberData(nameof(InvalidOptions))]
    public void BuildConfigRejectsInvalidOptions(TunBridgeOptions options) =>
        Assert.Throws<ArgumentException>(() => options.BuildConfig());

    [Fact]
    public void BuildConfigFollowsOptionalSwitches()
    {
        // Defaults give no route_address, no ready inbound or rule, one DNS rule, ipv4_only,
        // sniffing and warn logging.
        var plain = Config(Valid);
        Assert.Null(plain["inbounds"]![0]!["route_address"]);
        Assert.Single(plain["inbounds"]!.AsArray());
        Assert.Single(plain["dns"]!["rules"]!.AsArray());
        Assert.DoesNotContain(plain["route"]!["rules"]!.AsArray(), r => (string?)r!["inbound"] == "ready");
        Assert.Equal("ipv4_only", (string?)plain["dns"]!["strategy"]);
        Assert.Contains(plain["route"]!["rules"]!.AsArray(), r => (string?)r!["action"] == "sniff");
        Assert.Equal("warn", (string?)plain["log"]!["level"]);

        // Ipv6 adds a /126 address and prefer_ipv4, Sniff false drops the sniff rule, and
        // DiagnosticLogging selects debug.
        var switched = Config(Valid with { Ipv6 = true, Sniff = false, DiagnosticLogging = true });
        Assert.Equal("[\"172.18.0.1/30\",\"fdfe:dcba:9876::1/126\"]", switched["inbounds"]![0]!["address"]!.ToJsonString());
        Assert.Equal("prefer_ipv4", (string?)switched["dns"]!["strategy"]);
        Assert.DoesNotContain(switched["route"]!["rules"]!.AsArray(), r => (string?)r!["action"] == "sniff");
        Assert.Equal("debug", (string?)switched["log"]!["level"]);
    }

    [Fact]
    public void RouteProbeAddressTakesFirstIpv4Route()
    {
        Assert.Equal("10.1.2.3", new TunBridgeOptions { RouteAddresses = new[] { "fd00::/8", "10.1.2.3/32", "8.8.8.8/32" } }.RouteProbeAddress);
        // With no IPv4 route the probe falls back to 198.18.0.2.
        Assert.Equal("198.18.0.2", new TunBridgeOptions { RouteAddresses = new[] { "fd00::/8" } }.RouteProbeAddress);
    }
}
