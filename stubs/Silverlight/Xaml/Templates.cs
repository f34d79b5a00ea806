// Stand-in of Silverlight's templates, styles and XamlReader: a template keeps its XAML and builds a fresh tree per LoadContent.
using System.Collections.Generic;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Windows
{
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal XElement Xml;
        internal object Component;

        public DependencyObject LoadContent() => XamlLoader.Build(Xml, Component) as DependencyObject;
    }

    public class DataTemplate : FrameworkTemplate
    {
    }

    [ContentProperty("Setters")]
    public class Style : DependencyObject
    {
        public Type TargetType { get; set; }
        public List<Setter> Setters { get; } = new List<Setter>();
    }

    public class Setter : DependencyObject
    {
        /// <summary>
        /// The property is a name here, whereas Silverlight's Setter.Property is a
        /// DependencyProperty.
        /// </summary>
        public string Property { get; set; }
        public object Value { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }
}

namespace System.Windows.Markup
{
    public static class XamlReader
    {
        public static object Load(string xaml) => XamlLoader.Parse(xaml);
    }
}
