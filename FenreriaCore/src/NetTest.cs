using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Fenreria.Core;

/// <summary>
/// The Net tab's measuring tools – read-only and session-only, they change no Windows or router setting, so
/// they need neither snapshot nor administrator rights.
/// Everything they report describes the machine and the route, never the person: gateway, Wi-Fi, ping, and DNS
/// speed against the machine's own settings and a few public resolvers.
/// </summary>
public static class NetTest
{
	/// <summary>Public resolvers that still answer when the ISP's own DNS is part of the diagnosis.</summary>
	private static readonly (string Name, string Ip)[] PublicDns = new[]
	{
		("Cloudflare", "1.1.1.1"), ("Google", "8.8.8.8"), ("Quad9", "9.9.9.9"), ("OpenDNS", "208.67.222.222"),
		("AdGuard", "94.140.14.14"),
	};

	/// <summary>Names gamers actually use, so the comparison measures what they feel.</summary>
	private static readonly string[] Domains = { "store.steampowered.com", "www.epicgames.com", "discord.com", "www.youtube.com", "www.twitch.tv", "playvalorant.com" };

	/// <summary>The IPv4 default gateway of the first adapter that is up, or an empty string.</summary>
	public static string Gateway()
	{
		try
		{
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
				var gw = ni.GetIPProperties().GatewayAddresses.FirstOrDefault(g =>
					g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
				if (gw != null) return gw.Address.ToString();
			}
		}
		catch { }
		return "";
	}

