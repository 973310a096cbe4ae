using System;

namespace ZENTANOR.GH.Static
{
    /// <summary>
    /// The address of ZENTANOR.Server on this machine, which the Core components start with.
    /// </summary>
    internal static class ServerDefaults
    {
        internal const string Loopback = "127.0.0.1:5001";

        /// <summary>
        /// Puts the scheme in front of a bare "host:port" (https when secure); an address that
        /// already has one is returned as it is.
        /// </summary>
        internal static string NormalizeAddress(string address, bool secure)
            => address.Contains("://") ? address : (secure ? "https://" : "http://") + address;
    }
}
