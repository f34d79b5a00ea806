// Stand-in of Silverlight's UIElement and FrameworkElement: element tree, Loaded when rooted and Unloaded when removed, names, resources; no layout.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class RoutedEvent
    {
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public ExceptionRoutedEventArgs(Exception error) { ErrorException = error; }
        public Exception ErrorException { get; }
    }

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; internal set; }
        public Size PreviousSize { get; internal set; }
    }

    public abstract class UIElement : DependencyObject
    {
        public static readonly RoutedEvent MouseLeftButtonDownEvent = new RoutedEvent();
        public static readonly RoutedEvent MouseLeftButtonUpEvent = new RoutedEvent();
        public static readonly RoutedEvent KeyDownEvent = new RoutedEvent();
        internal DependencyObject parent;
        internal UIElement templateRoot;

        /// <summary>
        /// These are plain properties here, with no VisibilityProperty, OpacityProperty or
        /// ClipProperty behind them as Silverlight has.
        /// </summary>
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public Geometry Clip { get; set; }
        internal bool IsLoaded { get; private set; }

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event KeyEventHandler KeyDown;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        readonly List<Tuple<RoutedEvent, Delegate, bool>> handlers = new List<Tuple<RoutedEvent, Delegate, bool>>();

        public void AddHandler(RoutedEvent routedEvent, Delegate handler, bool handledEventsToo) => handlers.Add(Tuple.Create(routedEvent, handler, handledEventsToo));

        public void RemoveHandler(RoutedEvent routedEvent, Delegate handler) => handlers.RemoveAll(h => h.Item1 == routedEvent && h.Item2 == handler);

        // Input (no device here: Launcher.Press and Launcher.Click raise it): the event bubbles from
        // this element up its parents: the event, the control's On method, then the added handlers.
        internal void RaiseInput(RoutedEvent routedEvent, RoutedEventArgs e, Func<bool> handled)
        {
            e.OriginalSource = this;
            for (var element = this; element != null; element = element.parent as UIElement)
            {
                if (!handled())
                {
                    if (routedEvent == KeyDownEvent)
                    {
                        element.KeyDown?.Invoke(element, (KeyEventArgs)e);
                    }
                    else
                    {
                        (routedEvent == MouseLeftButtonDownEvent ? element.MouseLeftButtonDown : element.MouseLeftButtonUp)?.Invoke(element, (MouseButtonEventArgs)e);
                    }
                    (element as Control)?.OnInput(routedEvent, e);
                }
                foreach (var h in element.handlers.Where(h => h.Item1 == routedEvent && (h.Item3 || !handled())).ToList())
                {
                    h.Item2.DynamicInvoke(element, e);
                }
            }
        }

        internal void RaiseFocus(bool got)
        {
            (got ? GotFocus : LostFocus)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        // Children in the tree: the template root, then the logical children.
        internal virtual IEnumerable<UIElement> LogicalChildren => Enumerable.Empty<UIElement>();

        internal List<UIElement> TreeChildren() => new[] { templateRoot }.Concat(LogicalChildren).Where(c => c != null).Distinct().ToList();

        internal void AttachChild(UIElement child)
        {
            if (child == null)
            {
                return;
            }
            child.parent = this;
            if (IsLoaded)
            {
                child.Load();
            }
        }

        internal void DetachChild(UIElement child)
        {
            if (child != null && child.parent == this)
            {
                child.parent = null;
                child.Unload();
            }
        }

        internal void Load()
        {
            if (IsLoaded)
            {
                return;
            }
            IsLoaded = true;
            (this as Control)?.ApplyTemplate();
            OnLoading();
            foreach (var child in TreeChildren())
            {
                child.parent = child.parent ?? this;
                child.Load();
            }
            (this as FrameworkElement)?.RaiseLoaded();
        }

        internal virtual void OnLoading() { }

        internal void Unload()
        {
            if (!IsLoaded)
            {
                return;
            }
            IsLoaded = false;
            if (Control.focused == this)
            {
                Control.focused = null;
            }
            foreach (var child in TreeChildren())
            {
                child.Unload();
            }
            (this as FrameworkElement)?.RaiseUnloaded();
        }

        // The Text of the TextBlocks in this tree, for what the launcher prints.
        internal string TreeText() => string.Join(" | ", Texts().Where(t => t.Length > 0));

        private IEnumerable<string> Texts() => Visibility == Visibility.Collapsed ? Enumerable.Empty<string>() : new[] { ((this as TextBlock)?.Text ?? "").Replace('\n', ' ').Trim() }.Concat(TreeChildren().SelectMany(c => c.Texts()));
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), null);
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        internal Dictionary<string, object> Names = new Dictionary<string, object>();

        public string Name { get; set; }
        public DependencyObject Parent => parent;

        public object DataContext
        {
            get { return HasLocalValue(DataContextProperty) ? GetValue(DataContextProperty) : (parent as FrameworkElement)?.DataContext; }
            set { SetValue(DataContextProperty, value); }
        }

        public double Width { get; set; } = double.NaN;

        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        /// <summary>
        /// With no layout, the actual size is the set Width or Height, or 0 when unset.
        /// Silverlight's layout would measure the size instead.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;

        internal void RaiseLoaded() => Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        internal void RaiseUnloaded() => Unloaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });

        public object FindName(string name)
        {
            for (DependencyObject e = this; e != null; e = (e as FrameworkElement)?.parent)
            {
                if (e is FrameworkElement fe && fe.Names.TryGetValue(name, out var found))
                {
                    return found;
                }
            }
            return null;
        }

        public virtual void OnApplyTemplate() { }
    }
}
