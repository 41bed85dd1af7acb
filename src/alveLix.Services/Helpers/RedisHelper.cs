using System;
using System.Net.Sockets;
using System.Text;

namespace alveLix.Core.Helpers
{
    /// <summary>
    /// Redis server checks.
    /// </summary>
    public static class RedisHelper
    {
        /// <summary>
        /// True when a Redis server at host and port (the setting RedisUri split on ':') answers a PING within a second.
        /// </summary>
        public static bool IsOnline(string[] redisUri)
        {
            // Any failure, such as a missing array entry, a non-numeric port, a refused connection
            // or a read timeout, yields false.
            try
            {
                using (var client = new TcpClient())
                {
                    // The connection attempt is given up after 1000 ms.
                    if (!client.ConnectAsync(redisUri[0], int.Parse(redisUri[1])).Wait(1000))
                        return false;
                    var stream = client.GetStream();
                    stream.ReadTimeout = 1000;
                    var ping = Encoding.ASCII.GetBytes("PING\r\n");
                    stream.Write(ping, 0, ping.Length);
                    // Reads at most five bytes, the length of "+PONG", and a shorter read fails
                    // the comparison.
                    var reply = new byte[5];
                    var read = stream.Read(reply, 0, reply.Length);
                    return Encoding.ASCII.GetString(reply, 0, read) == "+PONG";
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
