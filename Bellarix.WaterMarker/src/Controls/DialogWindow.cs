/*
 * Provides a window whose default style is looked up by its own type, and whose template may
 * supply an element named MoveTrack that drags the window when pressed with the left mouse button.
 * OnApplyTemplate detaches the handler from the previous part before attaching it to the new one,
 * so reapplying a template leaves no stale subscriptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Bellarix.WaterMarker.Controls
{
    [TemplatePart(Name = MoveTrackName, Type = typeof(FrameworkElement))]
    public class DialogWindow : Window
    {
        private const string MoveTrackName = "MoveTrack";
        private FrameworkElement moveTrack;

        static DialogWindow()
        {
            // Without this override the window would keep the base Window style instead of its own
            // themed template.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogWindow),
                new FrameworkPropertyMetadata(typeof(DialogWindow)));
        }

        public override void OnApplyTemplate()
        {
            if (moveTrack != null)
            {
                moveTrack.MouseLeftButtonDown -= moveTrack_MouseLeftButtonDown;
            }

            base.OnApplyTemplate();

            moveTrack = (GetTemplateChild(MoveTrackName) as FrameworkElement);
            if (moveTrack != null)
            {
                moveTrack.MouseLeftButtonDown += moveTrack_MouseLeftButtonDown;
            }
        }

        void moveTrack_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
