/*
 * Drives the running program through renroto links and reads its state on the UI thread to check
 * navigation, sign-in, playback, downloads and refresh. Each link is written as a file in the home
 * folder's Renroto folder, and it counts as taken once the handler's private checker raises
 * InputParameterDetected. Link parsing is also checked directly, by calling the handler's private
 * static ExtractParams and HandleQueryString through reflection. The update tests start a second
 * API replacement on port 8787 that serves a copy of the data with a chosen appVersion. The last
 * test queues an exception on the dispatcher and reads the printed log. All tests share one
 * program, so each sets up the sign-in and player state it needs rather than relying on test
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.UserControls;
using Silverlight_renroto.Utils;
using Silverlight_renroto.ViewModels;
using TELRENO.Common;
using Xunit;
using static Silverlight_renroto.Tests.AppFixture;

namespace Silverlight_renroto.Tests
{
    /// <summary>Deep links (through the file the protocol handler leaves), the application update and the unhandled-error report.</summary>
    [Collection("App")]
    public class DeepLinkTests
    {
        /// <summary>
        /// The shared fixture, used here for its printed-log helpers (PrintedCount, PrintedSince,
        /// WasPrinted).
        /// </summary>
        readonly AppFixture app;

        public DeepLinkTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void MyMoviesSignsInWithTheTokenAndShowsTheFilms()
        {
            Ui(() => User.Logout());
            // Waiting for the placeholder page first means the later wait for the movies page can
            // only be met by the link.
            WaitUntil(() => RootModel.UserAuthenticated == UserAuthenticatedStates.NotAuthenticatedState && PageUri == "/PlaceHolder/PlaceHolderPage");
            // No password is given: the token in the query must do the sign-in, and the asserts
            // below check that the stored token and the loaded e-mail came from it.
            Link("renroto://mymovies?token=token-alice");
            // The limit is 20 s because signing in also loads the data file's four films.
            WaitUntil(() => RootModel.UserAuthenticated == UserAuthenticatedStates.AuthenticatedState && RootModel.Videos.Count == 4 && PageUri == "/Movies/MoviesPage", 20);
            Assert.Equal("token-alice", Ui(() => User.AuthenticationToken));
            Assert.Equal("alice@example.com", Ui(() => User.UserInfos.Email));
        }

        [Fact]
        public void MyPlaylistsShowsThePlaylists()
        {
            SignInAlice();
            // Showing the films page first means the wait below is only met if the link moves to
            // the playlists page.
            Ui(() => RootModel.CurrentPage = RootViewModel.NavigationPage.MyVideos);
            Link("renroto://myplaylists");
            WaitUntil(() => PageUri == "/Playlists/PlaylistsPage" && RootModel.Playlists.Count == 2);
        }

        /// <summary>
        /// With forceresume=true the program skips the resume warning; with no query it asks, and
        /// the test answers OK. In both cases the film must start at 1800 s, the time code that
        /// ClosePlayer restores.
        /// </summary>
        [Theory]
        [InlineData("?forceresume=true", false)]
        [InlineData("", true)]
        public void PlayMovieAsksTheParentalCodeThenPlaysFromTheTimeCode(string query, bool asksToResume)
        {
            SignInAlice();
            // Closes any open player and resets f2's time code to 1800 s, so StartPosition is the
            // same whichever test ran before.
            ClosePlayer();
            // Marks the log so that only lines printed after the link are searched for the resume
            // window.
            var count = app.PrintedCount;
            Link("renroto://play/movie/f2" + query);
            EnterParentalCode();
            if (asksToResume)
            {
                Click(WaitForMessage(TextResources.Instance["continue_playback_warning_title"]), "OKButton");
            }
            WaitUntil(() => RootModel.IsShowPlayer && PlayerModel.CurrentVideo?.Id == "f2");
            Assert.Equal(1800, Ui(() => PlayerModel.StartPosition));
            // The log shows whether the resume window opened at all, which the OK click cannot
            // show in the forceresume case.
            Assert.Equal(asksToResume, app.PrintedSince(count).Any(l => l.StartsWith("window opened: " + TextResources.Instance["continue_playback_warning_title"])));
            ClosePlayer();
        }

        [Fact]
        public void PlayPlaylistPlaysItsFirstFilm()
        {
            SignInAlice();
            ClosePlayer();
            // Playlist 1 must be loaded before the link can refer to it.
            WaitUntil(() => RootModel.Playlists.Count == 2);
            Link("renroto://play/playlist/1");
            EnterParentalCode();
            // The player may open directly, or a message window may come first; the wait accepts
            // either.
            WaitUntil(() => RootModel.IsShowPlayer || OpenedPopup<MessageWindow>() != null);
            if (!Ui(() => RootModel.IsShowPlayer))
            {
                Click(WaitForPopup<MessageWindow>(), "OKButton"); // resume or licence warning, as a play from the list asks
            }
            // The data makes f2 the first film of playlist 1.
            WaitUntil(() => PlayerModel.CurrentVideo?.Id == "f2" && PlayerModel.Playlist?.Id == 1);
            ClosePlayer();
        }

        [Fact]
        public void DownloadMovieDownloadsTheFilm()
        {
            SignInAlice();
            // Removing any earlier download of f4 means the DOWNLOADED state seen below can only
            // come from this link.
            RemoveDownload("f4");
            Link("renroto://download/movie/f4");
            // Allows 60 s for the whole file transfer from the local API replacement.
            WaitUntil(() => RootModel.Videos.Single(v => v.Id == "f4").DownloadState == DownloadState.DOWNLOADED, 60);
            // Exactly one record: the link must not add a duplicate.
            Assert.Single(Ui(() => IoC.Get<IRecordedVideosManager>().RecordedVideos.Where(v => v.Id == "f4").ToList()));
            RemoveDownload("f4");
        }

        [Fact]
        public void RefreshReloadsTheFilms()
        {
            SignInAlice();
            // Dropping one film locally leaves three, so only a reload from the API can bring the
            // count back to four.
            Ui(() => RootModel.Videos.RemoveAt(0));
            Link("renroto://refresh");
            WaitUntil(() => RootModel.Videos.Count == 4);
        }

        /// <summary>
        /// A bad link must leave sign-in state, page, player, record count and token unchanged, and
        /// must print no navigate, window or error line. The first case runs signed out, where
        /// mymovies carries no token to sign in with.
        /// </summary>
        [Theory]
        [InlineData(false, "renroto://mymovies")] // no token while signed out
        [InlineData(true, "renroto://bogus/movie/f1")] // unknown action
        [InlineData(true, "renroto://play/movie")] // missing id
        [InlineData(true, "renroto://download/movie/")]
        public void BadLinkChangesNothing(bool signedIn, string link)
        {
            if (signedIn)
            {
                SignInAlice();
            }
            else
            {
                Ui(() => User.Logout());
            }
            // Waits for loading to settle, so the before snapshot is not taken in the middle of a
            // change.
            WaitUntil(() => !RootModel.IsLoading && (signedIn || PageUri == "/PlaceHolder/PlaceHolderPage"));
            // The five parts are joined into one string, so a single equality compares them all.
            Func<string> state = () => RootModel.UserAuthenticated + " " + PageUri + " " + RootModel.IsShowPlayer + " " + IoC.Get<IRecordedVideosManager>().RecordedVideos.Count() + " " + User.AuthenticationToken;
            var before = Ui(state);
            var count = app.PrintedCount;
            // Returns once the checker has raised its event for this file.
            Link(link);
            Assert.Equal(before, Ui(state));
            Assert.DoesNotContain(app.PrintedSince(count), l => l.StartsWith("navigate") || l.StartsWith("window") || l.Contains("error"));
        }

        /// <summary>
        /// The cases expect case-insensitive words (ForceResume, MOVIE) and Unknown for
        /// unrecognised ones. They also expect an empty id when the type is Unknown, a null id when
        /// none is given, and lower-cased query keys, with a key without a value, such as flag,
        /// dropped.
        /// </summary>
        [Theory]
        [InlineData("play/movie/f2?ForceResume=true&token=T", "Play", "Movie", "f2", "forceresume=true&token=T")]
        [InlineData("Download/MOVIE/f4", "Download", "Movie", "f4", "")]
        [InlineData("mymovies?token=T&flag", "MyMovies", "Unknown", "", "token=T")]
        [InlineData("bogus/playlist/3", "Unknown", "Playlist", "3", "")]
        [InlineData("play/film/f1", "Play", "Unknown", "", "")]
        [InlineData("play/movie", "Play", "Movie", null, "")]
        public void LinkParsing(string content, string action, string type, string id, string query)
        {
            // Slot 0 is the link text; slots 1 to 4 are by-reference parameters that reflection
            // writes back into the array after Invoke. Slots 1 to 3 are read as action, type and
            // id.
            var args = new object[] { content, null, null, null, null };
            typeof(DeeplinkHandler).GetMethod("ExtractParams", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            var pairs = (Dictionary<string, string>)typeof(DeeplinkHandler).GetMethod("HandleQueryString", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { content });
            Assert.Equal(new[] { action, type, id, query }, new[] { args[1].ToString(), args[2].ToString(), (string)args[3], string.Join("&", pairs.Select(p => p.Key + "=" + p.Value)) });
        }

        [Theory]
        [InlineData("2.0.0.0", true)]
        [InlineData("1.0.0.0", false)]
        [InlineData("0.9.9.9", false)]
        public void UpdateWritesANewerPackageIntoTheInstallFolder(string served, bool updates)
        {
            // Single requires exactly one Silverlight_renroto.* install folder under OutOfBrowser.
            var installs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Silverlight", "OutOfBrowser");
            var ours = Path.Combine(Directory.GetDirectories(installs, "Silverlight_renroto.*").Single(), "application.xap");
            // A second install folder for the same host, whose metadata (written as UTF-16) names
            // another source URI; the update must not write into it.
            var other = Directory.CreateDirectory(Path.Combine(installs, "Other." + Application.Current.Host.Source.Host)).FullName;
            File.WriteAllText(Path.Combine(other, "metadata"), "OriginalSourceUri=http://elsewhere.example/\r\n", System.Text.Encoding.Unicode);
            // Deleting our package first means that its presence afterwards shows the update wrote
            // it.
            File.Delete(ours);
            // The call is only started inside Ui; Result is read outside it, so the wait blocks
            // the test thread and not the UI thread.
            WithServer(served, xap => Assert.Equal(updates, Ui(() => UpdateModule.CheckUpdateAndDownload(xap)).Result));
            // -1 stands for a missing file, so one assertion covers both outcomes.
            Assert.Equal(updates ? 1200000 : -1, File.Exists(ours) ? new FileInfo(ours).Length : -1);
            Assert.False(File.Exists(Path.Combine(other, "application.xap")));
            Directory.Delete(other, true);
        }

        /// <summary>
        /// keepOpen cancels every close and counts it, so the main window stays open for the other
        /// tests.
        /// </summary>
        [Fact]
        public void UpdateShowsTheMessageThenClosesTheWindowAfterOk()
        {
            Ui(() => User.Logout()); // a signed-in user's running download would hold the close
            var closes = 0;
            EventHandler<ClosingEventArgs> keepOpen = (s, e) => { closes++; e.Cancel = true; };
            // The configuration object is changed in place to point XapUri at the second server,
            // and the finally block puts the old value back.
            var configuration = Ui(() => IoC.Get<IConfigurationManager>().ApiConfiguration);
            var xapUri = configuration.XapUri;
            WithServer("2.0.0.0", xap =>
            {
                try
                {
                    var update = Ui(() =>
                    {
                        configuration.XapUri = xap;
                        Application.Current.MainWindow.Closing += keepOpen;
                        // TryUpdateApplication is private, so it is called through reflection. The
                        // Task it returns is waited on only after the OK click.
                        return (Task)typeof(RootViewModel).GetMethod("TryUpdateApplication", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(RootModel, null);
                    });
                    var message = WaitForMessage(TextResources.Instance["update_title"]);
                    Assert.Equal(TextResources.Instance["update_message"], Ui(() => message.Subtitle));
                    // No close is attempted while the message is still unanswered.
                    Assert.Equal(0, closes);
                    Click(message, "OKButton");
                    Assert.True(update.Wait(10000));
                    // Exactly one close follows OK. keepOpen cancels it, and the program prints
                    // that the close was cancelled.
                    Assert.Equal(1, closes);
                    Assert.True(app.WasPrinted("main window close cancelled"));
                }
                finally
                {
                    Ui(() =>
                    {
                        Application.Current.MainWindow.Closing -= keepOpen;
                        configuration.XapUri = xapUri;
                    });
                }
            });
        }

        [Fact]
        public void UnhandledErrorIsMarkedHandledAndTheProgramKeepsRunning()
        {
            // The exception is thrown later, from a queued dispatcher callback, so it reaches the
            // program's unhandled-error handling rather than this Ui call.
            Ui(() => Deployment.Current.Dispatcher.BeginInvoke(() => throw new InvalidOperationException("deep link test error")));
            WaitUntil(() => app.WasPrinted("handled error: deep link test error"));
            Ui(() => { }); // the report to the page, queued by the handler, has run
            // The error was marked handled, so neither the unhandled-error line nor an HTML bridge
            // line may appear.
            Assert.False(app.WasPrinted("unhandled error: System.InvalidOperationException: deep link test error"));
            Assert.False(app.WasPrinted("HTML bridge"));
            // A sign-in and a refresh afterwards show that the program still answers.
            SignInAlice();
            Ui(() => RootModel.Videos.RemoveAt(0));
            Link("renroto://refresh");
            WaitUntil(() => RootModel.Videos.Count == 4);
        }

        /// <summary>Leaves the link where the protocol handler does and waits until the program has taken it.</summary>
        static void Link(string text)
        {
            // Personal is the fixture's scratch HOME folder, so the link lands where the program
            // looks for it.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Renroto", "deeplink.txt");
            // The handler's private static checker is reached through reflection, so the test can
            // wait on its event.
            var checker = (InputParameterChecker)typeof(DeeplinkHandler).GetField("inputParameterChecker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var taken = new ManualResetEventSlim();
            EventHandler<InputParameterEventArgs> seen = (s, e) => taken.Set();
            checker.InputParameterDetected += seen;
            try
            {
                // The text is written to a .tmp file and then moved into place, so the link file
                // appears in one step with its full text.
                File.WriteAllText(path + ".tmp", text + "\n");
                File.Move(path + ".tmp", path);
                // Waits up to 10 s; the finally block unsubscribes even when the wait fails.
                Assert.True(taken.Wait(10000), "link not taken");
            }
            finally
            {
                checker.InputParameterDetected -= seen;
            }
        }

        /// <summary>Closes the player, waits for its last ping, and puts f2's time code back to the data's 1800 s.</summary>
        static void ClosePlayer()
        {
            // Only a loaded film needs closing.
            if (Ui(() => PlayerModel.CurrentVideo != null))
            {
                // Counts all pings first. The wait below then needs a new one, so the closing ping
                // has reached the API replacement before the time code is reset.
                var pings = Pings();
                Ui(() => Messenger.Default.Send(new ClosePlayerMessage()));
                WaitUntil(() => !RootModel.IsShowPlayer && Pings() > pings);
            }
            // A seek ping at 1800 s sets f2's stored position back to the data's value, undoing
            // the positions saved by earlier plays.
            Ui(() => IoC.Get<ITrackingWebService>().TracePlayerActionAsync(PlayerPingType.Seek, "f2", TimeSpan.FromSeconds(1800))).Wait();
        }

        static void RemoveDownload(string id)
        {
            var video = Ui(() => RootModel.Videos.Single(v => v.Id == id));
            // Deleting through the film's command opens the confirm window, which is answered with
            // OK.
            if (Ui(() => video.DownloadState != DownloadState.NOT_AVAILABLE))
            {
                Ui(() => video.DeleteCommand.Execute(null));
                Click(WaitForMessage(TextResources.Instance["confirm_delete_title"]), "OKButton");
                WaitUntil(() => video.DownloadState == DownloadState.NOT_AVAILABLE);
            }
            // Also removes the record of this id directly from the records manager.
            Ui(() => IoC.Get<IRecordedVideosManager>().RemoveRecord(IoC.Get<IRecordedVideosManager>().RecordedVideos.FirstOrDefault(v => v.Id == id)));
        }

        /// <summary>A second API replacement serving a copy of the data with another appVersion.</summary>
        static void WithServer(string appVersion, Action<Uri> test)
        {
            // A GUID-named temp folder keeps each call's copy of the data apart.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "renroto-update-" + Guid.NewGuid().ToString("N"))).FullName;
            var data = Path.Combine(folder, "data.json");
            File.WriteAllText(data, File.ReadAllText(DataFile()).Replace("\"appVersion\": \"0.0.0.0\"", "\"appVersion\": \"" + appVersion + "\""));
            var server = new ApiServer.Server();
            // Port 8787 differs from the fixture's 8778, so both servers run at the same time.
            server.Start(8787, data);
            try
            {
                test(new Uri("http://127.0.0.1:8787/files/renroto.xap"));
            }
            finally
            {
                // The server is stopped and its folder deleted even when the test fails.
                server.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
