/*
 * Holds settings for a SOCKS proxy. The constructor resolves the hostname once, synchronously,
 * keeping only the first address DNS returns, whether IPv4 or IPv6.
 */
using System.Net;

namespace FenteFen
{
    public struct SocksProxy
    {
        public IPAddress host;
        public ushort port;
        public string username;
        public string password;

        public SocksProxy(string hostname, ushort port, string username, string password)
        {
            this.port = port;
            this.username = username;
            this.password = password;
            this.host = Dns.GetHostEntry(hostname).AddressList[0];  // Url to ip convert used, cause proxy requires ip.
        }
    }
}
