using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NExtensions;
using NExtensions.InversionOfControl;
using NExtensions.Navigation;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.UserControls;
using Silverlight_renroto.ViewModels;
using Silverlight_renroto.Views.Player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Silverlight_renroto.Tests
{
    /// <summary>
    /// The API replacement on the settings file's port and the program started once, out of browser,
    /// as the launcher starts it, with HOME a scratch folder (test.runsettings); helpers the tests share.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public const string Host = "http://127.0.0.1:8778/";
        public readonly ApiServer.Server Api = new ApiServer.Server();
        public readonly List<string> Printed = new List<string>();

        public AppFixture()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            foreach (var dir in Directory.GetDirectories(home)) Directory.Delete(dir, true);
            // The tests' own requests to the API (read on the UI thread) share the process, and so
            // its two connections to a host, with the program's: they must not wait for each other.
            ServicePointManager.DefaultConnectionLimit = 16;
            Launcher.Printed += line => { lock (Printed) Printed.Add(line); };
            Launcher.Start(typeof(App).Assembly);
            // A first start with the API unreachable ends on the configuration error; its retry,
            // once the API is up, loads the configuration (StartTests reads what was seen after each).
            WaitUntil(() => !RootModel.IsLoading && RootModel.PlaceHolderRetryCommand != null);
            FirstStartMessage = Ui(() => RootModel.PlaceHolderMessageTitle);
            Api.Start(8778, DataFile());
            Ui(() => RootModel.PlaceHolderRetryCommand.Execute(null));
            WaitUntil(() => RootModel.UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState);
            RetryMessage = Ui(() => RootModel.PlaceHolderMessageTitle);
            RetryAction = Ui(() => RootModel.PlaceHolderRetryCommand);
        }

        public string FirstStartMessage { get; }
        public string RetryMessage { get; }
        public ICommand RetryAction { get; }

        public static RootViewModel RootModel => RootViewModel.Instance;
        public static IUserInfoManager User => IoC.Get<IUserInfoManager>();
        public static string PageUri => Ui(() => IoC.Get<CustomNavigationService>().CurrentUri.ToString());
        public static FrameworkElement ShownPage => Ui(() => (FrameworkElement)Find<Frame>((FrameworkElement)Application.Current.RootVisual, "frame").Content);
        public static PlayerViewModel PlayerModel => Ui(() => (PlayerViewModel)Find<FrameworkElement>((FrameworkElement)Application.Current.RootVisual, "player").DataContext);

        public static string DataFile([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "../stubs/ApiServer/data.json");

        public static T Ui<T>(Func<T> f) => Launcher.Invoke(f);

        public static void Ui(Action a) => Launcher.Invoke(a);

        /// <summary>Waits until the condition, read on the UI thread, holds.</summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!Ui(condition))
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        public static T Find<T>(FrameworkElement root, string name) => Ui(() => (T)root.FindName(name));

        /// <summary>The contents of the open popups (child windows included), the last opened last.</summary>
        public static List<UIElement> OpenPopups() => Ui(() => VisualTreeHelper.GetOpenPopups().Select(p => p.Child).ToList());

        /// <summary>The last opened popup content of this type (and condition), or null.</summary>
        public static T OpenedPopup<T>(Func<T, bool> which = null) where T : UIElement => Ui(() => OpenPopups().OfType<T>().LastOrDefault(p => which?.Invoke(p) ?? true));

        public static T WaitForPopup<T>(Func<T, bool> which = null) where T : UIElement
        {
            WaitUntil(() => OpenedPopup(which) != null);
            return OpenedPopup(which);
        }

        public static MessageWindow WaitForMessage(string title) => WaitForPopup<MessageWindow>(m => (string)m.Title == title);

        /// <summary>The user's click on the button under root with this name or text.</summary>
        public static void Click(FrameworkElement root, string nameOrText)
        {
            Launcher.Click(Ui(() => root.Descendants<ButtonBase>().Single(b => b.Name == nameOrText || b.Content as string == nameOrText)), new Point());
        }

        /// <summary>Types the code into the parental code window and presses Enter.</summary>
        public static void EnterParentalCode(string code = "1234")
        {
            var window = WaitForPopup<ParentalCodeWindow>();
            Ui(() => Find<PasswordBox>(window, "ParentalPasswordBox").Password = code);
            Launcher.Press(Key.Enter);
        }

        /// <summary>Signs alice in unless she is, and waits for her films and playlists.</summary>
        public static void SignInAlice()
        {
            if (Ui(() => User.UserInfos?.Email != "alice@example.com" || RootModel.UserAuthenticated != UserAuthenticatedStates.AuthenticatedState))
            {
                Ui(() => RootModel.Login("alice@example.com", "alice123"));
            }
            WaitUntil(() => RootModel.UserAuthenticated == UserAuthenticatedStates.AuthenticatedState && !RootModel.IsLoading && RootModel.Videos.Count == 4 && RootModel.Playlists.Count == 2, 20);
        }

        public static void ClearDownloads()
        {
            Ui(() =>
            {
                var records = IoC.Get<IRecordedVideosManager>();
                foreach (var video in records.RecordedVideos)
                {
                    records.RemoveRecord(video);
                }
            });
        }

        /// <summary>The pings the API replacement received: all, or those of a type on a film.</summary>
        public static int Pings(string type = null, string videoId = null)
        {
            var text = type == null ? "\"user\"" : "\"type\":\"" + type + "\",\"videoId\":\"" + videoId + "\"";
            using (var web = new WebClient())
            {
                return web.DownloadString(Host + "debug/pings").Split(new[] { text }, StringSplitOptions.None).Length - 1;
            }
        }

        public bool WasPrinted(string text)
        {
            lock (Printed) return Printed.Exists(l => l.Contains(text));
        }

        public int PrintedCount
        {
            get { lock (Printed) return Printed.Count; }
        }

        public List<string> PrintedSince(int count)
        {
            lock (Printed) return Printed.Skip(count).ToList();
        }

        public void Dispose()
        {
            Launcher.Stop();
            Api.Stop();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
