/*
 * Exercises the download features of the running program with the test user signed in. It covers
 * recording a film and fetching its media, subtitles and thumbnail, progress messages and
 * notifications, pause and resume, deletion, the downloads page and count, settings and the folder
 * browser, closing while a download runs, and offline behaviour. The constructor turns the
 * library's internet check on through NEXTENSIONS_INTERNET, signs in, and calls Dispose. Each test
 * therefore starts, as it ends, with no records, every film NOT_AVAILABLE at progress 0, and an
 * empty notification queue. The helpers read the download folder from settings and start a
 * download through the film's command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Messaging;
using NExtensions;
using NExtensions.FolderBrowser;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Impl.Download;
using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.UserControls;
using Silverlight_renroto.ViewModels;
using Silverlight_renroto.Views.Movies;
using Xunit;
using static Silverlight_renroto.Tests.AppFixture;

namespace Silverlight_renroto.Tests
{
    [Collection("App")]
    public class DownloadsTests : IDisposable
    {
        readonly AppFixture app;

        public DownloadsTests(AppFixture app)
        {
            this.app = app;
            // The library's connectivity check follows this variable;
            // OfflineDownloadAndResumeShowTheOfflinePopup sets it to 0 and back.
            Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "1");
            WaitUntil(() => IoC.Get<NExtensions.Connectivity.INetworkConnectivity>().HasInternetAccess);
            SignInAlice();
            // Running Dispose here clears whatever an earlier test or class left behind.
            Dispose();
        }

        /// <summary>No download left, and no notification of another test's downloads queued (5 s each).</summary>
        public void Dispose()
        {
            // Removes the records; the loop below also resets each film view-model's state and
            // progress.
            ClearDownloads();
            Ui(() =>
            {
                foreach (var vm in RootModel.Videos)
                {
                    vm.DownloadState = DownloadState.NOT_AVAILABLE;
                    vm.DownloadProgress = 0;
                }
                // The private notificationsToShow queue is emptied through reflection. Clear is
                // looked up on the runtime type of the queue.
                var queue = typeof(Services.NotificationManager).GetField("notificationsToShow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(IoC.Get<INotificationManager>());
                queue.GetType().GetMethod("Clear").Invoke(queue, null);
            });
        }

        /// <summary>
        /// Read on each use, so a changed VideoStoreRoot shows at once.
        /// </summary>
        static string Folder => Ui(() => IoC.Get<ISettingsManager>().VideoStoreRoot);

        static VideoViewModel Film(string id) => Ui(() => RootModel.Videos.First(v => v.Id == id));

        /// <summary>
        /// With wait false the caller still sees the download running; otherwise it waits up to 20
        /// s for DOWNLOADED.
        /// </summary>
        static VideoViewModel Download(string id, bool wait = true)
        {
            var film = Film(id);
            Ui(() => film.DownloadCommand.Execute(null));
            if (wait)
                WaitUntil(() => film.DownloadState == DownloadState.DOWNLOADED, 20);
            return film;
        }

        [Fact]
        public void DownloadRecordsTheFilmFetchesItsFilesAndReportsProgressAndNotifications()
        {
            // Baselines: the log position, the API replacement's count of Download pings for f1,
            // and a counter of RecordsChangedMessage.
            int start = app.PrintedCount, pings = Pings("Download", "f1"), recordsChanged = 0;
            var recipient = new object();
            Messenger.Default.Register<RecordsChangedMessage>(recipient, m => recordsChanged++, true);
            // Before the download the poster is set from a URI.
            Assert.NotNull(Ui(() => ((BitmapImage)Film("f1").Poster).UriSource));
            var film = Download("f1", false);
            // Waiting for a value strictly between 0 and 100 proves that at least one in-between
            // progress report was made.
            WaitUntil(() => film.DownloadState == DownloadState.Downloading && film.DownloadProgress > 0 && film.DownloadProgress < 100);
            WaitUntil(() => film.DownloadState == DownloadState.DOWNLOADED, 20);
            Messenger.Default.Unregister(recipient);

            var record = Ui(() => IoC.Get<IRecordedVideosManager>().RecordedVideos.Single());
            // The record keeps the default subtitle language and the name of the film's playlist
            // from the data.
            Assert.Equal("en", record.SingleDefaultSubtitle);
            Assert.Equal("Weekend", record.OfflinePlaylistDatas.Single().Name);
            Assert.True(recordsChanged >= 1);
            // f1.mp4 must match sample.ismv byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(DataFile()), "files/media/sample.ismv")), File.ReadAllBytes(Path.Combine(Folder, "f1.mp4")));
            Assert.All(new[] { "f1_thumbnail", "f1_en.smi", "f1_fr.xml" }, f => Assert.True(File.Exists(Path.Combine(Folder, f))));
            // After the download the poster is no longer set from a URI.
            Assert.Null(Ui(() => ((BitmapImage)film.Poster).UriSource));
            // Exactly one new Download ping for f1.
            WaitUntil(() => Pings("Download", "f1") == pings + 1);

            // Allows 30 s because queued notifications are shown one after another.
            WaitUntil(() => app.PrintedSince(start).Contains("notification: The Long Road | Download complete"), 30);
            var shown = app.PrintedSince(start).Where(l => l.StartsWith("notification")).ToList();
            // Of any two neighbouring notification lines, at least one must be "notification
            // closed". So open A, closed, open B passes, and open A, open B fails.
            for (int i = 1; i < shown.Count; i++)
                Assert.True(shown[i] == "notification closed" || shown[i - 1] == "notification closed", "two notifications at once");
            // The film's own notifications, in this order; the text after the bar is the state it
            // reports.
            Assert.Equal(new[] { "Download in progress", "Ready to play", "Download complete" }, shown.Where(l => l.StartsWith("notification: The Long Road")).Select(l => l.Split('|')[1].Trim()));
        }

        [Fact]
        public void PauseAndResumeContinueWhereTheDownloadStopped()
        {
            var film = Download("f1", false);
            // Pausing after 20 % leaves part of the file written.
            WaitUntil(() => film.DownloadProgress > 20);
            // The pause is not immediate: right after the command the state is PAUSING, and it
            // only later becomes PAUSED.
            Assert.Equal(DownloadState.PAUSING, Ui(() =>
            {
                film.PauseDownloadCommand.Execute(null);
                return film.DownloadState;
            }));
            WaitUntil(() => film.DownloadState == DownloadState.PAUSED);
            var paused = Ui(() => film.DownloadProgress);
            // A partial file: at least 1 byte and less than the full 2,000,000.
            Assert.InRange(new FileInfo(Path.Combine(Folder, "f1.mp4")).Length, 1, 1999999);

            var progress = new List<double>();
            var recipient = new object();
            // Collects every progress value reported after the resume.
            Messenger.Default.Register<DownloadProgressChangedMessage>(recipient, m => progress.Add(m.ProgressValue), true);
            Ui(() => film.ResumeDownloadCommand.Execute(null));
            WaitUntil(() => film.DownloadState == DownloadState.DOWNLOADED, 20);
            Messenger.Default.Unregister(recipient);
            // Every report after the resume must be at least the paused value, which a restart
            // from 0 would break.
            Assert.True(progress.Count > 0 && progress.Min() >= paused, "resumed from 0");
            Assert.Equal(2000000, new FileInfo(Path.Combine(Folder, "f1.mp4")).Length);
        }

        [Fact]
        public void DeleteAsksFirstCancelKeepsTheFilmAndOkRemovesItsFiles()
        {
            // Not recorded: no confirmation, nothing happens.
            int start = app.PrintedCount;
            // f4 is not recorded, so its delete command must open no window.
            Ui(() => Film("f4").DeleteCommand.Execute(null));
            Assert.DoesNotContain(app.PrintedSince(start), l => l.StartsWith("window opened"));

            var film = Download("f1");
            Ui(() => film.DeleteCommand.Execute(null));
            // Cancel keeps both the state and the file.
            Click(WaitForMessage("Delete this download?"), "CancelButton");
            Assert.Equal(DownloadState.DOWNLOADED, Ui(() => film.DownloadState));
            Assert.True(File.Exists(Path.Combine(Folder, "f1.mp4")));

            Ui(() => film.DeleteCommand.Execute(null));
            Click(WaitForMessage("Delete this download?"), "OKButton");
            WaitUntil(() => film.DownloadState == DownloadState.NOT_AVAILABLE);
            // OK removes every file whose name starts with f1, along with the record.
            Assert.Empty(Directory.GetFiles(Folder, "f1*"));
            Assert.Empty(Ui(() => IoC.Get<IRecordedVideosManager>().RecordedVideos));
        }

        [Fact]
        public void DownloadsPageListsDownloadingFilmsAndReturnsToTheFilmsWhenTheLastEnds()
        {
            var film = Download("f1", false);
            // While f1 is running the count is 1.
            WaitUntil(() => RootModel.DownloadsCount == 1);
            Ui(() => RootModel.CurrentPage = RootViewModel.NavigationPage.MyDownloads);
            // The page's DataContext is a MoviesViewModel that lists only downloading films.
            var page = Ui(() => (MoviesViewModel)ShownPage.DataContext);
            WaitUntil(() => page.Videos.Count == 1);
            // The page holds the same view-model instance as the main list, not a copy.
            Assert.Same(film, Ui(() => page.Videos.Single()));
            int start = app.PrintedCount;
            WaitUntil(() => film.DownloadState == DownloadState.DOWNLOADED, 20);
            // When the last download ends, the program goes back to the films page by itself.
            WaitUntil(() => app.PrintedSince(start).Contains("navigate: /Movies/MoviesPage"));
            Assert.Equal(RootViewModel.NavigationPage.MyVideos, Ui(() => RootModel.CurrentPage));
            WaitUntil(() => RootModel.DownloadsCount == 0);
        }

        [Fact]
        public void RecordsSurviveARestart()
        {
            // A new RecordedVideosManager stands in for the one a restart would create. A fresh
            // DownloadService is registered only while it is constructed, and the running service
            // is registered back before the stored records are loaded.
            Download("f1");
            var loaded = Ui(() =>
            {
                var downloads = IoC.Get<IDownloadService>();
                IoC.Register<IDownloadService>(() => new DownloadService());
                var restarted = new RecordedVideosManager();
                IoC.Register(() => downloads);
                restarted.LoadRecords();
                return restarted;
            });
            var video = loaded.RecordedVideos.Single();
            // One tuple compares id, state, subtitle and the IsRecorded answer together.
            Assert.Equal(("f1", DownloadState.DOWNLOADED, "en", true), (video.Id, video.State, video.SingleDefaultSubtitle, Ui(() => loaded.IsRecorded(video))));
        }

        [Fact]
        public void SettingsShowVersionAndFolderAndTheFolderBrowserChangesIt()
        {
            var original = Folder;
            // The new folder is created inside the current one.
            var other = Directory.CreateDirectory(Path.Combine(original, "elsewhere")).FullName;
            try
            {
                var folderBrowser = OpenFolderBrowser(out var settingsText);
                // The settings popup prints its texts joined with " | ".
                Assert.Contains("Version " + Ui(() => IoC.Get<ISettingsManager>().Version) + " | Download folder | " + original, settingsText);
                Ui(() => Find<FolderBrowserControl>(folderBrowser, "folderBrowser").SelectFolder(other));
                // Selecting a folder closes the browser.
                Assert.Null(OpenedPopup<FolderBrowserChildWindow>());
                Assert.Equal(other, Folder);
                // A new SettingsManager reads the same folder, so the value was stored and is not
                // only held in memory.
                Assert.Equal(other, new SettingsManager().VideoStoreRoot);
            }
            finally
            {
                // Puts the original folder back even when an assertion fails.
                Ui(() => IoC.Get<ISettingsManager>().VideoStoreRoot = original);
            }
        }

        [Fact]
        public void SettingsAndTheFolderBrowserCloseOnCancelOrAClickOutside()
        {
            OpenFolderBrowser(out _);
            Ui(() => Find<FolderBrowserControl>(OpenedPopup<FolderBrowserChildWindow>(), "folderBrowser").Cancel());
            Assert.Null(OpenedPopup<FolderBrowserChildWindow>());
            var window = OpenFolderBrowser(out _);
            // A click at (5, 5) on the overlay, outside the dialog, closes the browser.
            Launcher.Click(Ui(() => window.Descendants<FrameworkElement>().Single(e => e.Name == "Overlay")), new Point(5, 5));
            Assert.Null(OpenedPopup<FolderBrowserChildWindow>());

            Ui(() => RootModel.UserInfoClickedCommand.Execute(null));
            Click(OpenedPopup<MenuUserControl>(), "Settings");
            Assert.NotNull(OpenedPopup<SettingsUserControl>());
            // A click at (5, 500) on the root visual, outside the settings popup, closes it.
            Launcher.Click(Ui(() => Application.Current.RootVisual), new Point(5, 500));
            Assert.Null(OpenedPopup<SettingsUserControl>());
        }

        FolderBrowserChildWindow OpenFolderBrowser(out string settingsText)
        {
            int start = app.PrintedCount;
            Ui(() => RootModel.UserInfoClickedCommand.Execute(null));
            Click(OpenedPopup<MenuUserControl>(), "Settings");
            // Keeps the text printed when the settings popup opened, before the folder browser is
            // opened from it.
            settingsText = app.PrintedSince(start).Last(l => l.StartsWith("popup opened: "));
            Click(OpenedPopup<SettingsUserControl>(), "Change folder");
            return OpenedPopup<FolderBrowserChildWindow>();
        }

        /// <summary>
        /// keepOpen records whether the program had already cancelled the close when it runs, then
        /// cancels it, so the window survives the test.
        /// </summary>
        [Fact]
        public void ClosingAsksFirstWhileADownloadRunsOtherwiseClosesThePlayer()
        {
            var cancelled = new List<bool>();
            var playerClosed = 0;
            EventHandler<ClosingEventArgs> keepOpen = (s, e) => { cancelled.Add(e.Cancel); e.Cancel = true; };
            var recipient = new object();
            Messenger.Default.Register<ClosePlayerMessage>(recipient, m => playerClosed++, true);
            Ui(() => Application.Current.MainWindow.Closing += keepOpen);
            try
            {
                var film = Download("f1", false);
                Ui(() => Application.Current.MainWindow.Close());
                // Cancel in the confirm window keeps the program open: it cancels the close (true)
                // and does not close the player.
                Click(WaitForMessage("A download is in progress"), "CancelButton");
                Assert.Equal(new[] { true }, cancelled);
                Assert.Equal(0, playerClosed);

                WaitUntil(() => film.DownloadState == DownloadState.DOWNLOADED, 20);
                Ui(() => Application.Current.MainWindow.Close());
                // With no download running the program lets the close through (false) and sends
                // ClosePlayerMessage once.
                Assert.Equal(new[] { true, false }, cancelled);
                Assert.Equal(1, playerClosed);
            }
            finally
            {
                Ui(() => Application.Current.MainWindow.Closing -= keepOpen);
                Messenger.Default.Unregister(recipient);
            }
        }

        [Fact]
        public void OfflineDownloadAndResumeShowTheOfflinePopup()
        {
            // The download is paused before going offline, so it cannot finish while the offline
            // checks run.
            var film = Download("f1", false);
            WaitUntil(() => film.DownloadProgress > 0);
            Ui(() => film.PauseDownloadCommand.Execute(null));
            WaitUntil(() => film.DownloadState == DownloadState.PAUSED);
            // With 0 the library reports no internet, and the program turns IsOffline on.
            Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "0");
            try
            {
                WaitUntil(() => RootModel.IsOffline);
                // Both a new download and a resume show the offline window and change no state.
                Ui(() => Film("f2").DownloadCommand.Execute(null));
                Click(WaitForMessage("You are offline"), "OKButton");
                Ui(() => film.ResumeDownloadCommand.Execute(null));
                Click(WaitForMessage("You are offline"), "OKButton");
                Assert.Equal(DownloadState.NOT_AVAILABLE, Ui(() => Film("f2").DownloadState));
                Assert.Equal(DownloadState.PAUSED, Ui(() => film.DownloadState));
            }
            finally
            {
                // Goes back online even when the test fails, so later tests still have internet.
                Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "1");
                WaitUntil(() => !RootModel.IsOffline);
            }
        }

        [Fact]
        public void DownloadsCountAndDownloadsPageFilter()
        {
            var video = Download("f1").Video;
            var filter = typeof(MoviesViewModel).GetMethod("IsVideoDownloading", BindingFlags.NonPublic | BindingFlags.Static);
            // (state, counted, listed): Pausing is listed but not counted.
            foreach (var (state, counted, listed) in new[] { (DownloadState.Pending, 1, true), (DownloadState.Downloading, 1, true), (DownloadState.Paused, 1, true),
                (DownloadState.Failed, 1, true), (DownloadState.Pausing, 0, true), (DownloadState.Completed, 0, false), (DownloadState.NOT_AVAILABLE, 0, false) })
            {
                // Each state is set on the record, and RecordsChangedMessage makes the program
                // count again.
                Ui(() =>
                {
                    video.State = state;
                    Messenger.Default.Send(new RecordsChangedMessage());
                });
                Assert.Equal(counted, Ui(() => RootModel.DownloadsCount));
                // IsVideoDownloading is private and static, so it is called through reflection on
                // a view-model built with just that state.
                Assert.Equal(listed, Ui(() => filter.Invoke(null, new object[] { new VideoViewModel(video) { DownloadState = state } })));
            }
            // Puts the record back to DOWNLOADED after the last case.
            Ui(() => video.State = DownloadState.DOWNLOADED);
        }

        /// <summary>
        /// A PAUSED message leaves a film that is already DOWNLOADED unchanged, but moves a film
        /// that is downloading to PAUSED.
        /// </summary>
        [Theory]
        [InlineData(DownloadState.DOWNLOADED, DownloadState.DOWNLOADED)]
        [InlineData(DownloadState.Downloading, DownloadState.PAUSED)]
        public void APausedStateDoesNotUndoADownloadedFilm(DownloadState before, DownloadState after)
        {
            // A standalone view-model with id x1 that is not in the film list; the message below
            // names the same id.
            var film = Ui(() => new VideoViewModel(new VideoItem { Id = "x1" }) { DownloadState = before });
            Ui(() => Messenger.Default.Send(new DownloadStateChangedMessage("x1", null, DownloadState.PAUSED)));
            Assert.Equal(after, Ui(() => film.DownloadState));
        }
    }
}
