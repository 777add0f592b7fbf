/*
 * Hosts the plug-in inside Rhino. It loads at startup, registers a per-document panel, and while
 * the auto-open setting is still true it queues the UI command to run on the next idle tick. The
 * local HTTP server for the web UI is created lazily on the first call to GetOrStartWebUiServer,
 * and its constants and preferred port come from AppConstantsProvider. Shutdown runs in a fixed
 * order: the shared shutdown flag is raised, any queued auto-open is cancelled, the panel and web
 * server are torn down, and view capture is disposed. A pending update is then tried only when no
 * uninstall was launched. Failures along the way are written to IncidentSpool and the Rhino
 * command line rather than thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Adapters.Web;
using RhinoBanana.Adapters.Web.Views.Services;
using RhinoBanana.Domain.Contracts.Generated;
using RhinoBanana.Services;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using SimpleWebServer = RhinoBanana.Adapters.Web.SimpleWebServer;

namespace RhinoBanana
{
    /// <summary>
    /// Rhino identifies the plug-in by this Guid, so it must stay the same from one build to the
    /// next.
    /// </summary>
    [Guid("f3c2cbb7-26a6-4b6c-9a1f-013a16c21921")]
    public class RhinoBananaPlugIn : PlugIn
    {
        /// <summary>
        /// Kept in the plug-in's Rhino settings. A missing key reads as true, and OnLoad writes
        /// false as soon as it acts on it, so the auto-open happens on one load only.
        /// </summary>
        private const string AutoOpenSettingKey = "autoOpenOnFirstLoad";
        /// <summary>
        /// OnLoad writes this true on the same load that queues the auto-open, and nothing in this
        /// class clears it. It is internal so the key string can be shared.
        /// </summary>
        internal const string PanelDefaultSizePendingKey = "panelDefaultSizePending";
        /// <summary>
        /// Stays null until GetOrStartWebUiServer first runs. Shutdown disposal sets it back to
        /// null.
        /// </summary>
        private SimpleWebServer? _webUiServer;
        /// <summary>
        /// Keeps OnFirstIdleAutoOpen from being subscribed to RhinoApp.Idle more than once. The
        /// handler clears it when it runs, and shutdown clears it too.
        /// </summary>
        private bool _autoOpenQueued;

        /// <summary>
        /// The constructor sets this. The static settings helpers in this code read it and either
        /// throw or skip their work when it is null.
        /// </summary>
        public static RhinoBananaPlugIn? Instance { get; private set; }
        internal static bool IsShuttingDown => PluginLifecycleState.IsShuttingDown;

        /// <summary>
        /// AtStartup makes Rhino load the plug-in during launch, so OnLoad and the one-time
        /// auto-open run without the user invoking a command.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        /// <summary>
        /// Lazily starts the WebUI server (if not already running) and returns both
        /// the server instance and its base URL so callers don't have to re-derive
        /// the URL by string concatenation.
        /// </summary>
        public (SimpleWebServer Server, string Url) GetOrStartWebUiServer()
        {
            // Only the first call builds and starts a server; later calls reuse it. After shutdown
            // has cleared the field, a call here would build a new server.
            if (_webUiServer == null)
            {
                // The web root is a WebUI folder next to the plug-in assembly. A dist subfolder
                // inside it is served when it exists; otherwise WebUI itself is served.
                var baseRoot = Path.Combine(
                    Path.GetDirectoryName(typeof(RhinoBananaPlugIn).Assembly.Location)!, "WebUI");
                var distRoot = Path.Combine(baseRoot, "dist");
                var webRoot = Directory.Exists(distRoot) ? distRoot : baseRoot;
                // Both roots are passed so the constants file can be found in either one. The
                // provider initializes only once, so later calls get the first result whatever
                // arguments they pass.
                var constants = AppConstantsProvider.InitializeFromWebRoots(distRoot, baseRoot);

                _webUiServer = new SimpleWebServer(webRoot, constants.WebUi.PreferredPort);
                // StartAsync is waited on synchronously, so the caller blocks until it completes
                // or throws. If it throws, the field already holds the server object, so the next
                // call skips this block and returns that same instance.
                _webUiServer.StartAsync().GetAwaiter().GetResult();
                IncidentSpool.AppendHostIncident("plugin:web-server", "info", "RhinoBanana web UI server started.");
                RhinoApp.WriteLine($"RhinoBanana: Web root -> {webRoot}");
            }
            var url = $"http://127.0.0.1:{_webUiServer.Port}/";
            return (_webUiServer, url);
        }

        public RhinoBananaPlugIn()
        {
            // Instance is set here, before OnLoad, so the static helpers can reach Settings while
            // the plug-in is loading.
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Clears the shared shutdown flag before anything else runs, so code that checks
            // IsShuttingDown sees a live plug-in.
            PluginLifecycleState.ResetShutdownRequested();
            try
            {
                // Consume the outcome of a previous update synchronously at startup.
                PluginUpdateCoordinator.ConsumeUpdateResultOnLoad();
                // Make sure the updater is staged on the way in rather than only on shutdown.
                PluginUpdateCoordinator.EnsureUpdaterStagedOnLoad();

                // Clean up any capture display modes left by earlier versions.
                try
                {
                    // This has its own try, so a cleanup failure only becomes a warning and the
                    // load carries on.
                    ViewCaptureSupport.CleanupLegacyCaptureDisplayModes();
                }
                catch (Exception ex)
                {
                    IncidentSpool.AppendHostIncident(
                        "plugin:load",
                        "warning",
                        "Failed to clean legacy capture display modes.",
                        ex);
                    RhinoApp.WriteLine($"RhinoBanana: failed to clean legacy capture display modes: {ex.Message}");
                }

                try
                {
                    // A failed registration is logged as an error but does not fail the load;
                    // OnLoad still returns Success.
                    Panels.RegisterPanel(
                        this,
                        typeof(RhinoBananaPanel),
                        "Rhino Banana",
                        typeof(RhinoBananaPlugIn).Assembly,
                        "RhinoBanana.logo.png",
                        PanelType.PerDoc);
                }
                catch (Exception panelEx)
                {
                    IncidentSpool.AppendHostIncident(
                        "plugin:load",
                        "error",
                        "Failed to register RhinoBanana panel.",
                        panelEx);
                    RhinoApp.WriteLine($"RhinoBanana: failed to register panel: {panelEx.Message}");
                }

                RhinoApp.WriteLine("RhinoBanana: plug-in loaded.");

                // A missing key counts as true. Writing false before queueing means the auto-open
                // happens on this load only, even if the queued command later fails.
                if (Settings.GetBool(AutoOpenSettingKey, true))
                {
                    Settings.SetBool(AutoOpenSettingKey, false);
                    Settings.SetBool(PanelDefaultSizePendingKey, true);
                    // The command does not run inside OnLoad; it runs from the first RhinoApp.Idle
                    // event after loading.
                    QueueAutoOpen();
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above, including one from the update
                // coordinator calls, makes Rhino show errorMessage and treat the load as failed.
                IncidentSpool.AppendHostIncident(
                    "plugin:load",
                    "error",
                    "RhinoBanana plug-in load failed.",
                    ex);
                errorMessage = ex.Message;
                return LoadReturnCode.ErrorShowDialog;
            }

            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            // Taken before TryDisposeWebUiServerOnShutdown sets the field to null, so the incident
            // can still report whether the server had started.
            var lifecycleSnapshot = _webUiServer?.GetLifecycleSnapshot();
            // Flip the shared lifecycle flag first so in-flight work that checks
            // PluginLifecycleState can wind down.
            PluginLifecycleState.RequestShutdown();
            IncidentSpool.AppendHostIncident(
                "plugin:shutdown",
                "info",
                "RhinoBanana plug-in shutdown requested.",
                metadata: new
                {
                    shutdownRequested = PluginLifecycleState.IsShuttingDown,
                    webServerStarted = lifecycleSnapshot?.HasStarted ?? false,
                    webServerAvailable = _webUiServer != null
                });

            // Removing a handler that was never added has no effect. If it was added, this stops a
            // queued auto-open from running the command during shutdown.
            Rhino.RhinoApp.Idle -= OnFirstIdleAutoOpen;
            _autoOpenQueued = false;

            RhinoBananaPanel.BeginPluginShutdown();
            TryDisposeWebUiServerOnShutdown();

            try
            {
                ViewCaptureService.Dispose();
            }
            catch
            {
                // Best-effort only.
            }

            // Give any pending uninstall a chance to run, but mutually exclude it
            // with an update on the same shutdown.
            var launchedUninstall = false;
            try
            {
                // This returns true when an uninstall was launched. If it throws,
                // launchedUninstall stays false and the update path below still runs.
                launchedUninstall = PluginUninstallCoordinator.Shared.LaunchPendingUninstallOnShutdown();
            }
            catch
            {
                // Best-effort only.
            }

            if (!launchedUninstall)
            {
                try
                {
                    PluginUpdateCoordinator.LaunchPendingUpdateOnShutdown();
                }
                catch
                {
                    // Best-effort only.
                }
            }

            // The base call comes last, after all of the plug-in's own resources have been
            // released.
            base.OnShutdown();
        }

        /// <summary>
        /// Clears the field before any teardown, so a repeated call finds null and returns at once.
        /// The teardown steps are an abort, a graceful dispose bounded to three seconds, and
        /// another abort if that dispose times out or any step fails.
        /// </summary>
        private void TryDisposeWebUiServerOnShutdown()
        {
            var server = _webUiServer;
            _webUiServer = null;
            if (server == null)
            {
                return;
            }

            try
            {
                // Blocking shutdown flow can hang while Rhino command context is active.
                // Prefer immediate socket teardown in that case.
                if (Rhino.Commands.Command.InCommand())
                {
                    IncidentSpool.AppendHostIncident(
                        "plugin:shutdown",
                        "warning",
                        "Web UI server aborted during in-command shutdown.",
                        metadata: new
                        {
                            webServerStarted = server.HasStarted,
                            shutdownRequested = server.IsShutdownRequested,
                        });
                    server.AbortForProcessShutdown();
                    RhinoApp.WriteLine("RhinoBanana: web UI server aborted during in-command shutdown.");
                    return;
                }

                server.AbortForProcessShutdown();

                // Prefer a graceful close over hard disconnects so pending WebUI
                // requests end at a clean boundary.
                var disposeTask = Task.Run(async () =>
                {
                    // Errors are logged inside the task itself, so the task does not fault and the
                    // Wait below normally returns without throwing.
                    try
                    {
                        // ConfigureAwait(false) lets the continuation run on a pool thread, so it
                        // does not need the context of the caller, which is blocked in Wait.
                        await server.DisposeGracefullyAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        IncidentSpool.AppendHostIncident(
                            "plugin:shutdown",
                            "warning",
                            "Background web UI server cleanup failed during shutdown.",
                            ex);
                        RhinoApp.WriteLine($"RhinoBanana: background web UI server cleanup failed: {ex.Message}");
                    }
                });

                const int disposeTimeoutSeconds = 3;
                // Blocks the shutdown thread for at most 3 seconds. On timeout the dispose task
                // keeps running in the background, unobserved, while active connections are
                // aborted.
                if (!disposeTask.Wait(TimeSpan.FromSeconds(disposeTimeoutSeconds)))
                {
                    IncidentSpool.AppendHostIncident(
                        "plugin:shutdown",
                        "warning",
                        "Web UI server disposal timed out during shutdown.",
                        metadata: new
                        {
                            timeoutSeconds = disposeTimeoutSeconds,
                            webServerStarted = server.HasStarted,
                            shutdownRequested = server.IsShutdownRequested,
                        });
                    RhinoApp.WriteLine($"RhinoBanana: web UI server disposal timed out after {disposeTimeoutSeconds}s; aborting active connections.");
                    server.AbortForProcessShutdown();
                }
            }
            catch (Exception ex)
            {
                IncidentSpool.AppendHostIncident(
                    "plugin:shutdown",
                    "warning",
                    "Web UI server disposal failed during shutdown.",
                    ex);
                RhinoApp.WriteLine($"RhinoBanana: web UI server disposal failed: {ex.Message}");
                // A last abort attempt; if it also fails, that failure is swallowed so shutdown
                // can continue.
                try
                {
                    server.AbortForProcessShutdown();
                }
                catch
                {
                }
            }
        }

        private void QueueAutoOpen()
        {
            // Further calls before the first Idle event fires add no second handler.
            if (_autoOpenQueued)
            {
                return;
            }

            _autoOpenQueued = true;
            Rhino.RhinoApp.Idle += OnFirstIdleAutoOpen;
        }

        private void OnFirstIdleAutoOpen(object? sender, EventArgs e)
        {
            // Unsubscribing first makes this a one-shot handler, even if RunScript throws or more
            // Idle events arrive.
            Rhino.RhinoApp.Idle -= OnFirstIdleAutoOpen;
            _autoOpenQueued = false;

            try
            {
                // Runs the plug-in's command by its script name; false means the script is not
                // echoed.
                Rhino.RhinoApp.RunScript("_RhinoBanana", false);
            }
            catch (Exception ex)
            {
                IncidentSpool.AppendHostIncident(
                    "plugin:auto-open",
                    "warning",
                    "Failed to auto-open RhinoBanana UI.",
                    ex);
                Rhino.RhinoApp.WriteLine($"RhinoBanana: failed to auto-open UI: {ex.Message}");
            }
        }
    }
}
