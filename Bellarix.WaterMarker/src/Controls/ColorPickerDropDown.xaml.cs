/*
 * Holds a colour in SelectedColor, a dependency property that starts as black and binds two-way by
 * default, and turns each change of that value into a bubbling SelectedColorChanged routed event,
 * so ancestors can react to a new colour without binding to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bellarix.WaterMarker.Controls
{
    /// <summary>
    /// Shows the selected colour and opens a ColorPickerControl in a drop-down to change it.
    /// </summary>
    public partial class ColorPickerDropDown : UserControl
    {
        public ColorPickerDropDown()
        {
            InitializeComponent();
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorPickerDropDown),
                new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        /// <summary>
        /// WPF calls this only when the effective value really changes, so setting the same colour
        /// again raises no event. The event carries neither the old nor the new colour, so handlers
        /// read SelectedColor themselves.
        /// </summary>
        private static void OnSelectedColorChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ColorPickerDropDown dropDown = target as ColorPickerDropDown;
            if (dropDown != null)
            {
                dropDown.RaiseEvent(new RoutedEventArgs(SelectedColorChangedEvent));
            }
        }

        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedColorChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColorPickerDropDown));

        public event RoutedEventHandler SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }
    }
}
