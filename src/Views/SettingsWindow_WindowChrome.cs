/*
 * Handles the close and logout buttons and lets the user drag the owner window by the settings
 * panel. Dragging moves Owner, not this window; the owner's LocationChanged handler, added in
 * ShowDialog, then recenters the settings card over it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PigeonChat.Localization;

namespace PigeonChat.Views;

public partial class SettingsWindow
{
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SettingsPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || Owner == null)
        {
            return;
        }

        // Presses on scrollbars, text boxes, buttons, lists and toggles keep their normal behavior
        // and do not start a drag.
        if (e.OriginalSource is System.Windows.DependencyObject source &&
            (FindParent<System.Windows.Controls.Primitives.ScrollBar>(source) != null ||
                FindParent<System.Windows.Controls.ScrollViewer>(source) != null ||
                FindParent<System.Windows.Controls.TextBox>(source) != null ||
                FindParent<System.Windows.Controls.Primitives.ButtonBase>(source) != null ||
                FindParent<System.Windows.Controls.ListBox>(source) != null ||
                FindParent<System.Windows.Controls.Primitives.ToggleButton>(source) != null))
        {
            return;
        }

        // Screen coordinates are used because this window moves, through recentering, during the
        // drag.
        Point start = PointToScreen(e.GetPosition(this));
        MouseEventHandler? move = null;
        MouseButtonEventHandler? up = null;
        move = (s, me) =>
        {
            if (me.LeftButton != MouseButtonState.Pressed || Owner == null)
            {
                return;
            }

            Point now = PointToScreen(me.GetPosition(this));
            double deltaX = now.X - start.X;
            double deltaY = now.Y - start.Y;
            // Moves under half a unit on both axes are skipped without advancing start, so small
            // deltas add up until they pass the threshold.
            if (Math.Abs(deltaX) < 0.5 && Math.Abs(deltaY) < 0.5)
            {
                return;
            }

            start = now;
            Owner.Left += deltaX;
            Owner.Top += deltaY;
        };
        // Releasing the button removes both handlers and the capture, which ends the drag.
        up = (s, ue) =>
        {
            MouseMove -= move;
            MouseLeftButtonUp -= up;
            ReleaseMouseCapture();
        };
        MouseMove += move;
        MouseLeftButtonUp += up;
        // Mouse capture keeps move and up events arriving even when the pointer leaves the window.
        CaptureMouse();
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Listeners are notified before the window closes.
        LogoutRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }
}
