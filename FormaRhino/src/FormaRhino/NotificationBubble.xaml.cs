/*
 * Code-behind for a notification bubble. Its buttons take the FormaNotification from their data
 * context and either remove it from the shared view model or show it.
 */
using System.Windows;
using System.Windows.Controls;

namespace FormaRhino
{
    /// <summary>
    /// Interaction logic for NotificationBubble.xaml
    /// </summary>
    public partial class NotificationBubble : UserControl
    {
        public NotificationBubble()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Removes by Id through the shared MainVM instance, not by reference; nothing happens if
        /// the sender is not a Button or its data context is not a notification.
        /// </summary>
        private void NotificationDismiss_Click(object sender, RoutedEventArgs e)
        {
            Button element = sender as Button;
            if (element != null)
            {
                FormaNotification notification = element.DataContext as FormaNotification;
                if (notification != null)
                {
                    MainVM.Instance.RemoveNotification(notification.Id);
                }
            }
        }

        /// <summary>
        /// Delegates entirely to the notification's own Show method.
        /// </summary>
        private void NotificationShow_Click(object sender, RoutedEventArgs e)
        {
            Button element = sender as Button;
            if (element != null)
            {
                FormaNotification notification = element.DataContext as FormaNotification;
                if (notification != null)
                {
                    notification.Show();
                }
            }
        }
    }
}
