// Stand-in of Silverlight's Application, Deployment, out-of-browser Window, NotificationWindow, Interop host and HTML bridge.
using System.ComponentModel;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class StartupEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        private UIElement rootVisual;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; internal set; }
        public bool IsRunningOutOfBrowser { get; internal set; }
        public Window MainWindow { get; } = new Window();
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public SilverlightHost Host { get; } = new SilverlightHost();

        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                rootVisual = value;
                value?.Load();
            }
        }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }

        internal void RaiseStartup() => Startup?.Invoke(this, new StartupEventArgs());

        internal void RaiseExit() => Exit?.Invoke(this, EventArgs.Empty);

        internal static void ReportUnhandled(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e, false);
            Current?.UnhandledException?.Invoke(Current, args);
            Launcher.Print(args.Handled ? "handled error: " + e.GetBaseException().Message : "unhandled error: " + e);
        }
    }

    public sealed class Deployment : DependencyObject
    {
        private static Deployment current = new Deployment();
        private readonly Dispatcher dispatcher = new Dispatcher();

        public static Deployment Current => current;
        public new Dispatcher Dispatcher => dispatcher;

        internal static void Reset() => current = new Deployment();
    }

    public sealed class Window : DependencyObject
    {
        public double Width { get; set; } = 1280;
        public double Height { get; set; } = 720;
        internal bool IsClosed { get; private set; }

        public FrameworkElement Content => Application.Current?.RootVisual as FrameworkElement;

        public event EventHandler<ClosingEventArgs> Closing;

        public void Close()
        {
            if (IsClosed)
            {
                return;
            }
            var args = new ClosingEventArgs(true);
            Closing?.Invoke(this, args);
            if (args.Cancel)
            {
                Launcher.Print("main window close cancelled");
                return;
            }
            IsClosed = true;
            Launcher.Print("main window closed");
            Dispatcher.Stop();
        }
    }

    public sealed class NotificationWindow : DependencyObject
    {
        private Timer timer;
        private bool shown;

        public double Width { get; set; }
        public double Height { get; set; }
        public FrameworkElement Content { get; set; }

        public event EventHandler Closed;

        public void Show(int durationInMilliseconds)
        {
            var dispatcher = Dispatcher;
            shown = true;
            Content?.Load();
            Launcher.Print("notification: " + Content?.TreeText());
            timer = new Timer(_ => dispatcher.BeginInvoke(Close), null, durationInMilliseconds, Timeout.Infinite);
        }

        public void Close()
        {
            if (!shown)
            {
                return;
            }
            timer?.Dispose();
            shown = false;
            Content?.Unload();
            Launcher.Print("notification closed");
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Uri Source { get; internal set; }
        public Content Content { get; } = new Content();
    }

    public class Content
    {
        private bool isFullScreen;

        public bool IsFullScreen
        {
            get { return isFullScreen; }
            set
            {
                if (isFullScreen != value)
                {
                    isFullScreen = value;
                    Launcher.Print("full screen: " + (value ? "on" : "off"));
                }
            }
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static bool IsEnabled => false;
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public sealed class HtmlWindow
    {
        public object Eval(string code)
        {
            throw new InvalidOperationException("The HTML bridge is not enabled out of browser.");
        }
    }
}
