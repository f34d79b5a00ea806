// Stand-in of Silverlight's System.Windows.Controls: the controls the program uses, values stored and events raised; no layout or rendering.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class PresentationFrameworkCollection<T> : Collection<T>
    {
        internal Action<T> Added = _ => { };
        internal Action<T> Removed = _ => { };

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Added(item);
        }

        protected override void SetItem(int index, T item)
        {
            Removed(this[index]);
            base.SetItem(index, item);
            Added(item);
        }

        protected override void RemoveItem(int index)
        {
            var old = this[index];
            base.RemoveItem(index);
            Removed(old);
        }

        protected override void ClearItems()
        {
            var old = this.ToList();
            base.ClearItems();
            old.ForEach(Removed);
        }
    }

    public class UIElementCollection : PresentationFrameworkCollection<UIElement> { }
    public class ItemCollection : PresentationFrameworkCollection<object> { }
    public class RowDefinitionCollection : PresentationFrameworkCollection<RowDefinition> { }
    public class ColumnDefinitionCollection : PresentationFrameworkCollection<ColumnDefinition> { }

    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true));
        internal static Control focused;

        public ControlTemplate Template { get; set; }
        protected object DefaultStyleKey { get; set; }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public bool ApplyTemplate()
        {
            var template = templateRoot == null ? Template ?? (DefaultStyleKey is Type type ? XamlLoader.FindDefaultTemplate(type) : null) : null;
            templateRoot = template?.LoadContent() as UIElement;
            if (templateRoot == null)
            {
                return false;
            }
            templateRoot.parent = this;
            OnApplyTemplate();
            return true;
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            return (templateRoot as FrameworkElement)?.Names.TryGetValue(childName, out var named) == true ? named as DependencyObject : null;
        }

        public bool Focus()
        {
            if (focused != this)
            {
                var old = focused;
                focused = this;
                old?.RaiseFocus(false);
                RaiseFocus(true);
            }
            return true;
        }

        protected virtual void OnKeyDown(KeyEventArgs e) { }
        protected virtual void OnMouseLeftButtonUp(MouseButtonEventArgs e) { }

        internal void OnInput(RoutedEvent routedEvent, RoutedEventArgs e)
        {
            if (routedEvent == KeyDownEvent)
            {
                OnKeyDown((KeyEventArgs)e);
            }
            else if (routedEvent == MouseLeftButtonUpEvent)
            {
                OnMouseLeftButtonUp((MouseButtonEventArgs)e);
            }
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                DetachChild(content as UIElement);
                content = value;
                AttachChild(value as UIElement);
            }
        }

        internal override IEnumerable<UIElement> LogicalChildren => new[] { content as UIElement };
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get { return content; }
            set
            {
                DetachChild(content);
                content = value;
                AttachChild(value);
            }
        }

        internal override IEnumerable<UIElement> LogicalChildren => new[] { content };
    }

    // Shows its Content, or else what its ContentTemplate builds with the Content as DataContext.
    public class ContentPresenter : FrameworkElement
    {
        private UIElement built;

        public object Content { get; set; }
        public DataTemplate ContentTemplate { get; set; }
        internal override IEnumerable<UIElement> LogicalChildren => new[] { Content as UIElement ?? built };

        internal override void OnLoading()
        {
            if (!(Content is UIElement) && built == null && ContentTemplate != null)
            {
                built = ContentTemplate.LoadContent() as UIElement;
                if (built is FrameworkElement fe && !fe.HasLocalValue(DataContextProperty))
                {
                    fe.DataContext = Content;
                }
            }
        }
    }

    [ContentProperty("Children")]
    public abstract class Panel : FrameworkElement
    {
        protected Panel()
        {
            Children.Added = AttachChild;
            Children.Removed = DetachChild;
        }

        public UIElementCollection Children { get; } = new UIElementCollection();
        public Brush Background { get; set; }
        internal override IEnumerable<UIElement> LogicalChildren => Children;
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);

        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();

        public static void SetRow(FrameworkElement element, int value) => element.SetValue(RowProperty, value);
        public static int GetRow(FrameworkElement element) => (int)element.GetValue(RowProperty);
        public static void SetColumn(FrameworkElement element, int value) => element.SetValue(ColumnProperty, value);
        public static int GetColumn(FrameworkElement element) => (int)element.GetValue(ColumnProperty);
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class StackPanel : Panel { }
    public class Canvas : Panel { }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        private UIElement child;

        public UIElement Child
        {
            get { return child; }
            set
            {
                DetachChild(child);
                child = value;
                AttachChild(value);
            }
        }

        internal override IEnumerable<UIElement> LogicalChildren => new[] { child };
    }

    [ContentProperty("Inlines")]
    public class TextBlock : FrameworkElement
    {
        public InlineCollection Inlines { get; } = new InlineCollection();

        public string Text
        {
            get { return string.Concat(Inlines.Select(i => (i as Run)?.Text ?? "\n")); }
            set
            {
                Inlines.Clear();
                Inlines.Add(new Run { Text = value });
            }
        }
    }

    public class TextBox : Control
    {
        private string text = string.Empty;

        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? string.Empty;
                TextChanged?.Invoke(this, new TextChangedEventArgs { OriginalSource = this });
            }
        }

        public event TextChangedEventHandler TextChanged;
    }

    public sealed class PasswordBox : Control
    {
        private string password = string.Empty;

        public string Password
        {
            get { return password; }
            set
            {
                password = value ?? string.Empty;
                PasswordChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        public event RoutedEventHandler PasswordChanged;
    }

    public class Button : ButtonBase { }

    public class HyperlinkButton : ButtonBase
    {
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }

        // The address goes to the host's browser.
        protected override void OnClick()
        {
            base.OnClick();
            if (NavigateUri != null)
            {
                Launcher.Print("browser: " + NavigateUri.OriginalString);
            }
        }
    }

    public class CheckBox : ToggleButton { }
    public class Slider : RangeBase { }
    public class ProgressBar : RangeBase { }
    public class ScrollViewer : ContentControl { }
    public class ListBox : ItemsControl { }
    public class ItemsPresenter : FrameworkElement { }

    // Each item gets a container (a ContentPresenter unless it is an element), made again when the items change.
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private readonly List<UIElement> containers = new List<UIElement>();
        private IEnumerable itemsSource;
        private bool filling;

        public ItemsControl()
        {
            Items.Added = Items.Removed = _ =>
            {
                if (!filling)
                {
                    Generate();
                }
            };
        }

        public ItemCollection Items { get; } = new ItemCollection();
        public DataTemplate ItemTemplate { get; set; }
        internal override IEnumerable<UIElement> LogicalChildren => containers;

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged oldSource)
                {
                    oldSource.CollectionChanged -= SourceChanged;
                }
                itemsSource = value;
                if (value is INotifyCollectionChanged newSource)
                {
                    newSource.CollectionChanged += SourceChanged;
                }
                SourceChanged(null, null);
            }
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            filling = true;
            Items.Clear();
            foreach (var item in itemsSource ?? new object[0])
            {
                Items.Add(item);
            }
            filling = false;
            Generate();
        }

        private void Generate()
        {
            containers.ForEach(DetachChild);
            containers.Clear();
            foreach (var item in Items)
            {
                var container = item as UIElement ?? new ContentPresenter();
                PrepareContainerForItemOverride(container, item);
                containers.Add(container);
                AttachChild(container);
            }
        }

        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (element is ContentPresenter cp && cp != item)
            {
                cp.Content = item;
                cp.ContentTemplate = ItemTemplate;
                cp.DataContext = item;
            }
        }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    // The stand-in renderer plays a clip at once: MediaOpened, then MediaEnded; no stream gives MediaFailed.
    public class MediaElement : FrameworkElement
    {
        private Uri source;

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                Play(value != null);
            }
        }

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;

        public void SetSource(Stream stream) => Play(stream != null);

        private void Play(bool open)
        {
            var args = new RoutedEventArgs { OriginalSource = this };
            Dispatcher.BeginInvoke(() =>
            {
                if (!open)
                {
                    MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs(new ArgumentNullException("source")));
                    return;
                }
                Launcher.Print("media: played " + (source?.OriginalString ?? "stream"));
                MediaOpened?.Invoke(this, args);
                MediaEnded?.Invoke(this, args);
            });
        }
    }

    // Shown in a Popup, as in Silverlight; setting DialogResult closes it. Its template has the Overlay part.
    public class ChildWindow : ContentControl
    {
        private Popup popup;
        private bool? dialogResult;

        public ChildWindow()
        {
            Template = (ControlTemplate)XamlReader.Load("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><Grid x:Name='Overlay'/></ControlTemplate>");
        }

        public object Title { get; set; }

        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                dialogResult = value;
                Close();
            }
        }

        public event EventHandler Closed;
        public event EventHandler<ComponentModel.CancelEventArgs> Closing;

        public void Show()
        {
            if (popup == null)
            {
                popup = new Popup { IsChildWindow = true, Child = this, IsOpen = true };
                Launcher.Print("window opened: " + (Title ?? GetType().Name) + " -- " + TreeText());
                Focus();
            }
        }

        public void Close()
        {
            var args = new ComponentModel.CancelEventArgs();
            if (popup != null)
            {
                Closing?.Invoke(this, args);
            }
            if (popup == null || args.Cancel)
            {
                return;
            }
            popup.IsOpen = false;
            popup = null;
            Launcher.Print("window closed: " + (Title ?? GetType().Name));
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            if (Command?.CanExecute(CommandParameter) == true)
            {
                Command.Execute(CommandParameter);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnClick();
        }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    (value == true ? Checked : Unchecked)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public abstract class RangeBase : Control
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        public double Value { get; set; }
    }

    [ContentProperty("Child")]
    public sealed class Popup : FrameworkElement
    {
        internal static readonly List<Popup> Open = new List<Popup>();
        internal bool IsChildWindow;
        private UIElement child;
        private bool isOpen;

        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        public UIElement Child
        {
            get { return child; }
            set
            {
                child?.Unload();
                child = value;
                if (value != null)
                {
                    value.parent = this;
                    if (isOpen)
                    {
                        value.Load();
                    }
                }
            }
        }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value)
                {
                    return;
                }
                isOpen = value;
                if (value)
                {
                    Open.Add(this);
                    child?.Load();
                }
                else
                {
                    Open.Remove(this);
                    child?.Unload();
                }
                if (!IsChildWindow)
                {
                    Launcher.Print(value ? "popup opened: " + child?.TreeText() : "popup closed");
                }
                if (!value)
                {
                    Closed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler Closed;
    }
}

namespace System.Windows.Documents
{
    public abstract class Inline : DependencyObject { }

    [ContentProperty("Text")]
    public sealed class Run : Inline
    {
        public string Text { get; set; } = string.Empty;
    }

    public sealed class LineBreak : Inline { }

    public sealed class InlineCollection : System.Windows.Controls.PresentationFrameworkCollection<Inline> { }
}

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement { }

    public sealed class Rectangle : Shape { }
}
