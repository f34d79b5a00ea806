// Stand-in of sllauncher, Silverlight's out-of-browser launcher: starts the app on one UI thread; also prints what a user would see.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Messaging;
using System.Windows.Threading;

namespace System.Windows
{
    public static class Launcher
    {
        private static readonly object printLock = new object();
        private static Thread uiThread;

        public static event Action<string> Printed;

        public static void Print(string line)
        {
            lock (printLock)
            {
                Console.WriteLine(line);
            }
            Printed?.Invoke(line);
        }

        // args[0]: the app assembly. The origin (Host.Source) is SL_ORIGIN if set, else the assembly's folder.
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Silverlight.Runtime.exe <app assembly>");
                return 2;
            }
            var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            var dispatcher = Deployment.Current.Dispatcher;
            dispatcher.BeginInvoke(() => Boot(assembly));
            RunUi(dispatcher);
            for (int i = 0; i < 250 && LocalMessageSender.Pending > 0; i++)
            {
                Thread.Sleep(20);
            }
            CleanUp();
            return 0;
        }

        // Starts the app on a background UI thread and returns once Startup has run.
        public static Application Start(Assembly appAssembly)
        {
            if (uiThread != null)
            {
                Stop();
            }
            var dispatcher = Deployment.Current.Dispatcher;
            uiThread = new Thread(() => RunUi(dispatcher)) { IsBackground = true, Name = "UI" };
            uiThread.Start();
            return Invoke(() => Boot(appAssembly));
        }

        public static void Invoke(Action a) => Deployment.Current.Dispatcher.Invoke(a);

        public static T Invoke<T>(Func<T> f)
        {
            var result = default(T);
            Invoke(() => { result = f(); });
            return result;
        }

        // The user's input: a key pressed on the focused control (else the root visual), a click
        // (left button down, then up) on an element at a point.
        public static void Press(Key key)
        {
            var args = new KeyEventArgs { Key = key };
            Invoke(() => ((UIElement)Control.focused ?? Application.Current.RootVisual).RaiseInput(UIElement.KeyDownEvent, args, () => args.Handled));
        }

        public static void Click(UIElement element, Point position)
        {
            foreach (var routedEvent in new[] { UIElement.MouseLeftButtonDownEvent, UIElement.MouseLeftButtonUpEvent })
            {
                var args = new MouseButtonEventArgs { Position = position };
                Invoke(() => element.RaiseInput(routedEvent, args, () => args.Handled));
            }
        }

        // Stops the UI thread (raising Exit) and clears the runtime's state, so Start can run again.
        public static void Stop()
        {
            Deployment.Current.Dispatcher.Stop();
            uiThread?.Join(10000);
            uiThread = null;
            CleanUp();
            Application.Current = null;
            Deployment.Reset();
        }

        private static void RunUi(Dispatcher dispatcher)
        {
            dispatcher.Run();
            try
            {
                Application.Current?.RaiseExit();
            }
            catch (Exception e)
            {
                Print("unhandled error: " + e);
            }
        }

        private static void CleanUp()
        {
            LocalMessageReceiver[] receivers;
            lock (LocalMessageReceiver.Active)
            {
                receivers = LocalMessageReceiver.Active.ToArray();
            }
            foreach (var receiver in receivers)
            {
                receiver.Dispose();
            }
            Popup.Open.Clear();
            Control.focused = null;
        }

        private static Application Boot(Assembly assembly)
        {
            Application app;
            try
            {
                // Creates the first non-abstract Application subclass found in the assembly,
                // whereas Silverlight creates the EntryPointType named in the application
                // manifest.
                app = (Application)Activator.CreateInstance(assembly.GetTypes().First(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract));
            }
            catch (Exception e)
            {
                Deployment.Current.Dispatcher.Stop();
                throw (e as TargetInvocationException)?.InnerException ?? e;
            }
            app.IsRunningOutOfBrowser = true;
            var origin = Environment.GetEnvironmentVariable("SL_ORIGIN");
            if (string.IsNullOrEmpty(origin))
            {
                origin = new Uri(Path.GetDirectoryName(Path.GetFullPath(assembly.Location)) + "/").AbsoluteUri;
            }
            app.Host.Source = new Uri(origin);
            KeepInstallFolder(assembly.GetName().Name, app.Host.Source);
            app.RaiseStartup();
            return app;
        }

        // As an out-of-browser install does: <local app data>/Microsoft/Silverlight/OutOfBrowser/<name>.<origin host>/metadata.
        private static void KeepInstallFolder(string name, Uri origin)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Silverlight", "OutOfBrowser", name + "." + origin.Host);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "metadata"), "OriginalSourceUri=" + origin.OriginalString + "\r\n", Encoding.Unicode);
        }
    }
}
