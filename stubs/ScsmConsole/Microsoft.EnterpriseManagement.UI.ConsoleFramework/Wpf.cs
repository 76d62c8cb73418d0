// Stands in for the SCSM console framework's WPF controls (Microsoft.EnterpriseManagement.ConsoleFramework.Wpf): a
// button with a drop-down menu, and the menu item with an image that fills it.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Microsoft.EnterpriseManagement.ConsoleFramework.Wpf
{
    /// <summary>
    /// A button whose content raises <see cref="ButtonClick"/> and whose arrow opens <see cref="DropDownMenu"/>, a
    /// context menu over <see cref="ItemsSource"/>.
    /// </summary>
    public class SplitButton : ContentControl
    {
        public static readonly RoutedEvent ButtonClickEvent =
            EventManager.RegisterRoutedEvent("ButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SplitButton));

        public static readonly DependencyProperty IsDropdownOpenProperty =
            DependencyProperty.Register("IsDropdownOpen", typeof(bool), typeof(SplitButton), new PropertyMetadata(false, OnIsDropdownOpenChanged));

        public SplitButton()
        {
            DropDownMenu = new ContextMenu { PlacementTarget = this, Placement = PlacementMode.Bottom };
            DropDownMenu.Closed += (sender, e) => IsDropdownOpen = false;
            MouseLeftButtonUp += (sender, e) => RaiseEvent(new RoutedEventArgs(ButtonClickEvent, this));
        }

        public event RoutedEventHandler ButtonClick
        {
            add { AddHandler(ButtonClickEvent, value); }
            remove { RemoveHandler(ButtonClickEvent, value); }
        }

        public ContextMenu DropDownMenu { get; }

        public bool IsDropdownOpen
        {
            get { return (bool)GetValue(IsDropdownOpenProperty); }
            set { SetValue(IsDropdownOpenProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return DropDownMenu.ItemsSource; }
            set { DropDownMenu.ItemsSource = value; }
        }

        private static void OnIsDropdownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SplitButton)d).DropDownMenu.IsOpen = (bool)e.NewValue;
        }
    }

    public class ConsoleMenuItem : MenuItem
    {
        /// <summary>The image shown as the item's icon.</summary>
        public ImageSource ImageSource
        {
            get { return (Icon as Image)?.Source; }
            set { Icon = value == null ? null : new Image { Source = value, Width = 16, Height = 16 }; }
        }
    }
}
