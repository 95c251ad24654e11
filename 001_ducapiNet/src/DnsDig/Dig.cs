/*
 * Finds this machine's public IPv4 address by sending a hand-built DNS A query over UDP for the
 * server's own name. DigMyIP resolves the server through the system resolver and BuildQuery builds
 * the packet. ReadAnswer and SkipName then walk the reply for the first IPv4 record. A timeout or
 * socket error is logged and yields null.
 */
namespace ducapi.DnsDig
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Asks a DNS server that answers with the requester's own address.
    /// </summary>
    public static class Dig
    {
        /// <summary>
        /// After this many milliseconds Receive throws a SocketException, which DigMyIP logs and
        /// turns into null.
        /// </summary>
        private const int TimeoutMs = 5000;

        /// <summary>
        /// Sends one A query for the server's name over UDP and returns the first IPv4 address of
        /// the answer, or null when none comes.
        /// </summary>
        public static IPAddress DigMyIP(string server, int port)
        {
            // Next with an exclusive bound gives an ID from 0 to 65534; ReadAnswer drops any reply
            // whose ID differs.
            var id = (ushort)new Random().Next(ushort.MaxValue);
            var query = BuildQuery(id, server);
            var serverAddress = Array.Find(Dns.GetHostAddresses(server), a => a.AddressFamily == AddressFamily.InterNetwork);

            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                udp.Client.ReceiveTimeout = TimeoutMs;
                udp.Send(query, query.Length, new IPEndPoint(serverAddress, port));
                var remote = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    return ReadAnswer(udp.Receive(ref remote), id);
                }
                catch (SocketException e)
                {
                    Logging.Add(e);
                    return null;
                }
            }
        }

        private static byte[] BuildQuery(ushort id, string name)
        {
            // The twelve-byte header holds the ID big-endian, flags 0x01 0x00 asking for
            // recursion, one question, and zero answer, authority and additional records.
            var query = new System.Collections.Generic.List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            // Each label is written as its length and then its ASCII bytes, and a trailing dot is
            // dropped so no empty label appears; for example "a.bc." gives 1 'a' 2 'b' 'c'.
            foreach (var label in name.TrimEnd('.').Split('.'))
            {
                var bytes = Encoding.ASCII.GetBytes(label);
                query.Add((byte)bytes.Length);
                query.AddRange(bytes);
            }

            // The zero byte ends the name, followed by type 1 (A) and class 1 (IN), each two
            // bytes.
            query.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            return query.ToArray();
        }

        private static IPAddress ReadAnswer(byte[] reply, ushort id)
        {
            if (reply.Length < 12 || ((reply[0] << 8) | reply[1]) != id)
            {
                return null;
            }

            var questions = (reply[4] << 8) | reply[5];
            var answers = (reply[6] << 8) | reply[7];
            var pos = 12;
            for (var i = 0; i < questions; i++)
            {
                pos = SkipName(reply, pos) + 4;
            }

            for (var i = 0; i < answers && pos + 10 <= reply.Length; i++)
            {
                pos = SkipName(reply, pos);
                var type = (reply[pos] << 8) | reply[pos + 1];
                // After its name, each answer has a two-byte type, a two-byte class, a four-byte
                // TTL and a two-byte data length, ten bytes in all; only a type 1 record with four
                // data bytes is read as an address.
                var length = (reply[pos + 8] << 8) | reply[pos + 9];
                pos += 10;
                if (type == 1 && length == 4 && pos + 4 <= reply.Length)
                {
                    return new IPAddress(new[] { reply[pos], reply[pos + 1], reply[pos + 2], reply[pos + 3] });
                }

                pos += length;
            }

            return null;
        }

        private static int SkipName(byte[] reply, int pos)
        {
            while (pos < reply.Length && reply[pos] != 0)
            {
                // A byte with both top bits set starts a two-byte compression pointer, which ends
                // the name; 0xC0 0x0C at pos returns pos + 2.
                if ((reply[pos] & 0xC0) == 0xC0)
                {
                    return pos + 2;
                }

                pos += reply[pos] + 1;
            }

            // Steps past the zero byte that ends an uncompressed name.
            return pos + 1;
        }
    }
}
