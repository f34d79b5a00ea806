// Stand-in of Silverlight's System.Windows.Input (mouse and key event arguments, keys); ICommand is net48's own.
namespace System.Windows.Input
{
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public enum Key { None, Tab, Enter, Escape, Space, Left, Up, Right, Down, Unknown = 255 }

    public class MouseEventArgs : RoutedEventArgs
    {
        public Point Position { get; set; }
        /// <summary>
        /// Ignores relativeTo, unlike Silverlight, which gives the point relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => Position;
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; set; }
        public bool Handled { get; set; }
    }
}