	/// <summary>
	/// Whether the machine is on Wi-Fi: a wireless adapter with a gateway is up and no wired one is.
	/// Read from which kind of adapter is up, not the driver strings, which vary by vendor. A wired adapter
	/// with a gateway wins over a Wi-Fi one – both can be up at once.
	/// </summary>
	public static bool OnWifi()
	{
		try
		{
			bool up(NetworkInterfaceType kind) => NetworkInterface.GetAllNetworkInterfaces()
				.Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType == kind
					&& n.GetIPProperties().GatewayAddresses.Count > 0);
			return up(NetworkInterfaceType.Wireless80211) && !up(NetworkInterfaceType.Ethernet);
		}
		catch { return false; }
	}

	/// <summary>
	/// Ping one host for a number of seconds at a given rate. <c>-1</c> is a packet the host did not
	/// answer, counted as lost, never invented into a latency.
	/// </summary>
	public static async Task<PingStats> PingAsync(string host, int seconds, int perSecond,
		IProgress<double[]>? progress, CancellationToken ct)
	{
		var samples = new List<double>();
		using var ping = new Ping();
		// Integer division: 3 per second gives 333 ms, and zero or a negative rate is treated as 1
		// so the division can never fault.
		int interval = 1000 / Math.Max(1, perSecond);
		int total = seconds * perSecond;
		var clock = Stopwatch.StartNew();
		for (int i = 0; i < total && !ct.IsCancellationRequested; i++)
		{
			double ms = -1;
			try
			{
				var reply = await ping.SendPingAsync(host, 1000);
				// A reply under a millisecond reports 0; it is lifted to 0.5 so it stays apart
				// from -1, the marker for a lost packet.
				if (reply.Status == IPStatus.Success) ms = Math.Max(reply.RoundtripTime, 0.5);
			}
			catch { /* DNS or network failure – counted as lost */ }
			samples.Add(ms);
			progress?.Report(samples.ToArray());
			// Hold the rate: a ping that answers instantly must not send a burst.
			int wait = (i + 1) * interval - (int)clock.ElapsedMilliseconds;
			// Cancelling during the wait ends the run, and the samples gathered so far are still
			// summarized.
			if (wait > 0) { try { await Task.Delay(wait, ct); } catch { break; } }
		}
		return Summarize(host, samples);
	}

	/// <summary>Mean, best, worst, jitter and loss of one ping run, on its own so the maths can be tested.</summary>
	public static PingStats Summarize(string host, IReadOnlyList<double> samples)
	{
		// Only answered samples feed mean, min, max and jitter, while the loss count is taken
		// against every sample sent.
		var got = samples.Where(s => s >= 0).ToArray();
		double jitter = 0;
		// Jitter: the mean absolute difference of consecutive answers, the lost ones left out.
		if (got.Length > 1)
		{
			double sum = 0;
			for (int i = 1; i < got.Length; i++) sum += Math.Abs(got[i] - got[i - 1]);
			// Replies 20, 30, 25 give differences 10 and 5, so jitter is 7.5 ms. With fewer than
			// two answers it stays 0.
			jitter = sum / (got.Length - 1);
		}
		// With no answers at all, every latency figure is reported as 0 and only the loss count
		// carries the result.
		return new PingStats(host, samples.Count, samples.Count - got.Length,
			got.Length == 0 ? 0 : got.Average(), got.Length == 0 ? 0 : got.Min(), got.Length == 0 ? 0 : got.Max(),
			jitter, samples.ToArray());
	}

	/// <summary>The machine's current DNS servers, unique and IPv4.</summary>
	public static List<string> SystemDns()
	{
		try
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Count > 0)
				.SelectMany(n => n.GetIPProperties().DnsAddresses)
				.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
				.Select(a => a.ToString()).Distinct().ToList();
		}
		catch { return new List<string>(); }
	}

	/// <summary>
	/// Resolves the game names through the machine's own DNS servers and through a few public resolvers, timing
	/// each, and returns the servers fastest first.
	/// </summary>
	public static async Task<List<DnsStats>> DnsBenchmarkAsync(CancellationToken ct)
	{
		var servers = new List<(string Name, string Ip)>();
		foreach (var s in SystemDns())
			if (!PublicDns.Any(p => p.Ip == s)) servers.Add(("Seu DNS atual", s));
		foreach (var p in PublicDns)
			servers.Add((SystemDns().Contains(p.Ip) ? $"{p.Name} (seu DNS atual)" : p.Name, p.Ip));
		// All servers are timed at once, while each server resolves its domains one after another.
		var results = await Task.WhenAll(servers.Select(async s =>
		{
			var times = new List<double>();
			int failed = 0;
			foreach (var domain in Domains)
			{
				if (ct.IsCancellationRequested) break;
				double ms = await QueryAsync(s.Ip, domain);
				if (ms < 0) failed++; else times.Add(ms);
			}
			// A server that answered no domain gets -1 as its average, which the sort below sends
			// to the end.
			return new DnsStats(s.Name, s.Ip, times.Count > 0 ? times.Average() : -1, failed);
		}));
		// The fastest first that also answered; servers that refused every name sink to the bottom.
		return results.OrderBy(r => r.AvgMs < 0 ? double.MaxValue : r.AvgMs).ToList();
	}

	/// <summary>
	/// One A-record query over UDP, returning the milliseconds it took or -1. Hand-built so a single lookup
	/// can be pointed at a named server.
	/// </summary>
	public static async Task<double> QueryAsync(string server, string domain)
	{
		try
		{
			// The first two bytes are the query id, matched against the reply below. The flags ask
			// for recursion, and the counts declare a single question.
			var pkt = new List<byte> { 0x54, 0x50, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			// Each label is written as a length byte followed by its ASCII text. A label longer
			// than 63 bytes or a non-ASCII name is sent as it is.
			foreach (var label in domain.Split('.')) { pkt.Add((byte)label.Length); pkt.AddRange(Encoding.ASCII.GetBytes(label)); }
			// Closes the name with the zero-length root label, then asks for type A in class IN.
			pkt.AddRange(new byte[] { 0x00, 0x00, 0x01, 0x00, 0x01 });
			using var udp = new UdpClient();
			udp.Connect(IPAddress.Parse(server), 53);
			var clock = Stopwatch.StartNew();
			await udp.SendAsync(pkt.ToArray(), pkt.Count);
			var receive = udp.ReceiveAsync();
			// A server that stays silent for 1.5 s counts as failed. The pending receive is
			// abandoned once the client is disposed.
			if (await Task.WhenAny(receive, Task.Delay(1500)) != receive) return -1;
			var reply = receive.Result.Buffer;
			clock.Stop();
			// A reply whose id does not match is not treated as the answer to this query.
			if (reply.Length < 12 || reply[0] != 0x54 || reply[1] != 0x50) return -1;
			if ((reply[2] & 0x80) == 0 || (reply[3] & 0x0F) != 0) return -1; // not a response, or NXDOMAIN/REFUSED
			return clock.Elapsed.TotalMilliseconds;
		}
		catch { return -1; }
	}
}
