// Stand-in of Silverlight's System.Windows value types, enums, ResourceDictionary and attributes (and ClosingEventArgs, DesignerProperties).
using System.Collections.Generic;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum TextAlignment { Center, Left, Right, Justify }
    public enum GridUnitType { Auto, Pixel, Star }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        /// <summary>
        /// Negative width or height is accepted here, unlike Silverlight's Rect, which throws
        /// ArgumentException.
        /// </summary>
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public Rect(Point location, Size size) : this(location.X, location.Y, size.Width, size.Height) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Contains(Point p) => p.X >= X && p.X <= X + Width && p.Y >= Y && p.Y <= Y + Height;
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public struct Duration
    {
        private readonly TimeSpan? timeSpan;
        public Duration(TimeSpan timeSpan) { this.timeSpan = timeSpan; }
        public static Duration Automatic => new Duration();
        public bool HasTimeSpan => timeSpan.HasValue;
        public TimeSpan TimeSpan => timeSpan ?? throw new InvalidOperationException();
    }

    public class PropertyPath
    {
        public PropertyPath(object parameter) { Path = parameter; }
        internal object Path { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { return key != null && TryGetValue(key, out var value) ? value : null; }
            set { base[key] = value; }
        }
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace System.ComponentModel
{
    public class ClosingEventArgs : CancelEventArgs
    {
        public ClosingEventArgs(bool isCancelable) { IsCancelable = isCancelable; }
        public bool IsCancelable { get; }
    }

    public static class DesignerProperties
    {
        /// <summary>
        /// Always false here, unlike Silverlight, where it is true while running inside a design
        /// tool.
        /// </summary>
        public static bool IsInDesignTool => false;
    }
}

namespace System.Windows.Ink
{
    /// <summary>
    /// Empty, without the StylusPoints and DrawingAttributes of Silverlight's Stroke.
    /// </summary>
    public class Stroke { }
}
