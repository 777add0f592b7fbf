/*
 * Routes each request by its Path to an endpoint in the table built by the composition root, and
 * answers 404 with an empty body for unknown paths. The constructor compares that table with the
 * OpenAPI path list, minus the pending paths. It throws if the two differ, so no router can be
 * built with an unhandled or undocumented route.
 */
using System;
using RhinoBanana.Adapters.Web.Api;
using RhinoBanana.Domain.Contracts.Generated;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoBanana.Adapters.Web.Api
{
    internal sealed class ApiRouter
    {
        /// <summary>
        /// These paths are removed from the expected set in the coverage check, so having no
        /// handler for them is accepted.
        /// </summary>
        private static readonly string[] PendingContractOnlyPaths = new[]
        {
            "/api/view-context",
            "/api/view-context/camera/save",
            "/api/view-context/match/start",
            "/api/view-context/match/update",
            "/api/view-context/match/cancel"
        };

        private readonly Dictionary<string, IApiEndpoint> _routes;

        internal ApiRouter()
            : this(new RhinoApiCompositionRoot())
        {
        }

        internal ApiRouter(RhinoApiCompositionRoot compositionRoot)
        {
            _routes = compositionRoot.BuildRoutes();
            EnsureOpenApiCoverage();
        }

        internal async Task HandleAsync(System.IO.Stream stream, HttpRequest request, CancellationToken token)
        {
            IApiEndpoint endpoint;
            if (_routes.TryGetValue(request.Path, out endpoint))
            {
                await endpoint.HandleAsync(stream, request, token).ConfigureAwait(false);
                return;
            }

            await HttpResponseWriter.WriteResponseAsync(stream, 404, "Not Found", string.Empty).ConfigureAwait(false);
        }

        private void EnsureOpenApiCoverage()
        {
            // The coverage comparison ignores case in all three sets. The lookup in HandleAsync
            // uses whatever comparer the route dictionary has.
            var pending = new HashSet<string>(PendingContractOnlyPaths, StringComparer.OrdinalIgnoreCase);
            var expected = new HashSet<string>(
                ApiRouteContracts.AllOpenApiPaths.Where(path => !pending.Contains(path)),
                StringComparer.OrdinalIgnoreCase);
            var actual = new HashSet<string>(_routes.Keys, StringComparer.OrdinalIgnoreCase);

            if (expected.SetEquals(actual))
            {
                return;
            }

            string[] missing = expected.Where(path => !actual.Contains(path)).OrderBy(path => path).ToArray();
            string[] extra = actual.Where(path => !expected.Contains(path)).OrderBy(path => path).ToArray();

            string summary = "Missing handlers: " +
                             string.Join(", ", missing) +
                             " | Undocumented routes: " +
                             string.Join(", ", extra);

            // The message names both directions, sorted alphabetically, e.g. "Missing handlers:
            // /api/a | Undocumented routes: /api/b".
            throw new InvalidOperationException("API route coverage mismatch. " + summary);
        }
    }
}
