/*
 * A WPF control whose only state is the IsWaiting dependency property, which defaults to false.
 */
using System.Windows;

namespace Bellarix.WaterMarker.Controls
{
    public class Waiter : System.Windows.Controls.Control
    {
        static Waiter()
        {
            // Makes WPF look up the default style and template by the Waiter type rather than by
            // the base Control.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Waiter), new FrameworkPropertyMetadata(typeof(Waiter)));
        }

        public static readonly DependencyProperty IsWaitingProperty =
            DependencyProperty.Register("IsWaiting", typeof(bool), typeof(Waiter),
            new UIPropertyMetadata(false));

        public bool IsWaiting
        {
            get { return (bool)this.GetValue(IsWaitingProperty); }
            set { this.SetValue(IsWaitingProperty, value); }
        }
    }
}
