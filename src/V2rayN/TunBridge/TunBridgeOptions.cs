/*
 * Builds a JSON configuration for a TUN relay that sends captured traffic to a local SOCKS5 port.
 * Options are init-only properties. BuildConfig validates them, then assembles the TUN inbound,
 * fake-IP DNS, the SOCKS and direct outbounds, and the route rules into one serialized object.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace V2rayN.TunBridge;

public sealed record TunBridgeOptions
{
    public string BuildConfig()
    {
        // WorkingDirectory defaults to "", which fails the fully-qualified check, so callers must
        // set it. ReadyPort may be 0, which turns the ready listener off.
        if (SocksPort is < 1 or > 65535 || DnsPort is < 1 or > 65535 || Mtu is < 576 or > 65535 ||
            ReadyPort is < 0 or > 65535 || Stack is not ("system" or "mixed" or "gvisor") ||
            DnsType is not ("tcp" or "udp") || !IPAddress.TryParse(DnsServer, out _) || !Path.IsPathFullyQualified(WorkingDirectory))
            throw new ArgumentException("Invalid TUN relay options.");
        JsonObject tun = new()
        {
            ["type"] = "tun", ["tag"] = "tun", ["interface_name"] = InterfaceName,
            ["address"] = Ipv6 ? JsonSerializer.SerializeToNode(new[] { "172.18.0.1/30", "fdfe:dcba:9876::1/126" }) : JsonSerializer.SerializeToNode(new[] { "172.18.0.1/30" }),
            ["mtu"] = Mtu, ["auto_route"] = AutoRoute, ["strict_route"] = StrictRoute, ["stack"] = Stack,
            ["route_exclude_address"] = JsonSerializer.SerializeToNode(ExcludeAddresses)
        };
        // route_address is written only when entries exist; otherwise the key is left out
        // entirely.
        if (RouteAddresses.Length > 0) tun["route_address"] = JsonSerializer.SerializeToNode(RouteAddresses);
        JsonArray dnsRules = new();
        // This rule is added before the fake-IP rule so listed domains resolve through the real
        // server first.
        if (RealDomains.Length > 0) dnsRules.Add(new JsonObject { ["domain"] = JsonSerializer.SerializeToNode(RealDomains), ["server"] = "real" });
        // Every other A or AAAA query gets an address from the fake range, with TTL 1.
        dnsRules.Add(new JsonObject { ["query_type"] = new JsonArray("A", "AAAA"), ["server"] = "fake", ["rewrite_ttl"] = 1 });
        // Traffic from these relay processes goes out directly, so the relay's own upstream
        // connections are not captured back into the TUN.
        JsonNode relayExcluded = new JsonObject { ["process_name"] = new JsonArray("velocore.exe", "sing-box.exe", "xray.exe", "mihomo.exe"), ["outbound"] = "direct" };
        JsonArray routeRules = new(relayExcluded);
        // Inserting at index 0 makes traffic entering through the ready listener get rejected
        // before any other rule can match it.
        if (ReadyPort > 0) routeRules.Insert(0, new JsonObject { ["inbound"] = "ready", ["action"] = "reject" });
        if (Sniff) routeRules.Add(new JsonObject { ["action"] = "sniff" });
        // DNS on port 53 is hijacked after sniffing, and ICMP bypasses the SOCKS outbound, which
        // the next rule sends direct.
        routeRules.Add(new JsonObject { ["port"] = 53, ["action"] = "hijack-dns" });
        routeRules.Add(new JsonObject { ["network"] = "icmp", ["outbound"] = "direct" });
        JsonArray inbounds = new(tun);
        // Inbound and reject rule share the same ReadyPort > 0 check: with ReadyPort 0, neither is
        // emitted.
        if (ReadyPort > 0) inbounds.Add(new JsonObject { ["type"] = "mixed", ["tag"] = "ready", ["listen"] = "127.0.0.1", ["listen_port"] = ReadyPort });
        // Unmatched route traffic goes to the SOCKS outbound "velo". DNS is IPv4-only unless Ipv6
        // is set.
        JsonObject root = new()
        {
            ["log"] = new JsonObject { ["level"] = DiagnosticLogging ? "debug" : "warn" },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = DnsType, ["tag"] = "real", ["server"] = DnsServer, ["server_port"] = DnsPort },
                    new JsonObject { ["type"] = "fakeip", ["tag"] = "fake", ["inet4_range"] = "198.18.0.0/15", ["inet6_range"] = "fc00::/18" }),
                ["rules"] = dnsRules, ["final"] = "real", ["strategy"] = Ipv6 ? "prefer_ipv4" : "ipv4_only"
            },
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray(
                new JsonObject { ["type"] = "socks", ["tag"] = "velo", ["server"] = "127.0.0.1", ["server_port"] = SocksPort, ["version"] = "5" },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject
            {
                ["auto_detect_interface"] = true, ["final"] = "velo",
                ["default_domain_resolver"] = new JsonObject { ["server"] = "real", ["strategy"] = "prefer_ipv4" },
                ["rules"] = routeRules
            },
            ["experimental"] = new JsonObject
            {
                ["cache_file"] = new JsonObject
                {
                    ["enabled"] = true, ["store_fakeip"] = true,
                    ["path"] = Path.Combine(WorkingDirectory, "singbox-tun-cache.db")
                }
            }
        };
        return root.ToJsonString();
    }

    public const string InterfaceName = "v2rayN-TUN";
    /// <summary>
    /// Must be 1–65535 and is the loopback SOCKS5 port used as the final route outbound.
    /// </summary>
    public int SocksPort { get; init; }
    public int ReadyPort { get; init; }
    public int Mtu { get; init; } = 1500;
    public bool AutoRoute { get; init; } = true;
    public bool StrictRoute { get; init; } = true;
    public bool Ipv6 { get; init; }
    public bool Sniff { get; init; } = true;
    public bool DiagnosticLogging { get; init; }
    public string Stack { get; init; } = "mixed";
    public string[] ExcludeAddresses { get; init; } = Array.Empty<string>();
    public string[] RouteAddresses { get; init; } = Array.Empty<string>();
    public string DnsServer { get; init; } = "119.29.29.29";
    public int DnsPort { get; init; } = 53;
    public string DnsType { get; init; } = "tcp";
    public string[] RealDomains { get; init; } = Array.Empty<string>();
    public string WorkingDirectory { get; init; } = "";
    public string RouteProbeAddress => RouteAddresses.FirstOrDefault(s =>
        IPAddress.TryParse(s.Split('/')[0], out IPAddress? ip) && ip.AddressFamily == AddressFamily.InterNetwork)?.Split('/')[0] ?? "198.18.0.2";
}
