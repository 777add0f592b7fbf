/*
 * Contract for a web API handler that receives a parsed HTTP request together with the raw
 * connection stream.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Web.Api;

internal interface IApiEndpoint
{
    Task HandleAsync(Stream stream, HttpRequest request, CancellationToken token);
}
