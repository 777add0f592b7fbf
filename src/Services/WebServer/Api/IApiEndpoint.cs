/*
 * Contract for web server API routes: Matches picks a request, and HandleAsync serves it over the
 * connection stream.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Services.WebServer.Api
{
    internal interface IApiEndpoint
    {
        bool Matches(HttpRequest request);
        Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token);
    }
}
