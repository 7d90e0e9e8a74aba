// Stand-in for the CAD host's panels and message dialogs (RhinoCommon).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.PlugIns;
using Rhino.UI.ObjectProperties;

namespace Rhino.UI
{
    /// <summary>
    /// Keeps registered panel types and the open panel ids. Plug-in panels (WPF) are never
    /// constructed, so GetPanels finds none for them; the host's own properties panel is a plain
    /// object and is found while open.
    /// </summary>
    public static class Panels
    {
        static readonly Dictionary<Guid, object> registered = new Dictionary<Guid, object>();
        static readonly List<Guid> open = new List<Guid>();
        static readonly Dictionary<Guid, Guid> siblings = new Dictionary<Guid, Guid>();

        static Panels() { registered[typeof(PropertiesEditorPanel).GUID] = new PropertiesEditorPanel(); }

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
        {
            lock (open)
                registered[panelType.GUID] = null;
        }

        public static void OpenPanel(Guid panelId)
        {
            lock (open)
                if (registered.ContainsKey(panelId) && !open.Contains(panelId))
                    open.Add(panelId);
        }

        /// <summary>Opens the panel docked with an open sibling; false when either is missing.</summary>
        public static bool OpenPanelAsSibling(Guid panelId, Guid siblingPanelId, bool makeSelectedPanel)
        {
            lock (open)
            {
                if (!registered.ContainsKey(panelId) || !open.Contains(siblingPanelId))
                    return false;
                OpenPanel(panelId);
                siblings[panelId] = siblingPanelId;
                return true;
            }
        }

        public static void ClosePanel(Guid panelId)
        {
            lock (open)
            {
                open.Remove(panelId);
                siblings.Remove(panelId);
            }
        }

        public static Guid[] GetOpenPanelIds()
        {
            lock (open)
                return open.ToArray();
        }

        public static object[] GetPanels(Guid panelId, RhinoDoc doc)
        {
            lock (open)
                return open.Contains(panelId) && registered[panelId] is object p ? new[] { p } : new object[0];
        }

        public static T GetPanel<T>(RhinoDoc doc) where T : class => GetPanels(typeof(T).GUID, doc).OfType<T>().FirstOrDefault();

        // The host's part: what a test asks about registration and docking.
        public static bool IsPanelRegistered(Guid panelId)
        {
            lock (open)
                return registered.ContainsKey(panelId);
        }

        /// <summary>The panel that panelId was opened beside, or Guid.Empty.</summary>
        public static Guid SiblingOf(Guid panelId)
        {
            lock (open)
                return siblings.TryGetValue(panelId, out var s) ? s : Guid.Empty;
        }
    }

    public enum ShowMessageButton { OK, OKCancel, YesNo, YesNoCancel }

    public enum ShowMessageIcon { None, Error, Warning, Information, Question }

    public enum ShowMessageResult { None, OK, Cancel, Yes, No }

    public static class Dialogs
    {
        // The host's part: the answer the user gives (set by a caller) and the last question asked.
        public static ShowMessageResult Answer { get; set; } = ShowMessageResult.Yes;
        public static string LastMessage { get; private set; }

        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            LastMessage = message;
            return Answer;
        }
    }
}

namespace Rhino.UI.ObjectProperties
{
    /// <summary>The host's object properties panel.</summary>
    [System.Runtime.InteropServices.Guid("3A1B7C52-9E4D-4F06-8B21-6C5D0E7F9A13")]
    public class PropertiesEditorPanel { }
}
