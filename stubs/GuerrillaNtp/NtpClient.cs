// Stand-in for the GuerrillaNtp NuGet package, which is not served here. It keeps only what
// TimeChecker calls: new NtpClient(IPAddress), QueryAsync() and the result's CorrectionOffset,
// and does a real SNTP (RFC 4330) exchange over UDP port 123.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GuerrillaNtp
{
    /// <summary>
    /// Each QueryAsync call sends one SNTP client request and rejects a reply that is shorter than
    /// 48 bytes, does not come from a server, or does not echo the request's transmit time. It then
    /// returns the clock offset, the mean of the two one-way time differences. Port 123 and the
    /// one-second timeout are fixed in this stub, and its NtpClock holds only CorrectionOffset.
    /// </summary>
    public class NtpClient
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

        private readonly IPEndPoint _endpoint;

        public NtpClient(IPAddress address)
        {
            _endpoint = new IPEndPoint(address, 123);
        }

        public async Task<NtpClock> QueryAsync()
        {
            using var udp = new UdpClient(_endpoint.AddressFamily);
            udp.Connect(_endpoint);

            var request = new byte[48];
            // LI = 0, version 4, mode 3 (client)
            request[0] = 0x23;
            var sent = DateTime.UtcNow;
            WriteTimestamp(request, 40, sent);

            using var timeout = new CancellationTokenSource(Timeout);
            await udp.SendAsync(request, timeout.Token);
            var result = await udp.ReceiveAsync(timeout.Token);
            var received = DateTime.UtcNow;

            var reply = result.Buffer;
            if (reply.Length < 48)
                throw new NtpException("NTP reply is too short");
            int mode = reply[0] & 0x07;
            if (mode != 4 && mode != 5)
                throw new NtpException("NTP reply is not from a server");
            // The server copies our transmit time into its originate field.
            if (ReadTimestamp(reply, 24) != ReadTimestamp(request, 40))
                throw new NtpException("NTP reply does not answer this request");

            var serverReceived = ReadTimestamp(reply, 32);
            var serverSent = ReadTimestamp(reply, 40);
            var offset = TimeSpan.FromTicks(((serverReceived - sent) + (serverSent - received)).Ticks / 2);
            return new NtpClock(offset);
        }

        private static void WriteTimestamp(byte[] buffer, int offset, DateTime time)
        {
            var ticks = (time - Epoch).Ticks;
            ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            ulong fraction = (ulong)(ticks % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
            WriteUInt32(buffer, offset, (uint)seconds);
            WriteUInt32(buffer, offset + 4, (uint)fraction);
        }

        private static DateTime ReadTimestamp(byte[] buffer, int offset)
        {
            ulong seconds = ReadUInt32(buffer, offset);
            ulong fraction = ReadUInt32(buffer, offset + 4);
            return Epoch.AddTicks((long)seconds * TimeSpan.TicksPerSecond + (long)(fraction * TimeSpan.TicksPerSecond >> 32));
        }

        private static void WriteUInt32(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        private static uint ReadUInt32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    }

    public class NtpClock
    {
        public NtpClock(TimeSpan correctionOffset)
        {
            CorrectionOffset = correctionOffset;
        }

        /// <summary>What to add to the local clock to get the server's time.</summary>
        public TimeSpan CorrectionOffset { get; }
    }

    public class NtpException : Exception
    {
        public NtpException(string message) : base(message) { }
    }
}
