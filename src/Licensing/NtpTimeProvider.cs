/*
 * Compares the system clock with network time over SNTP (RFC 4330, UDP port 123). The servers come
 * from the PRIDEVIO_NTP_SERVERS environment variable (names or addresses separated by commas or
 * semicolons), else the default list. LicenseService only logs the answer; nothing here changes
 * the licence state.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace pridevio.Licensing;

/// <summary>
/// Сверка системных часов с сетевым временем (SNTP).
/// </summary>
public static class NtpTimeProvider
{
    private static readonly string[] DefaultServers = { "time.windows.com", "pool.ntp.org" };

    /// <summary>Расхождение часов, которое ещё считается верным временем.</summary>
    private static readonly TimeSpan MaxOffset = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(3);

    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// True, если системное время отличается от сетевого не больше чем на 5 минут; false — если больше.
    /// Если за <paramref name="attempts"/> попыток ни один сервер не ответил — TimeoutException.
    /// </summary>
    public static async Task<bool> ValidateSystemTimeAsync(int attempts, CancellationToken ct)
    {
        var servers = Environment.GetEnvironmentVariable("PRIDEVIO_NTP_SERVERS")?
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (servers is not { Length: > 0 })
        {
            servers = DefaultServers;
        }

        Exception? last = null;
        for (var i = 0; i < Math.Max(1, attempts); i++)
        {
            try
            {
                var offset = await QueryOffsetAsync(servers[i % servers.Length], ct).ConfigureAwait(false);
                return offset.Duration() <= MaxOffset;
            }
            catch (Exception ex) when (ex is SocketException or TimeoutException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                last = ex;
            }
        }

        throw new TimeoutException("No NTP server answered", last);
    }

    /// <summary>Network time minus system time, from one SNTP exchange.</summary>
    private static async Task<TimeSpan> QueryOffsetAsync(string server, CancellationToken ct)
    {
        var request = new byte[48];
        request[0] = 0x1B; // LI = 0, VN = 3, Mode = 3 (client)

        using var udp = new UdpClient(AddressFamily.InterNetwork);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ReplyTimeout);

        var address = IPAddress.TryParse(server, out var ip)
            ? ip
            : Array.Find(await Dns.GetHostAddressesAsync(server, timeout.Token).ConfigureAwait(false), a => a.AddressFamily == AddressFamily.InterNetwork)
              ?? throw new SocketException((int)SocketError.HostNotFound);

        var sentAt = DateTime.UtcNow;
        await udp.SendAsync(request, new IPEndPoint(address, 123), timeout.Token).ConfigureAwait(false);
        var reply = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
        var receivedAt = DateTime.UtcNow;
        if (reply.Buffer.Length < 48)
        {
            throw new TimeoutException("Short NTP reply");
        }

        // Transmit timestamp of the server (bytes 40-47); half the round trip is added for the
        // travel back.
        var seconds = BinaryPrimitives.ReadUInt32BigEndian(reply.Buffer.AsSpan(40, 4));
        var fraction = BinaryPrimitives.ReadUInt32BigEndian(reply.Buffer.AsSpan(44, 4));
        var serverTime = NtpEpoch.AddSeconds(seconds).AddTicks((long)(fraction * (double)TimeSpan.TicksPerSecond / 0x1_0000_0000L));
        var networkNow = serverTime + (receivedAt - sentAt) / 2;
        return networkNow - receivedAt;
    }
}
