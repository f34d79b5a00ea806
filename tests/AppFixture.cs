using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using Silverlight_renroto.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Silverlight_renroto.Tests
{
    /// <summary>
    /// The API replacement on the settings file's port and the program started once, out of browser,
    /// as the launcher starts it, with HOME a scratch folder (test.runsettings).
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public readonly ApiServer.Server Api = new ApiServer.Server();
        public readonly List<string> Printed = new List<string>();

        public AppFixture()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            foreach (var dir in Directory.GetDirectories(home)) Directory.Delete(dir, true);
            Launcher.Printed += line => { lock (Printed) Printed.Add(line); };
            Launcher.Start(typeof(App).Assembly);
            // A first start with the API unreachable ends on the configuration error; its retry,
            // once the API is up, loads the configuration (StartTests reads what was seen).
            WaitUntil(() => !RootViewModel.Instance.IsLoading && RootViewModel.Instance.PlaceHolderRetryCommand != null);
            FirstStartMessage = Ui(() => RootViewModel.Instance.PlaceHolderMessageTitle);
            Api.Start(8778, DataFile());
            Ui(() => RootViewModel.Instance.PlaceHolderRetryCommand.Execute(null));
            WaitUntil(() => RootViewModel.Instance.UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState);
        }

        public string FirstStartMessage { get; }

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

        public bool WasPrinted(string text)
        {
            lock (Printed) return Printed.Exists(l => l.Contains(text));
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
