// Stand-in for the CAD host's notification center (RhinoCommon).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Rhino.Runtime.Notifications
{
    public enum ButtonType { Confirm, Cancel, Alternate }

    public static class NotificationCenter
    {
        public static ObservableCollection<Notification> Notifications { get; } = new ObservableCollection<Notification>();
    }

    public class Notification : INotifyPropertyChanged
    {
        public enum Severity { Informational, Message, Warning, Error }

        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title { get; set; }
        public string Message { get; set; }
        public string Description { get; set; }
        public Severity SeverityLevel { get; set; }
        public string ConfirmButtonTitle { get; set; }
        public string CancelButtonTitle { get; set; }
        /// <summary>Called with the button the user clicked.</summary>
        public Action<ButtonType> ButtonClicked { get; set; }

        /// <summary>Changes each time the notification is shown or hidden as a modal.</summary>
        public Guid ShowEventId { get; private set; }

        /// <summary>A caller's own key/value pairs; null for a key never set.</summary>
        public string this[string key]
        {
            get => values.TryGetValue(key, out var v) ? v : null;
            set => values[key] = value;
        }

        public void ShowModal() => NewShowEvent();

        public void HideModal() => NewShowEvent();

        void NewShowEvent()
        {
            ShowEventId = Guid.NewGuid();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowEventId)));
        }
    }
}
