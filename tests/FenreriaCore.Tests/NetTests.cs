/*
 * Checks NetTest two ways. Summarize turns ping times into counts, statistics and a verdict level,
 * with -1 marking a lost probe. QueryAsync is tested against a small UDP DNS responder on
 * loopback, so no outside network is needed.
 */
using System.Net;
using System.Net.Sockets;

namespace Fenreria.Core.Tests;

public class NetTests
{
    [Fact]
    public void PingSummaryCountsOnlyAnswersAndGivesVerdict()
    {
        var s = NetTest.Summarize("gw", new double[] { 20, 30, -1, 25 });
        Assert.Equal((4, 1), (s.Sent, s.Lost));
        Assert.Equal(25, s.Avg, 3);
        // The -1 is left out, so min and max are 20 and 30, and 7.5 is the mean step between
        // consecutive answers (10, then 5).
        Assert.Equal((20.0, 30.0, 7.5), (s.Min, s.Max, s.Jitter));
        Assert.Equal(25, s.LossPct);
        Assert.Equal(2, s.Verdict().Level);

        Assert.Equal(0, NetTest.Summarize("gw", new double[] { 12, 13, 12, 14 }).Verdict().Level);
        Assert.Equal(1, NetTest.Summarize("gw", new double[] { 150, 152, 151 }).Verdict().Level);
        var none = NetTest.Summarize("gw", new double[] { -1, -1 });
        Assert.Equal((0.0, 2), (none.Avg, none.Verdict().Level));
    }

    /// <summary>A DNS responder on loopback: answers the first query, refuses the second.</summary>
    [Fact]
    public async Task DnsQueryTimesAnAnswerAndRefusesARefusal()
    {
        var ip = IPAddress.Parse("127.0.0.9");
        using var server = new UdpClient(new IPEndPoint(ip, 53));
        var serve = Task.Run(async () =>
        {
            foreach (byte rcode in new byte[] { 0, 5 })
            {
                var q = await server.ReceiveAsync();
                var reply = q.Buffer.ToArray();
                // Setting the top bit of byte 2 marks the datagram as a DNS response. Byte 3
                // carries the RCODE: 0 is a normal answer and 5 is REFUSED.
                reply[2] |= 0x80;
                reply[3] = rcode;
                await server.SendAsync(reply, reply.Length, q.RemoteEndPoint);
            }
        });
        Assert.True(await NetTest.QueryAsync(ip.ToString(), "discord.com") >= 0);
        Assert.Equal(-1, await NetTest.QueryAsync(ip.ToString(), "discord.com"));
        // Awaiting the responder makes any error on the server side fail the test.
        await serve;
    }
}
