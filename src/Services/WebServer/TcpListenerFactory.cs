using System;
using System.Net;
using System.Net.Sockets;

namespace RhinoBanana.Services.WebServer;

internal static class TcpListenerFactory
{
    /// <summary>
    /// Binds only to loopback, so the server is reachable from this machine alone.
    /// </summary>
    internal static TcpListener StartListenerWithFallback(int preferredPort)
    {
        if (preferredPort <= 0)
        {
            // Explicit request for an ephemeral port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        // At least one attempt is made even if the configured count is zero or negative.
        var attempts = Math.Max(1, AppConstantsProvider.Current.WebUi.ListenerPortProbeAttempts);

        // Probe upward from preferredPort until a free port is found.
        for (var i = 0; i < attempts; i++)
        {
            // With preferredPort 8080 and three attempts, ports 8080, 8081 and 8082 are tried.
            var p = preferredPort + i;
            TcpListener listener;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, p);
                listener.Start();
            }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                // Only "address in use" moves on to the next port; any other socket error
                // propagates.
                continue;
            }

            return listener;
        }

        // As a last resort, ask the OS for an ephemeral port.
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }
    }
}
