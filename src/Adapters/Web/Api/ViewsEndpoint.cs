using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RhinoBanana.Adapters.Web.Views;

namespace RhinoBanana.Adapters.Web.Api
{
    /// <summary>
    /// HTTP wrapper for the /api/views* endpoint cluster. Handlers live in the Adapters.Web.Views namespace;
    /// this thin shim forwards the request so the route table can address a single endpoint instance.
    /// </summary>
    internal sealed class ViewsEndpoint : ApiEndpointBase
    {
        private readonly ViewsRequestRouter _router;

        internal ViewsEndpoint(ViewsRequestRouter router)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
        }

        /// <summary>
        /// Forwards the stream, request and token without changes; method checks and routing are
        /// left to the router.
        /// </summary>
        protected override Task HandleCoreAsync(Stream stream, HttpRequest request, CancellationToken token)
        {
            return _router.HandleAsync(stream, request, token);
        }
    }
}
