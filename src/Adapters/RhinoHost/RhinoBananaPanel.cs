/*
 * Hosts the plug-in's web UI in a Rhino dockable panel through an embedded WebView pointed at the
 * plug-in's local web UI server. When embedding is disabled or fails, it shows a label with the
 * URL instead. A static set tracks live panels so that BeginPluginShutdown can tear down each
 * panel's WebView on the UI thread, and only on its first call. On Windows with Rhino 8 or later,
 * losing WebView focus and later regaining it, or Rhino returning to the foreground, starts a
 * surface recovery. Recovery swaps the content to the label and back to the WebView across two
 * queued UI callbacks, limited to one start per second and one queued at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Eto.Forms;
using Rhino.UI;
using RhinoBanana.Adapters.RhinoHost;
using RhinoBanana.Services;

namespace RhinoBanana.Adapters.RhinoHost;

[Guid("E24F0C34-96F0-4B95-A5B9-CCEA5D775E3C")]
public sealed class RhinoBananaPanel : Panel, IPanel
{
    /// <summary>
    /// Guards LivePanels, which the constructor, Dispose and BeginPluginShutdown all touch.
    /// </summary>
    private static readonly object PanelTrackingGate = new();
    private static readonly HashSet<RhinoBananaPanel> LivePanels = new();
    /// <summary>
    /// Stays 0 until shutdown begins, then becomes 1 for good; it is set with Interlocked and read
    /// with Volatile, so every panel sees it once it is set.
    /// </summary>
    private static int _pluginShutdownRequested;

    private WebView? _webView;
    private readonly Label _fallbackLabel;
    private readonly RhinoHostUiPolicy _uiPolicy;
    private readonly RhinoBananaPanelSurfaceRecoveryPolicy _surfaceRecoveryPolicy;
    private readonly PanelSurfaceRecoveryThrottle _surfaceRecoveryThrottle = new();
    private readonly PanelSurfaceRecoveryState _surfaceRecoveryState = new();
    /// <summary>
    /// True only after a URL was assigned to the current WebView; DisposeWebView resets it, so the
    /// next PanelShown navigates again instead of only redrawing.
    /// </summary>
    private bool _hasNavigatedToWebUi;
    /// <summary>
    /// Set while a recovery is queued or running and blocks a second one; CompleteSurfaceRecovery,
    /// an early exit or a failure path clears it.
    /// </summary>
    private bool _surfaceRecoveryQueued;
    /// <summary>
    /// Keeps the Idle subscription single, because adding the handler twice would run it twice per
    /// Idle.
    /// </summary>
    private bool _idleRecoverySubscribed;

    internal static void BeginPluginShutdown()
    {
        // Only the first caller gets past this; later calls return at once.
        if (Interlocked.Exchange(ref _pluginShutdownRequested, 1) != 0)
        {
            return;
        }

        RhinoBananaPanel[] snapshot;
        lock (PanelTrackingGate)
        {
            // The set is copied under the lock so the UI-thread loop below iterates without
            // holding the lock.
            snapshot = LivePanels.ToArray();
        }

        // WebView teardown runs on the UI thread, and each panel has its own try, so one failure
        // does not stop the rest.
        Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            for (var i = 0; i < snapshot.Length; i++)
            {
                try
                {
                    snapshot[i].UnsubscribeIdleRecovery();
                    snapshot[i].DisposeWebView("plugin-shutdown");
                }
                catch (Exception ex)
                {
                    IncidentSpool.AppendHostIncident("panel:shutdown", "warning", "Failed to dispose RhinoBanana WebView during plugin shutdown.", ex);
                    Rhino.RhinoApp.WriteLine("RhinoBanana panel: shutdown WebView disposal failed: " + ex.Message);
                }
            }
        });
    }

    public RhinoBananaPanel()
    {
        _uiPolicy = RhinoHostUiPolicyResolver.ResolveCurrent();
        _surfaceRecoveryPolicy = RhinoBananaPanelSurfaceRecoveryPolicy.ResolveCurrent(_uiPolicy);

        _fallbackLabel = new Label
        {
            Text = "RhinoBanana: Open the UI in your default browser using the RhinoBanana command.",
            Wrap = WrapMode.Word
        };

        lock (PanelTrackingGate)
        {
            LivePanels.Add(this);
        }

        // The label is set first so the panel has content even if WebView creation or navigation
        // fails.
        Content = _fallbackLabel;
        SubscribeIdleRecovery();
        try
        {
            NavigateToWebUi();
        }
        catch
        {
            // A panel that fails to build is torn down, so it leaves no WebView, Idle handler or
            // tracking entry behind.
            Dispose();
            throw;
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    private static readonly Eto.Drawing.Size DefaultPanelSize = new(480, 720);
    private static readonly bool WindowsHost = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

    private void NavigateToWebUi()
    {
        // Returns false when the embedded panel is disabled or shutdown has begun; the label then
        // shows the server URL instead.
        var ready = EnsureWebViewCreatedAndAttached();
        if (!ready)
        {
            try
            {
                var (_, url) = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
                _fallbackLabel.Text = "RhinoBanana: Open the UI in your default browser using the RhinoBanana command.\n\n" + url;
            }
            catch (Exception ex)
            {
                IncidentSpool.AppendHostIncident("panel:navigate", "error", "Unable to resolve RhinoBanana Web UI URL for the panel.", ex);
                Rhino.RhinoApp.WriteLine("RhinoBanana panel: " + ex.Message);
                _fallbackLabel.Text = "RhinoBanana: Unable to load the Web UI.\n\n" + ex.Message;
            }
            return;
        }

        try
        {
            var (_, url) = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
            // Cache-bust to force the WebView to reload the latest UI assets.
            var withBust = url + "?v=" + DateTime.UtcNow.Ticks;
            _webView!.Url = new Uri(withBust);
            _hasNavigatedToWebUi = true;
        }
        catch (Exception ex)
        {
            IncidentSpool.AppendHostIncident("panel:navigate", "error", "Unable to load RhinoBanana Web UI in the embedded panel.", ex);
            Rhino.RhinoApp.WriteLine("RhinoBanana panel: " + ex.Message);
            // Without browser fallback the error propagates; when it comes from the constructor,
            // the constructor disposes the panel and rethrows.
            if (!_uiPolicy.BrowserFallbackAllowed)
            {
                throw;
            }

            _fallbackLabel.Text = "RhinoBanana: Unable to load the Web UI.\n\n" + ex.Message;
            Content = _fallbackLabel;
            _hasNavigatedToWebUi = false;
        }
    }

    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        // Runs before the shutdown check, so a pending default size is still applied while
        // shutting down.
        ApplyInitialPanelSize();

        if (Volatile.Read(ref _pluginShutdownRequested) != 0)
        {
            return;
        }

        SubscribeIdleRecovery();

        // An already loaded page is only redrawn; the pending focus-loss mark is cleared only if a
        // recovery was actually queued.
        if (_hasNavigatedToWebUi)
        {
            if (ScheduleSurfaceRecovery("panel-shown"))
            {
                _surfaceRecoveryState.Clear();
            }
            return;
        }

        // This covers the first show, or a show after PanelClosing disposed the WebView.
        NavigateToWebUi();
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
        UnsubscribeIdleRecovery();
    }

    /// <summary>
    /// Closing disposes the WebView but keeps the panel tracked; showing it again navigates anew
    /// through PanelShown.
    /// </summary>
    public void PanelClosing(uint documentSerialNumber, bool onClose)
    {
        UnsubscribeIdleRecovery();
        DisposeWebView("panel-closing");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            UnsubscribeIdleRecovery();
            DisposeWebView("panel-dispose");

            lock (PanelTrackingGate)
            {
                LivePanels.Remove(this);
            }
        }

        base.Dispose(disposing);
    }

    private void SubscribeIdleRecovery()
    {
        // With recovery disabled, no Idle handler is ever attached.
        if (!_surfaceRecoveryPolicy.Enabled)
        {
            return;
        }

        if (_idleRecoverySubscribed)
        {
            return;
        }

        try
        {
            Rhino.RhinoApp.Idle += OnRhinoAppIdle;
            _idleRecoverySubscribed = true;
        }
        catch (Exception ex)
        {
            IncidentSpool.AppendHostIncident("panel:surface-recovery", "warning", "Failed to subscribe RhinoBanana panel focus recovery.", ex);
            Rhino.RhinoApp.WriteLine("RhinoBanana panel: focus recovery unavailable: " + ex.Message);
        }
    }

    private void UnsubscribeIdleRecovery()
    {
        if (!_idleRecoverySubscribed)
        {
            return;
        }

        try
        {
            // Errors from removing the handler are ignored, and the flag is cleared in any case.
            Rhino.RhinoApp.Idle -= OnRhinoAppIdle;
        }
        catch
        {
        }

        _idleRecoverySubscribed = false;
    }

    private void OnRhinoAppIdle(object? sender, EventArgs e)
    {
        // Recovers only after the WebView lost focus and Rhino's main window is in the foreground
        // again, for example after the user switched to another application and back.
        if (_hasNavigatedToWebUi &&
            _surfaceRecoveryState.ShouldRecoverOnIdle(IsRhinoForegroundWindow()) &&
            ScheduleSurfaceRecovery("rhino-returned-foreground"))
        {
            _surfaceRecoveryState.Clear();
        }
    }

    private void OnWebViewGotFocus(object? sender, EventArgs e)
    {
        if (_surfaceRecoveryState.ShouldRecoverOnFocusGained() &&
            ScheduleSurfaceRecovery("webview-returned-focus"))
        {
            _surfaceRecoveryState.Clear();
        }
    }

    private void OnWebViewLostFocus(object? sender, EventArgs e)
    {
        _surfaceRecoveryState.MarkFocusLost();
    }

    /// <summary>
    /// Outside Windows this returns false, so GetForegroundWindow from user32 is called only on
    /// Windows.
    /// </summary>
    private static bool IsRhinoForegroundWindow()
    {
        if (!WindowsHost)
        {
            return false;
        }

        try
        {
            var rhinoWindow = Rhino.RhinoApp.MainWindowHandle();
            return rhinoWindow != IntPtr.Zero && GetForegroundWindow() == rhinoWindow;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when a recovery was actually queued; callers clear the focus-loss mark
    /// only then, so a throttled attempt stays pending for a later Idle or focus event.
    /// </summary>
    private bool ScheduleSurfaceRecovery(string reason)
    {
        if (!_surfaceRecoveryPolicy.Enabled ||
            _surfaceRecoveryQueued ||
            Volatile.Read(ref _pluginShutdownRequested) != 0)
        {
            return false;
        }

        // Reached only when nothing is queued, so calls rejected by the queued flag never update
        // the throttle's timestamp.
        if (!_surfaceRecoveryThrottle.ShouldRun(DateTime.UtcNow))
        {
            return false;
        }

        // The flag is set before queuing so that an event arriving before the callback runs cannot
        // queue a second recovery.
        _surfaceRecoveryQueued = true;
        try
        {
            Application.Instance.AsyncInvoke(() => BeginSurfaceRecovery(reason));
            return true;
        }
        catch (Exception ex)
        {
            _surfaceRecoveryQueued = false;
            IncidentSpool.AppendHostIncident("panel:surface-recovery", "warning", "Failed to schedule RhinoBanana panel surface recovery (" + reason + ").", ex);
            Rhino.RhinoApp.WriteLine("RhinoBanana panel: failed to schedule surface recovery (" + reason + "): " + ex.Message);
            return false;
        }
    }

    private void BeginSurfaceRecovery(string reason)
    {
        if (Volatile.Read(ref _pluginShutdownRequested) != 0)
        {
            _surfaceRecoveryQueued = false;
            return;
        }

        var webView = _webView;
        // No WebView means the panel was closed or disposed since this was queued; PanelShown
        // navigates again when it is shown.
        if (webView is null)
        {
            _surfaceRecoveryQueued = false;
            return;
        }

        // The WebView exists but has no page yet, so it navigates instead of redrawing; the flag
        // is cleared first because navigation queues nothing.
        if (!_hasNavigatedToWebUi)
        {
            _surfaceRecoveryQueued = false;
            NavigateToWebUi();
            return;
        }

        try
        {
            // The first half of the swap: the label replaces the WebView now, and a separate
            // queued callback puts the WebView back and invalidates it.
            Content = _fallbackLabel;
            Application.Instance.AsyncInvoke(() => CompleteSurfaceRecovery(webView, reason));
        }
        catch (Exception ex)
        {
            _surfaceRecoveryQueued = false;
            IncidentSpool.AppendHostIncident("panel:surface-recovery", "warning", "Failed during RhinoBanana panel surface recovery (" + reason + ").", ex);
            Rhino.RhinoApp.WriteLine("RhinoBanana panel: surface recovery failed (" + reason + "): " + ex.Message);
        }
    }

    private void CompleteSurfaceRecovery(WebView webView, string reason)
    {
        try
        {
            // The WebView may have been disposed or replaced between the two callbacks; in that
            // case only the flag is cleared.
            if (Volatile.Read(ref _pluginShutdownRequested) == 0 && ReferenceEquals(_webView, webView))
            {
                Content = webView;
                webView.Invalidate();
                DebugLogging.TryWriteLine("RhinoBanana panel: surface recovery completed (" + reason + ").");
            }
        }
        catch (Exception ex)
        {
            IncidentSpool.AppendHostIncident("panel:surface-recovery", "warning", "Failed completing RhinoBanana panel surface recovery (" + reason + ").", ex);
            Rhino.RhinoApp.WriteLine("RhinoBanana panel: failed completing surface recovery (" + reason + "): " + ex.Message);
        }
        finally
        {
            // Clears the flag on every outcome, so recovery can run again later.
            _surfaceRecoveryQueued = false;
        }
    }

    private void ApplyInitialPanelSize()
    {
        try
        {
            var settings = RhinoBananaPlugIn.Instance.Settings;
            // A one-time setting: when it is true the panel is sized to 480×720 once, then it is
            // set to false, so later shows keep whatever size the user chose.
            if (!settings.GetBool("panelDefaultSizePending", false))
            {
                return;
            }

            Size = DefaultPanelSize;
            settings.SetBool("panelDefaultSizePending", false);
        }
        catch (Exception ex)
        {
            IncidentSpool.AppendHostIncident("panel:layout", "warning", "Failed to apply initial RhinoBanana panel size.", ex);
            Rhino.RhinoApp.WriteLine("RhinoBanana panel: failed to set initial size: " + ex.Message);
        }
    }

    private bool EnsureWebViewCreatedAndAttached()
    {
        if (!_uiPolicy.EmbeddedPanelEnabled ||
            Volatile.Read(ref _pluginShutdownRequested) != 0)
        {
            Content = _fallbackLabel;
            return false;
        }

        if (_webView is null)
        {
            // The focus handlers are attached only when recovery is enabled, matching the
            // conditional removal in DisposeWebView.
            _webView = new WebView();
            if (_surfaceRecoveryPolicy.Enabled)
            {
                _webView.GotFocus += OnWebViewGotFocus;
                _webView.LostFocus += OnWebViewLostFocus;
            }
        }

        // Content is reassigned only when a different control is shown.
        if (!ReferenceEquals(Content, _webView))
        {
            Content = _webView;
        }

        return true;
    }

    private void DisposeWebView(string reason)
    {
        // The field is cleared before teardown so that queued recovery callbacks and the
        // ReferenceEquals check in CompleteSurfaceRecovery see the WebView as gone.
        var webView = _webView;
        _webView = null;
        _hasNavigatedToWebUi = false;
        _surfaceRecoveryState.Clear();

        if (webView is null)
        {
            return;
        }

        if (_surfaceRecoveryPolicy.Enabled)
        {
            try
            {
                webView.GotFocus -= OnWebViewGotFocus;
                webView.LostFocus -= OnWebViewLostFocus;
            }
            catch
            {
            }
        }

        try
        {
            // Detach the browser before asking Eto to destroy its control.
            if (!ReferenceEquals(Content, _fallbackLabel))
            {
                Content = _fallbackLabel;
            }
        }
        catch
        {
            // The panel may already be closing; disposal below remains best-effort.
        }

        try
        {
            // Unloads the web UI page before the control is disposed.
            webView.Url = new Uri("about:blank");
        }
        catch
        {
            // Ignore navigation failures during teardown.
        }

        try
        {
            webView.Dispose();
        }
        catch (Exception ex)
        {
            IncidentSpool.AppendHostIncident("panel:dispose", "warning", "Failed disposing RhinoBanana WebView (" + reason + ").", ex);
            Rhino.RhinoApp.WriteLine("RhinoBanana panel: failed disposing WebView (" + reason + "): " + ex.Message);
        }
    }
}

/// <summary>
/// Recovery is enabled only with the embedded panel on, a Rhino major version of at least 8, and a
/// platform name exactly equal to "Windows"; an unknown Rhino version resolves to 0, which disables
/// it.
/// </summary>
internal sealed record RhinoBananaPanelSurfaceRecoveryPolicy(bool Enabled)
{
    public static RhinoBananaPanelSurfaceRecoveryPolicy ResolveCurrent(RhinoHostUiPolicy hostUiPolicy)
        => Resolve(hostUiPolicy, Rhino.RhinoApp.Version?.Major ?? 0, RhinoHostPlatformInfo.GetPlatformName());

    public static RhinoBananaPanelSurfaceRecoveryPolicy Resolve(RhinoHostUiPolicy hostUiPolicy, int rhinoMajorVersion, string platformName)
        => new(
            Enabled: hostUiPolicy.EmbeddedPanelEnabled &&
                     rhinoMajorVersion >= 8 &&
                     string.Equals(platformName, "Windows", StringComparison.Ordinal));
}

/// <summary>
/// Allows one run per second, for example: last run at 10.0 s, then a call at 10.6 s returns false
/// without recording anything, and a call at 11.0 s returns true because 1 s is not below the
/// minimum, recording 11.0 s.
/// </summary>
internal sealed class PanelSurfaceRecoveryThrottle
{
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(1);
    private DateTime? _lastRunUtc;

    public bool ShouldRun(DateTime nowUtc)
    {
        if (_lastRunUtc is not null && nowUtc - _lastRunUtc.Value < MinimumInterval)
        {
            return false;
        }

        _lastRunUtc = nowUtc;
        return true;
    }
}

internal sealed class PanelSurfaceRecoveryState
{
    /// <summary>
    /// Set when the WebView loses focus and cleared once a recovery is queued or the WebView is
    /// disposed.
    /// </summary>
    private bool _pendingAfterFocusLoss;

    public void MarkFocusLost()
    {
        _pendingAfterFocusLoss = true;
    }

    public void Clear()
    {
        _pendingAfterFocusLoss = false;
    }

    public bool ShouldRecoverOnIdle(bool hostForeground)
        => hostForeground && _pendingAfterFocusLoss;

    public bool ShouldRecoverOnFocusGained()
        => _pendingAfterFocusLoss;
}
