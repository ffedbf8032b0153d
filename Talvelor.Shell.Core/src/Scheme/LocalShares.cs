using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Talvelor.Shell.Core.Scheme;

/// <summary>
/// Decides which UNC server hosts may be shared over the <c>local</c>
/// scheme, re-deciding at the moment of use.
///
/// <para>
/// An IP address passes when it is loopback or on a private, link-local or
/// shared-address range. A dotted name passes when it lies under one of the
/// well-known LAN suffixes or under a suffix the network configuration
/// reports. A bare single label passes unless it is purely numeric.
/// </para>
/// </summary>
public static partial class LocalShares
{
	/// <summary>
	/// Suffixes that resolve locally without any domain membership.
	/// </summary>
	private static readonly string[] LanSuffixes = { "local", "lan", "home.arpa", "internal", "localdomain" };

	/// <summary>
	/// \\host[@SSL][@port] - the optional decorations are tolerated and
	/// stripped, the port only when numeric.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"^([^@]+)(?:@ssl)?(?:@\d{1,5})?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
	private static partial System.Text.RegularExpressions.Regex Server();

	[System.Text.RegularExpressions.GeneratedRegex(@"^[a-z0-9_-]+(?:\.[a-z0-9_-]+)*$")]
	private static partial System.Text.RegularExpressions.Regex HostName();

	[System.Text.RegularExpressions.GeneratedRegex(@"^(?:0x[0-9a-f]*|[0-9]+)$")]
	private static partial System.Text.RegularExpressions.Regex NumberName();

	/// <summary>
	/// Whether a UNC path (\\server\share\...) may be shared. Computed at the
	/// moment of use: a network may have joined - or left - since the shell
	/// started.
	///
	/// <para>
	/// Pipe, IPC and mailslot shares are barred, whatever the server, as are
	/// "." and ".." segments.
	/// </para>
	/// </summary>
	public static bool Allowed(string path, Func<IEnumerable<string>> domains)
	{
		if (!path.StartsWith(@"\\", StringComparison.Ordinal))
		{
			return false;
		}
		var parts = path[2..].Split('\\');
		// "\\server" alone, or an empty server or share segment as in "\\server\\share", is
		// refused.
		if (parts.Length < 2 || parts[0] == "" || parts[1] == "" || parts.Any(s => s == "." || s == ".."))
		{
			return false;
		}
		string share = parts[1].ToLowerInvariant();
		// The share is compared lowercased, so "IPC$" and "PIPE" are barred too.
		if (share == "pipe" || share == "ipc$" || share == "mailslot")
		{
			return false;
		}
		return ServerAllowed(parts[0], domains);
	}

	/// <summary>
	/// The same decision for a bare server name.
	/// </summary>
	internal static bool ServerAllowed(string server, Func<IEnumerable<string>> domains)
	{
		var match = Server().Match(server);
		if (!match.Success)
		{
			return false;
		}
		// A trailing dot is dropped, so "NAS.Local." is judged as "nas.local".
		var body = match.Groups[1].Value.TrimEnd('.').ToLowerInvariant();
		if (body == "")
		{
			return false;
		}
		if (IPAddress.TryParse(body, out var ip))
		{
			return OwnNetwork(ip);
		}
		if (!HostName().IsMatch(body))
		{
			// Only plain ASCII labels of letters, digits, '_' and '-'.
			return false;
		}
		if (!body.Contains('.'))
		{
			// A single label, unless it is purely numeric and could be
			// read as an address.
			return !NumberName().IsMatch(body);
		}
		// domains is invoked once here, and only for dotted names.
		foreach (var zone in LanSuffixes.Concat(domains()))
		{
			// Null or blank entries, such as an adapter without a suffix, are skipped.
			var suffix = (zone ?? "").Trim().Trim('.').ToLowerInvariant();
			// The suffix must start a label: "nas.local" and "local" match, but "nas.mylocal" does
			// not.
			if (suffix != "" && (body == suffix || body.EndsWith("." + suffix, StringComparison.Ordinal)))
			{
				return true;
			}
		}
		return false;
	}

	internal static bool OwnNetwork(IPAddress ip)
	{
		if (ip.IsIPv4MappedToIPv6)
		{
			ip = ip.MapToIPv4();
		}
		if (IPAddress.IsLoopback(ip))
		{
			return true;
		}
		var b = ip.GetAddressBytes();
		if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
		{
			// RFC 1918, link-local, and CGN 100.64/10: what a host calls its
			// own network. Documentation ranges and public space do not belong.
			return b[0] == 10
				|| (b[0] == 172 && (b[1] & 0xf0) == 0x10)
				|| (b[0] == 192 && b[1] == 168)
				|| (b[0] == 169 && b[1] == 254)
				|| (b[0] == 100 && (b[1] & 0xc0) == 0x40);
		}
		// (b[0] & 0xfe) == 0xfc covers both unique-local prefixes, fc and fd.
		return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
			&& (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b[0] & 0xfe) == 0xfc);
	}

	/// <summary>
	/// Suffixes a dotted name may lie under, recomputed per call: the
	/// machine's domain name and the DNS suffix of every adapter that is up.
	/// </summary>
	public static IEnumerable<string> NetworkDomains()
	{
		var zones = new List<string>();
		try
		{
			zones.Add(IPGlobalProperties.GetIPGlobalProperties().DomainName);
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				// Only adapters that are up count, so the suffix of a disconnected link stops
				// matching.
				if (ni.OperationalStatus == OperationalStatus.Up)
				{
					zones.Add(ni.GetIPProperties().DnsSuffix);
				}
			}
		}
		catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
		{
			// No network information: only LanSuffixes apply.
		}
		// Entries gathered before a failure are still returned.
		return zones;
	}
}
