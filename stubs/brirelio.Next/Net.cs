// Stand-in for the brirelio.Next utility library: port and IPv4 address checks.
using System;
using System.Globalization;

namespace brirelio.Next.Net
{
    public static class NetExtensions
    {
        public static void ShouldBeValidPortNumber(this int port)
        {
            if (port < 0 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), port, "The port number should be in 0..65535.");
        }

        /// <summary>
        /// Accepts only four dot-separated decimal numbers, each 0..255.
        /// </summary>
        public static void ShouldBeIPv4Address(this string address)
        {
            var parts = address?.Split('.');
            if (parts == null || parts.Length != 4 || !Array.TrueForAll(parts, p => byte.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                throw new ArgumentException($"\"{address}\" is not an IPv4 address.", nameof(address));
        }
    }
}
