using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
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
    [Collection("App")]
    public class FilmsTests
    {
        readonly AppFixture app;
        const string Host = "http://127.0.0.1:8778/";
        static RootViewModel Root => RootViewModel.Instance;

        public FilmsTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void FilmsPageListsTheUsersFilmsNewestFirstWithTheirTexts()
        {
            SignInAlice();
            WaitUntil(() => Page() is MoviesPage);
            var films = Ui(() => ((MoviesViewModel)Page().DataContext).Videos);
            Assert.Same(Root.Videos, films);
            Assert.Equal(new[] { "f2", "f3", "f1", "f4" }, films.Select(v => v.Id));
            var f1 = films[2];
            Assert.Equal("The Long Road", f1.Title);
            Assert.Equal("Drama, Road movie", f1.Category);
            Assert.Equal("France, Belgium", f1.Country);
            Assert.Equal("1h35", f1.Duration);
            Assert.Equal("Two brothers cross the countryin an old car to bury their father.", f1.Description);
            Assert.Equal(Host + "files/posters/f1.png", ((BitmapImage)Ui(() => f1.Poster)).UriSource.ToString());
            Assert.Equal(0, f1.PlaybackProgression);
            Assert.Equal("Norway", films[0].Country);
            Assert.Equal("45 min", films[1].Duration);
            Assert.Equal(1800 / (112 * 60.0), films[0].PlaybackProgression, 6);
            // f1 has a key id and no licence in the store: unlimited; f2, f3, f4 expire in 400, 30 and 10 hours.
            Assert.Equal(new[] { "Normal", "TwoDays", "Infinite", "LastDay" }, films.Select(v => v.Availability));
            Assert.Equal(new[] { "24 hours left", "", "9 hours left" }, films.Skip(1).Select(v => v.License));
            Assert.StartsWith("Available until " + DateTime.Now.AddHours(400).ToString("dd/MM/yyyy"), films[0].License);
        }

        [Fact]
        public void UserWithoutFilmsGetsThePlaceholderWhoseLinkOpensTheWebsite()
        {
            SignIn("bob@example.com", "bob123", () => Root.PlaceHolderMessageTitle == "You have no films yet");
            Assert.Empty(Root.Videos);
            Assert.Equal(PlaceHolderStates.MessageState, Root.PlaceHolderState);
            Assert.Equal("Go to the website", Root.PlaceHolderRetryText);
            Assert.Contains("browser: " + Host, PrintedBy(() => Root.PlaceHolderRetryCommand.Execute(null)));
        }

        [Fact]
        public void PlaylistsPageListsThePlaylistsWithTheirCounts()
        {
            SignInAlice();
            Ui(() => Root.CurrentPage = RootViewModel.NavigationPage.MyPlaylists);
            WaitUntil(() => Page() is PlaylistsPage);
            var playlists = Ui(() => ((PlaylistsViewModel)Page().DataContext).Playlists);
            Assert.Same(Root.Playlists, playlists);
            Assert.Equal(new[] { "Weekend 2 films", "Documentaries 1 film" }, playlists.Select(p => p.Name + " " + p.VideosCountText));
            Assert.Equal(new[] { "f2", "f1" }, playlists[0].Videos.Select(v => v.Id));
            Assert.All(playlists, p => Assert.False(p.IsExpanded));
            Assert.True(Root.CanDisplayPlaylistsPage);
        }

        [Fact]
        public void LastPlayedPanelClosesAndContinuesFromTheTimeCode()
        {
            SignInAlice();
            Assert.Equal("f2", Root.LastPlayedVideo.Id);
            Assert.True(Root.CanDisplayLastPlayedVideo);
            Ui(() => Root.CloseLastPlayedVideoPanelCommand.Execute(null));
            Assert.False(Root.CanDisplayLastPlayedVideo);
            Ui(() => Messenger.Default.Send(new UpdateListMessage()));
            WaitUntil(() => Root.CanDisplayLastPlayedVideo);

            VideoPlayMessage played = null;
            var recipient = new object();
            Messenger.Default.Register<VideoPlayMessage>(recipient, m => played = m);
            try
            {
                Ui(() => Root.ContinuePlaybackCommand.Execute(null));
                EnterParentalCode("1234");
                WaitUntil(() => played != null && Root.IsShowPlayer);
            }
            finally
            {
                Messenger.Default.Unregister(recipient);
                var pings = Pings();
                Ui(() => Messenger.Default.Send(new ClosePlayerMessage()));
                WaitUntil(() => played == null || Pings() > pings);
            }
            Assert.Equal("f2", played.PlayedVideo.Id);
            Assert.Equal(1800, played.StartPosition);
            Assert.False(Root.CanDisplayLastPlayedVideo);
        }

        [Fact]
        public void UpdateListMessageReloadsTheLists()
        {
            SignInAlice();
            Ui(() =>
            {
                Root.Videos.RemoveAt(2);
                Root.Playlists.Clear();
                Messenger.Default.Send(new UpdateListMessage());
            });
            WaitUntil(() => Root.Videos.Count == 4 && Root.Playlists.Count == 2 && !Root.IsLoading);
            Assert.Equal(new[] { "f2", "f3", "f1", "f4" }, Root.Videos.Select(v => v.Id));
        }

        [Fact]
        public void OfflineTheDownloadedFilmsAndTheirPlaylistStayAndTheNetworkActionsShowThePopup()
        {
            SignInAlice();
            foreach (var film in Root.Videos.Where(v => v.Id == "f1" || v.Id == "f2").ToList())
            {
                Ui(() => film.DownloadCommand.Execute(null));
            }
            WaitUntil(() => Root.Videos.Count(v => v.DownloadState == DownloadState.Completed) == 2, 30);
            try
            {
                // Lost later: the lists stay, the actions that need the network show the popup.
                Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "0");
                WaitUntil(() => Root.IsOffline);
                Assert.Equal(4, Root.Videos.Count);
                var f3 = Root.Videos.Single(v => v.Id == "f3");
                foreach (var action in new Action[] { () => Root.LoginCommand.Execute(null), () => f3.DownloadCommand.Execute(null), () => f3.PlayCommand.Execute(null) })
                {
                    Assert.Contains(PrintedBy(action), l => l.StartsWith("window opened: You are offline"));
                    Ui(() => IoC.Get<IPopupManager>().CloseLastDisplayedPopup());
                }
                Assert.DoesNotContain(PrintedBy(() => Root.UserInfoClickedCommand.Execute(null)), l => l.StartsWith("window opened") || l.StartsWith("popup opened"));

                // At start (the signed-in user loaded again without network): only the downloaded films, their playlist rebuilt.
                Ui(() => Messenger.Default.Send(new AuthenticatedUserChangedMessage(true)));
                WaitUntil(() => !Root.IsLoading && Root.Playlists.Count == 1);
                Assert.Equal(new[] { "f2", "f1" }, Root.Videos.Select(v => v.Id));
                Assert.Null(((BitmapImage)Ui(() => Root.Videos[1].Poster)).UriSource);
                Ui(() => Root.CurrentPage = RootViewModel.NavigationPage.MyPlaylists);
                WaitUntil(() => Page() is PlaylistsPage);
                var weekend = Root.Playlists.Single();
                Assert.Equal("Weekend 2 films", weekend.Name + " " + weekend.VideosCountText);
                Assert.True(weekend.IsExpanded);
                Assert.All(weekend.Videos, v => Assert.Equal(1, v.PlaylistId));
            }
            finally
            {
                Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "1");
            }
            WaitUntil(() => !Root.IsOffline && Root.Videos.Count == 4);
            ClearDownloads();
        }

        [Theory]
        [InlineData(95.0, "1h35")]
        [InlineData(45.0, "45 min")]
        [InlineData(60.0, "1h00")]
        [InlineData(null, "")]
        public void DurationText(double? minutes, string text)
        {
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
            var end = DateTime.Now.AddSeconds(secondsLeft);
            var video = Ui(() => new VideoViewModel(new VideoItem { Id = "x", ExpirationDate = end }));
            Assert.Equal(availability, video.Availability);
            Assert.Equal(string.Format(license, end), video.License);
            Assert.Equal(availability == "Infinite", video.IsEST);
            Assert.Equal(availability != "Infinite", video.DisplayAvailability);
        }

        /// <summary>Signs alice in with the data's time codes (f1 at 0, f2 at 1800 s, last played), whatever other tests played.</summary>
        static void SignInAlice()
        {
            Ping("f1", 0);
            Ping("f2", 1800);
            SignIn("alice@example.com", "alice123", () => Root.Videos.Count == 4 && Root.Playlists.Count == 2 && Root.LastPlayedVideo != null);
        }

        static void SignIn(string email, string password, Func<bool> loaded)
        {
            Environment.SetEnvironmentVariable("NEXTENSIONS_INTERNET", "1");
            WaitUntil(() => !Root.IsOffline);
            ClearDownloads();
            Ui(() => IoC.Get<IUserInfoManager>().Logout());
            Assert.True(Ui(() => Root.Login(email, password)).Result);
            WaitUntil(() => !Root.IsLoading && loaded());
        }

        static void ClearDownloads()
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

        static FrameworkElement Page()
        {
            return (FrameworkElement)((Frame)((FrameworkElement)Application.Current.RootVisual).FindName("frame")).Content;
        }

        static void EnterParentalCode(string code)
        {
            WaitUntil(() => VisualTreeHelper.GetOpenPopups().Any(p => p.Child is ParentalCodeWindow));
            Ui(() =>
            {
                var box = (PasswordBox)VisualTreeHelper.GetOpenPopups().Select(p => p.Child).OfType<ParentalCodeWindow>().Single().FindName("ParentalPasswordBox");
                box.Password = code;
                box.Focus();
            });
            Launcher.Press(Key.Enter);
        }

        static void Ping(string id, int seconds)
        {
            using (var web = new WebClient())
            {
                web.Headers["X-Auth-Token"] = "token-alice";
                web.UploadString(Host + "api/tracking/player", "{\"type\":\"Seek\",\"videoId\":\"" + id + "\",\"position\":" + seconds + "}");
            }
        }

        static int Pings()
        {
            using (var web = new WebClient())
            {
                return web.DownloadString(Host + "debug/pings").Split(new[] { "\"user\"" }, StringSplitOptions.None).Length;
            }
        }

        string[] PrintedBy(Action action)
        {
            int count;
            lock (app.Printed) count = app.Printed.Count;
            Ui(action);
            lock (app.Printed) return app.Printed.Skip(count).ToArray();
        }
    }
}
