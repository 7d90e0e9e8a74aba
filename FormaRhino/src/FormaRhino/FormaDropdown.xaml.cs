/*
 * Code-behind for a dropdown control. It exposes its items, item template, selected item, title
 * and open state as WPF dependency properties, so its markup and its users can bind to them.
 * Beyond registering these and loading the markup, the code holds no logic.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;


namespace FormaRhino
{
    public partial class FormaDropdown : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(FormaDropdown));

        /// <summary>
        /// Bindings and styles set the value through SetValue directly, not through this wrapper,
        /// so logic added to a setter here would not run for them.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(FormaDropdown));

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so SelectedItem binds one-way unless a binding sets
        /// Mode=TwoWay. Defaults are null here and false for IsOpen.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(FormaDropdown));

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(FormaDropdown));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(FormaDropdown));

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }
        public FormaDropdown()
        {
            InitializeComponent();
        }
    }
}
