using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PigeonChat.Views;

/// <summary>
/// Common base of the app's windows: dragging from a custom title strip, closing from a window's
/// own close button, and finding the element a click landed in.
/// </summary>
public class BaseWindow : Window
{
    /// <summary>
    /// Drag handler for a title strip (MouseDown or MouseLeftButtonDown in XAML). Only the left
    /// button drags, because DragMove throws when it is not pressed.
    /// </summary>
    protected virtual void MoveWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Close-button form of Close. No DialogResult is set, so a dialog closed this way returns
    /// false from ShowDialog and its caller reads no result.
    /// </summary>
    protected void Close(object sender, RoutedEventArgs? e) => Close();

    /// <summary>
    /// The element itself or its nearest ancestor of type T, or null. Visuals walk the visual tree;
    /// content elements such as a Run fall back to the logical tree.
    /// </summary>
    protected static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (DependencyObject? current = child; current is not null;
             current = current is Visual or Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            if (current is T typed)
                return typed;
        }

        return null;
    }
}
