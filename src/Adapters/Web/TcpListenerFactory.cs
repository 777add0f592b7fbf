/*
 * Binds a listener on the loopback address only. A port of 0 or below lets the system choose.
 * Otherwise it tries the preferred port and the ones after it, up to the configured attempt count
 * (at least one). Only address-in-use and access-denied errors lead to the next port; other socket
 * errors propagate.
 */
using System.Net;
using System.Net.Sockets;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.Web;

internal static class TcpListenerFactory
{
    internal static TcpListener StartListenerWithFallback(int preferredPort)
    {
        if (preferredPort <= 0)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        var attempts = Math.Max(1, AppConstantsProvider.Current.WebUi.ListenerPortProbeAttempts);
        for (var offset = 0; offset < attempts; offset++)
        {
            // With preferred port 8080 and 3 attempts, ports 8080, 8081 and 8082 are tried before
            // falling back.
            var candidatePort = preferredPort + offset;

            TcpListener? listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, candidatePort);
                listener.Start();
                return listener;
            }
            catch (SocketException ex) when (ShouldRetryBindFailure(ex))
            {
                continue;
            }
        }

        {
            // When every candidate port was refused, the system-chosen port still yields a
            // listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }
    }

    internal static bool ShouldRetryBindFailure(SocketException ex)
    {
        return ex.SocketErrorCode == SocketError.AddressAlreadyInUse ||
            ex.SocketErrorCode == SocketError.AccessDenied;
    }
}
