// Stand-in of Silverlight's navigation (Frame, Page, NavigationService, UriMapper): maps an address to a page's .xaml and shows the page.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Navigation;

namespace System.Windows.Navigation
{
    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);

    public sealed class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; }
        public Uri Uri { get; }
    }

    public sealed class NavigatingCancelEventArgs : CancelEventArgs
    {
        public NavigatingCancelEventArgs(Uri uri) { Uri = uri; }

        public Uri Uri { get; }
    }

    /// <summary>
    /// There is no journal here. Unlike Silverlight's NavigationService, this one has no GoBack,
    /// GoForward, Refresh or StopLoading, and Source cannot be set.
    /// </summary>
    public sealed class NavigationService
    {
        private readonly System.Windows.Controls.Frame frame;

        internal NavigationService(System.Windows.Controls.Frame frame) { this.frame = frame; }

        public Uri Source => frame.Source;
        public Uri CurrentSource => frame.CurrentSource;

        public bool Navigate(Uri source) => frame.Navigate(source);
    }

    public abstract class UriMapperBase : DependencyObject
    {
        public abstract Uri MapUri(Uri uri);
    }

    [ContentProperty("UriMappings")]
    public sealed class UriMapper : UriMapperBase
    {
        public Collection<UriMapping> UriMappings { get; } = new Collection<UriMapping>();

        public override Uri MapUri(Uri uri) => UriMappings.Select(m => m.MapUri(uri)).FirstOrDefault(u => u != null) ?? uri;
    }

    // Uri is a pattern such as "/{folder}/{page}"; each {name} takes one segment, whose value replaces {name} in MappedUri.
    public sealed class UriMapping
    {
        public Uri Uri { get; set; }
        public Uri MappedUri { get; set; }

        public Uri MapUri(Uri uri)
        {
            var text = uri.OriginalString;
            var query = text.Contains('?') ? text.Substring(text.IndexOf('?')) : "";
            var path = text.Substring(0, text.Length - query.Length).Trim('/').Split('/');
            var pattern = Uri.OriginalString.Trim('/').Split('/');
            if (path.Length != pattern.Length)
            {
                return null;
            }
            var mapped = MappedUri.OriginalString;
            for (int i = 0; i < path.Length; i++)
            {
                if (pattern[i].StartsWith("{") && pattern[i].EndsWith("}") && path[i].Length > 0)
                {
                    mapped = mapped.Replace(pattern[i], path[i]);
                }
                else if (!string.Equals(pattern[i], path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            if (query.Length > 0)
            {
                mapped += (mapped.Contains('?') ? "&" : "?") + query.Substring(1);
            }
            return new Uri(mapped, mapped.StartsWith("/") ? UriKind.Relative : UriKind.RelativeOrAbsolute);
        }
    }
}

namespace System.Windows.Controls
{
    public class Frame : ContentControl
    {
        private Uri source;

        public Frame()
        {
            NavigationService = new NavigationService(this);
            Loaded += (s, e) =>
            {
                if (source != null && CurrentSource == null)
                {
                    Navigate(source);
                }
            };
        }

        internal NavigationService NavigationService { get; }
        public UriMapperBase UriMapper { get; set; }
        public Uri CurrentSource { get; private set; }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value = value == null ? null : Relative(value);
                if (IsLoaded && value != null)
                {
                    Navigate(value);
                }
            }
        }

        public event NavigatedEventHandler Navigated;
        public event NavigatingCancelEventHandler Navigating;

        // Like Silverlight's, the navigation completes asynchronously (on the UI thread's queue).
        public bool Navigate(Uri uri)
        {
            uri = Relative(uri);
            Dispatcher.BeginInvoke(() => DoNavigate(uri));
            return true;
        }

        // Under Mono "/a/b" given as RelativeOrAbsolute becomes a file: URI; addresses here are relative.
        internal static Uri Relative(Uri uri) => uri.IsAbsoluteUri && uri.OriginalString.StartsWith("/") ? new Uri(uri.OriginalString, UriKind.Relative) : uri;

        private void DoNavigate(Uri uri)
        {
            var navigating = new NavigatingCancelEventArgs(uri);
            Navigating?.Invoke(this, navigating);
            var oldPage = Content as Page;
            if (!navigating.Cancel)
            {
                oldPage?.OnNavigatingFrom(navigating);
            }
            if (navigating.Cancel)
            {
                return;
            }
            Page page;
            try
            {
                var mapped = UriMapper?.MapUri(uri) ?? uri;
                var path = mapped.OriginalString.Split('?')[0];
                var type = XamlLoader.GetComponentType(new Uri(path, UriKind.Relative))
                           ?? throw new InvalidOperationException("No page for " + path);
                page = (Page)Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                Launcher.Print("navigation failed: " + uri.OriginalString);
                // A failed navigation throws on the dispatcher. Silverlight's Frame first raises
                // NavigationFailed, an event this stub lacks.
                throw;
            }
            var args = new NavigationEventArgs(page, uri);
            page.NavigationService = NavigationService;
            source = uri;
            CurrentSource = uri;
            Launcher.Print("navigate: " + uri.OriginalString);
            Content = page;
            Navigated?.Invoke(this, args);
            page.OnNavigatedTo(args);
        }
    }

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        /// <summary>
        /// Unlike Silverlight's Page, this one has no OnNavigatedFrom, NavigationContext or Title.
        /// So the page left behind is never told it was left, and a page cannot read its query
        /// string through NavigationContext.
        /// </summary>
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
    }
}
