// Stand-in for RhinoCommon (Rhino is not rebuilt here): dockable panels, registered and opened by type (no window is drawn).
using System.Collections.Concurrent;
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum PanelType
    {
        PerDoc,
    }

    public enum ShowPanelReason
    {
    }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);

        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);

        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        private static readonly ConcurrentDictionary<Type, string> Captions = new();

        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType)
        {
            if (iconAssembly.GetManifestResourceInfo(iconResourceId) == null)
            {
                throw new ArgumentException($"Icon resource '{iconResourceId}' not found in {iconAssembly.GetName().Name}.", nameof(iconResourceId));
            }

            Captions[type] = caption;
        }

        /// <summary>Checks that the panel is registered; the stand-in has no window to draw it in, so the Eto control is not built.</summary>
        public static void OpenPanel(Type panelType)
        {
            if (!Captions.ContainsKey(panelType))
            {
                throw new ArgumentException($"Panel {panelType.FullName} is not registered.", nameof(panelType));
            }
        }
    }
}
