/*
 * Exercises the films, playlists, last-played panel and offline behaviour end to end against the
 * test server at Host. Each test signs a user in, reads RootModel and the shown page through Ui on
 * the UI thread, and polls with WaitUntil until the asynchronous loading settles. All tests share
 * the app held by the AppFixture, so SignIn first forces the network back on, clears downloads and
 * logs out. SignInAliceAtTheDataTimeCodes also posts Seek pings to reset alice's time codes before
 * she loads. PrintedBy captures the lines the app printed during one action, which is how browser
 * launches and opened windows are observed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.UserControls;
using Silverlight_renroto.ViewModels;
using Silverlight_renroto.Views.Films;
using Silverlight_renroto.Views.Movies;
using Silverlight_renroto.Views.Playlists;
using Xunit;
using static Silverlight_renroto.Tests.AppFixture;

namespace Silverlight_renroto.Tests
{
    /// <summary>
    /// Every class in the "App" collection gets the same AppFixture instance, and xUnit runs the
    /// collection's tests one at a time, so each test must reset the shared app state it relies on.
    /// </summary>
    [Collection("App")]
    public class FilmsTests
    {
        readonly AppFixture app;

        public FilmsTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void FilmsPageListsTheUsersFilmsNewestFirstWithTheirTexts()
        {
            SignInAliceAtTheDataTimeCodes();
            WaitUntil(() => ShownPage is MoviesPage);
            // The page's view model is read on the UI thread, and the page shows the very
            // collection RootModel holds rather than a copy.
            var films = Ui(() => ((MoviesViewModel)ShownPage.DataContext).Videos);
            Assert.Same(RootModel.Videos, films);
            // Newest first puts f2 ahead of f3, f1 and f4; f1 is therefore at index 2.
            Assert.Equal(new[] { "f2", "f3", "f1", "f4" }, films.Select(v => v.Id));
            var f1 = films[2];
            Assert.Equal("The Long Road", f1.Title);
            Assert.Equal("Drama, Road movie", f1.Category);
            Assert.Equal("France, Belgium", f1.Country);
            Assert.Equal("1h35", f1.Duration);
            Assert.Equal("Two brothers cross the countryin an old car to bury their father.", f1.Description);
            // The poster is a BitmapImage built on the UI thread from the server's files/posters
            // path.
            Assert.Equal(Host + "files/posters/f1.png", ((BitmapImage)Ui(() => f1.Poster)).UriSource.ToString());
            Assert.Equal(0, f1.PlaybackProgression);
            Assert.Equal("Norway", films[0].Country);
            Assert.Equal("45 min", films[1].Duration);
            // Progression is the time code over the duration in seconds: 1800 / (112 × 60) = 1800
            // / 6720 ≈ 0.267857, compared to six decimals.
            Assert.Equal(1800 / (112 * 60.0), films[0].PlaybackProgression, 6);
            // f1 has a key id and no licence in the store: unlimited; f2, f3, f4 expire in 400, 30 and 10 hours.
            Assert.Equal(new[] { "Normal", "TwoDays", "Infinite", "LastDay" }, films.Select(v => v.Availability));
            // After skipping f2, the order is f3, f1 and f4: f3 with 30 hours shows "24 hours
            // left", f1 unlimited shows nothing, and f4 with 10 hours shows "9 hours left".
            Assert.Equal(new[] { "24 hours left", "", "9 hours left" }, films.Skip(1).Select(v => v.License));
            // Only the date part of f2's text is compared.
            Assert.StartsWith("Available until " + DateTime.Now.AddHours(400).ToString("dd/MM/yyyy"), films[0].License);
        }

        [Fact]
        public void UserWithoutFilmsGetsThePlaceholderWhoseLinkOpensTheWebsite()
        {
            // Bob has no films, so the wait ends on the placeholder title instead of a film count.
            SignIn("bob@example.com", "bob123", () => RootModel.PlaceHolderMessageTitle == "You have no films yet");
            Assert.Empty(RootModel.Videos);
            Assert.Equal(PlaceHolderStates.MessageState, RootModel.PlaceHolderState);
            Assert.Equal("Go to the website", RootModel.PlaceHolderRetryText);
            // The placeholder's retry command opens the site root, seen as a printed "browser:"
            // line.
            Assert.Contains("browser: " + Host, PrintedBy(() => RootModel.PlaceHolderRetryCommand.Execute(null)));
        }

        [Fact]
        public void PlaylistsPageListsThePlaylistsWithTheirCounts()
        {
            SignInAliceAtTheDataTimeCodes();
            // Setting CurrentPage navigates; the page appears asynchronously, hence the wait.
            Ui(() => RootModel.CurrentPage = RootViewModel.NavigationPage.MyPlaylists);
            WaitUntil(() => ShownPage is PlaylistsPage);
            var playlists = Ui(() => ((PlaylistsViewModel)ShownPage.DataContext).Playlists);
            Assert.Same(RootModel.Playlists, playlists);
            // The count text switches between "films" and "film" with the number of videos.
            Assert.Equal(new[] { "Weekend 2 films", "Documentaries 1 film" }, playlists.Select(p => p.Name + " " + p.VideosCountText));
            Assert.Equal(new[] { "f2", "f1" }, playlists[0].Videos.Select(v => v.Id));
            // Online, every playlist starts collapsed; the offline rebuild below expands its
            // playlist instead.
            Assert.All(playlists, p => Assert.False(p.IsExpanded));
            Assert.True(RootModel.CanDisplayPlaylistsPage);
        }

        [Fact]
        public void LastPlayedPanelClosesAndContinuesFromTheTimeCode()
        {
            SignInAliceAtTheDataTimeCodes();
            Assert.Equal("f2", RootModel.LastPlayedVideo.Id);
            Assert.True(RootModel.CanDisplayLastPlayedVideo);
            // Closing the panel only hides it until the lists are reloaded.
            Ui(() => RootModel.CloseLastPlayedVideoPanelCommand.Execute(null));
            Assert.False(RootModel.CanDisplayLastPlayedVideo);
            Ui(() => Messenger.Default.Send(new UpdateListMessage()));
            // An UpdateListMessage reload brings the last-played panel back.
            WaitUntil(() => RootModel.CanDisplayLastPlayedVideo);

            VideoPlayMessage played = null;
            var recipient = new object();
            // A fresh recipient object lets Unregister remove just this handler from the shared
            // default messenger.
            Messenger.Default.Register<VideoPlayMessage>(recipient, m => played = m);
            try
            {
                Ui(() => RootModel.ContinuePlaybackCommand.Execute(null));
                // Continuing asks for the parental code before the play message is sent.
                EnterParentalCode();
                WaitUntil(() => played != null && RootModel.IsShowPlayer);
            }
            finally
            {
                Messenger.Default.Unregister(recipient);
                // The ping count taken before closing lets the wait below see the tracking call
                // that closing the player makes.
                var pings = Pings();
                Ui(() => Messenger.Default.Send(new ClosePlayerMessage()));
                // If playback never started there is nothing to close, so the wait ends at once.
                WaitUntil(() => played == null || Pings() > pings);
            }
            Assert.Equal("f2", played.PlayedVideo.Id);
            // Continuing starts at f2's 1800-second time code, which SignInAliceAtTheDataTimeCodes
            // set through its Seek ping.
            Assert.Equal(1800, played.StartPosition);
            Assert.False(RootModel.CanDisplayLastPlayedVideo);
        }

        [Fact]
        public void UpdateListMessageReloadsTheLists()
        {
            SignInAliceAtTheDataTimeCodes();
            Ui(() =>
            {
                // The lists are broken locally (a film removed, the playlists emptied) so that
                // only a reload from the server can restore 4 films and 2 playlists.
                RootModel.Videos.RemoveAt(2);
                RootModel.Playlists.Clear();
                Messenger.Default.Send(new UpdateListMessage());
            });
            WaitUntil(() => RootModel.Videos.Count == 4 && RootModel.Playlists.Count == 2 && !RootModel.IsLoading);
            Assert.Equal(new[] { "f2", "f3", "f1", "f4" }, RootModel.Videos.Select(v => v.Id));
        }

        [Fact]
        public void OfflineTheDownloadedFilmsAndTheirPlaylistStayAndTheNetworkActionsShowThePopup()
        {
            SignInAliceAtTheDataTimeCodes();
            foreach (var film in RootModel.Videos.Where(v => v.Id == "f1" || v.Id == "f2").ToList())
            {
                // Each download command is started on the UI thread; two films, f1 and f2, are
                // downloaded.
                Ui(() => film.DownloadCommand.Execute(null));
            }
            // Downloads take longer, so this wait is given the larger limit of 30.
            WaitUntil(() => RootModel.Videos.Count(v => v.DownloadState == DownloadState.Completed) == 2, 30);
            try
            {
                // Lost later: the lists stay, the actions that need the network show the popup.
                Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "0");
                // The app notices the variable change on its own; the films already loaded stay
                // listed.
                WaitUntil(() => RootModel.IsOffline);
                Assert.Equal(4, RootModel.Videos.Count);
                var f3 = RootModel.Videos.Single(v => v.Id == "f3");
                // Signing in, downloading and playing all need the network, and each one must open
                // the "You are offline" window.
                foreach (var action in new Action[] { () => RootModel.LoginCommand.Execute(null), () => f3.DownloadCommand.Execute(null), () => f3.PlayCommand.Execute(null) })
                {
                    Assert.Contains(PrintedBy(action), l => l.StartsWith("window opened: You are offline"));
                    // Each popup is closed before the next action so that its window does not
                    // carry over into the next check.
                    Ui(() => IoC.Get<IPopupManager>().CloseLastDisplayedPopup());
                }
                // The user-info command works offline and opens neither a window nor a popup.
                Assert.DoesNotContain(PrintedBy(() => RootModel.UserInfoClickedCommand.Execute(null)), l => l.StartsWith("window opened") || l.StartsWith("popup opened"));

                // At start (the signed-in user loaded again without network): only the downloaded films, their playlist rebuilt.
                Ui(() => Messenger.Default.Send(new AuthenticatedUserChangedMessage(true)));
                // Reloading the user offline keeps only the downloaded films and rebuilds a single
                // playlist from them.
                WaitUntil(() => !RootModel.IsLoading && RootModel.Playlists.Count == 1);
                Assert.Equal(new[] { "f2", "f1" }, RootModel.Videos.Select(v => v.Id));
                // Offline, f1 (now at index 1) gets a poster with no source.
                Assert.Null(((BitmapImage)Ui(() => RootModel.Videos[1].Poster)).UriSource);
                Ui(() => RootModel.CurrentPage = RootViewModel.NavigationPage.MyPlaylists);
                WaitUntil(() => ShownPage is PlaylistsPage);
                var weekend = RootModel.Playlists.Single();
                Assert.Equal("Weekend 2 films", weekend.Name + " " + weekend.VideosCountText);
                // The rebuilt offline playlist starts expanded, unlike the online ones.
                Assert.True(weekend.IsExpanded);
                // Both of its films carry the Weekend playlist's id, 1.
                Assert.All(weekend.Videos, v => Assert.Equal(1, v.PlaylistId));
            }
            finally
            {
                // The network is restored in finally so that a failed assertion does not leave
                // later tests offline.
                Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "1");
            }
            WaitUntil(() => !RootModel.IsOffline && RootModel.Videos.Count == 4);
            // Once the full online list is back, the downloaded files are removed for the next
            // tests.
            ClearDownloads();
        }

        [Theory]
        [InlineData(95.0, "1h35")]
        [InlineData(45.0, "45 min")]
        [InlineData(60.0, "1h00")]
        [InlineData(null, "")]
        public void DurationText(double? minutes, string text)
        {
            // Minutes become "XhMM" from one hour up and "N min" below: 95 → "1h35", 60 → "1h00",
            // 45 → "45 min"; a missing duration gives an empty text.
            Assert.Equal(text, Ui(() => new VideoViewModel(new VideoItem { Id = "x", Duration = minutes }).Duration));
        }

        [Theory]
        [InlineData(400 * 3600.0, "Normal", "Available until {0:dd/MM/yyyy} at {0:HH\\hmm}")]
        [InlineData(30.5 * 3600, "TwoDays", "24 hours left")]
        [InlineData(20.5 * 3600, "LastDay", "20 hours left")]
        [InlineData(1800.0, "LastDay", "Less than an hour left")]
        [InlineData(-60.0, "LastDay", "Less than an hour left")]
        [InlineData(400 * 86400.0, "Infinite", "")]
        public void AvailabilityFollowsTheConfigurationThresholds(double secondsLeft, string availability, string license)
        {
            // The expiry is set relative to now: 400 hours gives Normal, 30.5 hours gives TwoDays,
            // 20.5 hours, half an hour or an expiry already past gives LastDay, and 400 days gives
            // Infinite.
            var end = DateTime.Now.AddSeconds(secondsLeft);
            var video = Ui(() => new VideoViewModel(new VideoItem { Id = "x", ExpirationDate = end }));
            Assert.Equal(availability, video.Availability);
            // For Normal, the expected text is formatted from the same end date, with its date and
            // its hour and minute.
            Assert.Equal(string.Format(license, end), video.License);
            // Only Infinite films count as EST, and only the others display their availability.
            Assert.Equal(availability == "Infinite", video.IsEST);
            Assert.Equal(availability != "Infinite", video.DisplayAvailability);
        }

        /// <summary>Signs alice in with the data's time codes (f1 at 0, f2 at 1800 s, last played), whatever other tests played.</summary>
        static void SignInAliceAtTheDataTimeCodes()
        {
            Ping("f1", 0);
            Ping("f2", 1800);
            SignIn("alice@example.com", "alice123", () => RootModel.Videos.Count == 4 && RootModel.Playlists.Count == 2 && RootModel.LastPlayedVideo != null);
        }

        static void SignIn(string email, string password, Func<bool> loaded)
        {
            // The network is forced on and awaited first, since a previous test may have left the
            // app offline.
            Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "1");
            WaitUntil(() => !RootModel.IsOffline);
            ClearDownloads();
            // Logging out first makes the later load come from this user's login alone.
            Ui(() => User.Logout());
            // The login task must succeed; waiting on its Result blocks until the server has
            // answered.
            Assert.True(Ui(() => RootModel.Login(email, password)).Result);
            // The caller's predicate tells when this user's data has finished loading.
            WaitUntil(() => !RootModel.IsLoading && loaded());
        }

        static void Ping(string id, int seconds)
        {
            using (var web = new WebClient())
            {
                // The tracking call is made as alice through her token header.
                web.Headers["X-Auth-Token"] = "token-alice";
                // A Seek event at the given position becomes the film's time code on the server,
                // e.g. f2 at 1800 seconds.
                web.UploadString(Host + "api/tracking/player", "{\"type\":\"Seek\",\"videoId\":\"" + id + "\",\"position\":" + seconds + "}");
            }
        }

        List<string> PrintedBy(Action action)
        {
            // The print count taken before the action bounds the lines returned to those printed
            // while it ran on the UI thread.
            var mark = app.PrintedCount;
            Ui(action);
            return app.PrintedSince(mark);
        }
    }
}
