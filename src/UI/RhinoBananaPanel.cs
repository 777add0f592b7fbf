using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace RhinoBanana.UI;

[System.Runtime.InteropServices.Guid("E24F0C34-96F0-4B95-A5B9-CCEA5D775E3C")]
public sealed class RhinoBananaPanel : Panel, IPanel
{
    private static readonly Size DefaultPanelSize = new(480, 720);
    private readonly WebView _webView;
    private readonly Label _fallbackLabel;
    /// <summary>
    /// Fixed to true in the constructor, so the label-only branch runs only if this is changed.
    /// </summary>
    private readonly bool _useEmbeddedWebView;
    private bool _hasNavigatedToWebUi;

    public RhinoBananaPanel()
    {
        _useEmbeddedWebView = true;

        _fallbackLabel = new Label
        {
            Text = "RhinoBanana: Open the UI in your default browser using the RhinoBanana command.",
            Wrap = WrapMode.Word
        };

        if (_useEmbeddedWebView)
        {
            _webView = new WebView();
            Content = _webView;
        }
        else
        {
            Content = _fallbackLabel;
        }

        // Navigating here covers the first construction; PanelShown retries when this failed or
        // the panel was recreated.
        NavigateToWebUi();
    }

    private void NavigateToWebUi()
    {
        // Label mode still starts the server so the label can show the URL to open.
        if (!_useEmbeddedWebView || _webView is null)
        {
            // Fallback mode – show instructions, let the user open the browser manually
            try
            {
                var (_, baseUrl) = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();
                _fallbackLabel.Text =
                    "RhinoBanana: Open the UI in your default browser using the RhinoBanana command.\n\n" +
                    baseUrl;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("RhinoBanana panel: " + ex.Message);
                _fallbackLabel.Text =
                    "RhinoBanana: Unable to load the Web UI.\n\n" + ex.Message;
            }

            return;
        }

        try
        {
            // Start the Web UI server and get its base URL
            var (_, baseUrl) = RhinoBananaPlugIn.Instance.GetOrStartWebUiServer();

            // Add a cache-buster so that Rhino's WebView doesn't reuse
            // a previously cached index.html that may not include script tags.
            var urlWithBuster = $"{baseUrl}?v={DateTime.UtcNow.Ticks}";

            // Always restore the WebView as the content once the server is up
            if (!ReferenceEquals(Content, _webView))
            {
                Content = _webView;
            }

            _webView.Url = new Uri(urlWithBuster);
            // Set only after a successful navigation so PanelShown does not reload the page on
            // every show.
            _hasNavigatedToWebUi = true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("RhinoBanana panel: " + ex.Message);
            _fallbackLabel.Text =
                "RhinoBanana: Unable to load the Web UI.\n\n" + ex.Message;

            // Fall back to the label if something goes wrong
            Content = _fallbackLabel;
            // Cleared so the next PanelShown retries navigation instead of leaving the error label
            // up.
            _hasNavigatedToWebUi = false;
        }
    }

    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        ApplyInitialPanelSize();

        // If the Rhino panel instance was recreated (the user closed the
        // old panel instance and re-opened the panel), the embedded WebView
        // might not be navigated to the server URL yet. Ensure we navigate
        // when the panel becomes visible to avoid a blank panel.
        if (_hasNavigatedToWebUi)
        {
            return;
        }

        NavigateToWebUi();
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
        // No-op
    }

    public void PanelClosing(uint documentSerialNumber, bool onClose)
    {
        // No-op
    }

    /// <summary>
    /// Applies the default size once: the pending flag is cleared after use, so later user resizing
    /// is kept.
    /// </summary>
    private void ApplyInitialPanelSize()
    {
        try
        {
            var settings = RhinoBananaPlugIn.Instance.Settings;
            if (!settings.GetBool("panelDefaultSizePending", false))
            {
                return;
            }

            Size = DefaultPanelSize;
            settings.SetBool("panelDefaultSizePending", false);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("RhinoBanana panel: failed to set initial size: " + ex.Message);
        }
    }
}
