/*
 * Drives the player end to end: the parental code, resume and rental questions, DRM licences,
 * downloaded and adaptive streams, track and quality choices, keyboard and mouse control,
 * playlists and end-of-film suggestions, the time code saved on exit, and SAMI and TTML caption
 * parsing. Film resets the shared app before each test by closing the player and every child
 * window, signing alice in and setting the film's time code, downloading it when asked. Play runs
 * a film's command and enters the parental code, and Answer clicks OK or Cancel on the message
 * window with the given title. App behaviour is observed through the lines the app prints, read
 * from the fixture's print count, and through PlayerModel and its PlayerControl.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using NExtensions;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.DALROVIO;
using Silverlight_renroto.DALROVIO.SAMI;
using Silverlight_renroto.UserControls;
using Silverlight_renroto.ViewModels;
using Silverlight_renroto.Views.Player;
using Xunit;
using static Silverlight_renroto.Tests.AppFixture;

namespace Silverlight_renroto.Tests
{
    /// <summary>
    /// Every class in the "App" collection gets the same AppFixture instance, and xUnit runs the
    /// collection's tests one at a time, so each test must reset the shared app state it relies on.
    /// </summary>
    [Collection("App")]
    public class PlaybackTests
    {
        readonly AppFixture app;

        public PlaybackTests(AppFixture app)
        {
            this.app = app;
        }

        static bool Shown => RootModel.IsShowPlayer;
        /// <summary>
        /// The topmost opened ChildWindow, or null when none is open.
        /// </summary>
        static ChildWindow Top => OpenedPopup<ChildWindow>();

        [Fact]
        public void PlayAsksTheParentalCodeThenShowsThePlayer()
        {
            var f1 = Film("f1", downloaded: true);
            // "0000" is a wrong code: the window stays open and shows its wrong-password text.
            Play(f1.PlayCommand, "0000");
            Assert.Equal(Visibility.Visible, Ui(() => Find<UIElement>((ParentalCodeWindow)Top, "wrongPasswordTextBlock").Visibility));
            Click(Top, "CancelButton");
            // Cancelling the code closes the window without showing the player.
            Assert.False(Ui(() => Top != null || Shown));
            // The default code, "1234", is accepted and the player opens.
            Play(f1.PlayCommand);
            WaitUntil(() => Top == null && Shown);
        }

        [Theory]
        [InlineData(true, 30)]
        [InlineData(false, 0)]
        public void ATimeCodeAsksWhetherToResumeAndOnlyAStartFromZeroPlaysThePrerollFirst(bool resume, int start)
        {
            // f1 is downloaded with a 30-second time code, which makes the player ask whether to
            // resume.
            var f1 = Film("f1", 30, true);
            var mark = app.PrintedCount;
            Play(f1.PlayCommand);
            Answer("Resume where you stopped?", resume);
            WaitUntil(() => PlayerModel.Player.PlayState == MediaPluginState.Playing);
            Assert.Equal(start, Ui(() => PlayerModel.StartPosition));
            Assert.True(Ui(() => PlayerModel.Player.PlaybackPosition.TotalSeconds) >= start);
            var seen = app.PrintedSince(mark);
            var preroll = seen.IndexOf("media: played stream");
            // The preroll stream is printed only when starting from zero; when resuming, IndexOf
            // gives -1, which still sorts before the play line.
            Assert.Equal(resume, preroll < 0);
            Assert.True(preroll < seen.IndexOf("player: play"));
        }

        [Fact]
        public void AFirstPlayWarnsOfTheLicenceAndCancelStops()
        {
            // f3 has never been played, so playing it warns that the rental period starts.
            Play(Film("f3").PlayCommand);
            Answer("Your rental period starts now", false);
            Assert.False(Ui(() => Top != null || Shown));
        }

        [Fact]
        public void StreamingCarriesTheDrmTokenAndTheRefusedLicenceClosesThePlayer()
        {
            Play(Film("f3").PlayCommand);
            Answer("Your rental period starts now");
            WaitUntil(() => Shown && PlayerModel.MediaPlaylist != null);
            // The licence request of the first playlist item carries a DRM token beginning with
            // "drm-f3-".
            Assert.StartsWith("drm-f3-", Ui(() => ((RenrotoPlaylistItem)PlayerModel.MediaPlaylist[0]).LicenseAcquirer.ChallengeCustomData));
            // The licence is refused, and confirming the error message closes the player.
            Answer("Licence error");
            WaitUntil(() => !Shown);
        }

        [Fact]
        public void ExitWhileTheDrmTokenIsAskedLeavesNoPlaylistBehind()
        {
            var f3 = Film("f3");
            Ui(() =>
            {
                // The play message and the exit are sent in one UI call, so the exit arrives while
                // the DRM token is still being requested.
                IoC.Get<IMessenger>().Send(new VideoPlayMessage(f3.Video, timecode: 30));
                PlayerModel.ExitCommand.Execute(null);
            });
            // The wait gives a late token reply time to arrive; it must not create a playlist or a
            // window after the exit.
            Thread.Sleep(1000);
            Assert.True(Ui(() => PlayerModel.MediaPlaylist == null && Top == null));
        }

        [Fact]
        public void AFilmWithoutStreamingUriShowsTheNoContentMessage()
        {
            // Film is called only to reset the app and sign alice in.
            Film("f1");
            // The single version has no streaming address, so after the rental warning the "Film
            // unavailable" message appears.
            Play(Ui(() => new VideoViewModel(new VideoItem { Id = "f0", Title = "None", Versions = new[] { new VideoVersion() } })).PlayCommand);
            Answer("Your rental period starts now");
            Answer("Film unavailable");
        }

        [Fact]
        public void AMediaFailureWithoutDrmCodeShowsThePlaybackError()
        {
            Film("f1");
            // The relative file cannot be loaded, and a media failure without a DRM code shows the
            // playback error.
            Ui(() => PlayerModel.Player.Playlist = new ObservableCollection<PlaylistItem> { new PlaylistItem { MediaSource = new Uri("missing.mp4", UriKind.Relative) } });
            Answer("Playback error");
        }

        [Fact]
        public void ADownloadedFilmPlaysFromItsFileIsMarkedPlayedAndItsActionsArePinged()
        {
            var types = new[] { "FirstSecond", "Pause", "Resume", "Seek", "ClosePlayer" };
            // Ping counts per event type are taken before playing, so that only the increases
            // caused by this play are checked.
            var before = types.Select(t => Pings(t, "f1")).ToArray();
            var mark = app.PrintedCount;
            PlayF1();
            // A downloaded film opens from its local file, seen as an "open" line ending in
            // f1.mp4.
            Assert.Contains(app.PrintedSince(mark), l => l.StartsWith("player: open") && l.EndsWith("f1.mp4"));
            Assert.True(Ui(() => User.HasPlayedVideo("f1")));
            // Space pauses, Space again resumes, and Right seeks, producing the Pause, Resume and
            // Seek pings.
            foreach (var key in new[] { Key.Space, Key.Space, Key.Right })
            {
                Launcher.Press(key);
            }
            // Exiting sends the ClosePlayer ping; the wait needs all five types, FirstSecond
            // included, to have grown.
            Ui(() => PlayerModel.ExitCommand.Execute(null));
            WaitUntil(() => types.Select(t => Pings(t, "f1")).Zip(before, (now, then) => now > then).All(b => b));
        }

        [Fact]
        public void SubtitlesAndAudioLanguagesBecomeTheChoiceWithTheDefaultShownAndAnotherLoadedOnChoice()
        {
            var mark = app.PrintedCount;
            var player = PlayF1();
            // The caption tracks are listed English first, with "en" selected by default, while
            // the audio tracks list French first; having both lists gives the language choice.
            Assert.Equal("English,Français|en|Français,English|True", Ui(() => $"{Names(player.CaptionTracks)}|{player.SelectedCaptionTrack.Key}|{Names(player.AudioTracks)}|{player.HasLanguageChoice}"));
            // The default English caption is printed once playback reaches it.
            WaitUntil(() => app.PrintedSince(mark).Contains("captions: Are we there yet?"));
            Ui(() => player.SelectedCaptionTrack = player.CaptionTracks[1]);
            // Choosing the French track loads its three captions.
            WaitUntil(() => player.Captions.Count == 3);
            Ui(() => player.SeekToPosition(1.5));
            // At 1.5 seconds the French file's first cue, which spans 1 to 3 seconds, is shown.
            Assert.Contains("captions: On arrive bientôt ?", app.PrintedSince(mark));
        }

        [Fact]
        public void ADownloadedFilmPlaysWithItsKeptManifestsStreamsAndItsOtherAudioLanguageIsSelectedOnChoice()
        {
            var mark = app.PrintedCount;
            var player = PlayF1();
            // The kept manifest offers Auto plus two bitrates, and the label shows HD.
            Assert.Equal("Auto,3000 kbps,1000 kbps|HD", Ui(() => string.Join(",", player.AvailableVideoQualities.Select(q => q.DisplayName)) + "|" + player.VideoQualityLabel));
            Ui(() => player.SelectedAudioTrack = player.AudioTracks[1]);
            // Choosing the second audio track switches the selected streams to English audio.
            WaitUntil(() => app.PrintedSince(mark).Contains("player: streams video, audio_en"));
        }

        [Fact]
        public void AnAdaptiveStreamGivesTheQualityChoiceItsLabelAndItsTextTrack()
        {
            var mark = app.PrintedCount;
            // A standalone PlayerControl plays the server's adaptive manifest directly, without
            // going through a film or PlayerModel.
            var player = Ui(() => new PlayerControl { Playlist = new ObservableCollection<PlaylistItem> { new RenrotoPlaylistItem { DeliveryMethod = DeliveryMethods.AdaptiveStreaming, MediaSource = new Uri(Host + "files/media/mountain.ism/manifest") } } });
            WaitUntil(() => player.PlayState == MediaPluginState.Playing);
            // The manifest's one text stream becomes the only caption track.
            Assert.Equal("Auto,3000 kbps,1000 kbps|HD|textstream_de", Ui(() => string.Join(",", player.AvailableVideoQualities.Select(q => q.DisplayName)) + "|" + player.VideoQualityLabel + "|" + player.CaptionTracks.Single().DisplayName));
            Ui(() => player.SelectedCaptionTrack = player.CaptionTracks[0]);
            // Selecting that caption track adds its text stream to the streams being played.
            WaitUntil(() => app.PrintedSince(mark).Contains("player: streams video, audio_de, textstream_de"));
            Ui(() => player.SelectedVideoQuality = player.AvailableVideoQualities[2]);
            // Forcing 1000 kbps, at index 2, is no longer HD.
            Assert.False(Ui(() => player.IsHd));
            // Clearing the playlist stops this extra player.
            Ui(() => player.Playlist = null);
        }

        [Fact]
        public void SpaceAndAClickPlayOrPauseEscapeAndADoubleClickLeaveOrEnterFullScreen()
        {
            var player = PlayF1();
            var media = Ui(() => player.Descendants<MediaElement>().First());
            Launcher.Press(Key.Space);
            Assert.Equal(MediaPluginState.Paused, Ui(() => player.PlayState));
            Launcher.Press(Key.Space);
            Assert.Equal(MediaPluginState.Playing, Ui(() => player.PlayState));
            // A single click on the media pauses; the state changes asynchronously, hence the
            // wait.
            Launcher.Click(media, new Point(5, 5));
            WaitUntil(() => player.PlayState == MediaPluginState.Paused);
            // Two quick clicks make a double click, which enters full screen.
            Launcher.Click(media, new Point(5, 5));
            Launcher.Click(media, new Point(5, 5));
            Assert.True(Ui(() => Application.Current.Host.Content.IsFullScreen));
            // Escape leaves full screen.
            Launcher.Press(Key.Escape);
            Assert.False(Ui(() => Application.Current.Host.Content.IsFullScreen));
        }

        [Theory]
        [InlineData(Key.Left, 40, 10)]
        [InlineData(Key.Left, 20, 0)]
        [InlineData(Key.Right, 60, 90)]
        [InlineData(Key.Right, 100, 120)]
        public void ArrowKeysSeekThirtySecondsWithinTheFilm(Key key, int from, int to)
        {
            var player = PlayF1();
            // The player is paused first so that the position does not move between the seek and
            // the check.
            Ui(() => { player.Pause(); player.SeekToPosition(from); });
            Launcher.Press(key);
            // Arrows move 30 seconds and stop at the film's bounds: 40 → 10, 20 → 0 rather than
            // -10, 60 → 90, and 100 → 120 rather than 130.
            Assert.Equal(to, Ui(() => player.PlaybackPosition.TotalSeconds));
        }

        [Fact]
        public void AtTheEndThePlaylistGoesOnAndASingleFilmOffersTheSuggestions()
        {
            Download(Film("f2"));
            // Playlist 1 is Weekend, holding f2 then f1.
            var weekend = Ui(() => RootModel.Playlists.First(p => p.Id == 1));
            // A zero time code and a film already marked as played let f2 start without the resume
            // or rental questions seen in the other tests.
            Ui(() => { weekend.Videos[0].PlaybackTimeCode = 0; User.AddContentToPlayedVideos("f2"); });
            Play(weekend.PlayCommand);
            WaitUntil(() => PlayerModel.CurrentVideo?.Id == "f2" && PlayerModel.HasNextPlaylistItem && PlayerModel.Player.PlayState == MediaPluginState.Playing);
            // Ending f2 moves on to f1, the last item, so no next item remains.
            Ui(() => PlayerModel.Player.EndMedia());
            WaitUntil(() => PlayerModel.CurrentVideo.Id == "f1" && !PlayerModel.HasNextPlaylistItem && PlayerModel.Player.PlayState == MediaPluginState.Playing);
            Ui(() => PlayerModel.Player.EndMedia());
            // The end of a playlist does not offer suggestions.
            Assert.False(Ui(() => PlayerModel.ShowSuggestions));
            PlayF1();
            Ui(() => PlayerModel.Player.EndMedia());
            // Ending a single film shows suggestions, here the other films f2, f3 and f4.
            Assert.Equal("True f2,f3,f4", Ui(() => PlayerModel.ShowSuggestions + " " + string.Join(",", PlayerModel.EndVideoSuggestions.Select(s => s.Id))));
        }

        [Theory]
        [InlineData(false, 113, 113)]
        [InlineData(true, 114, 0)]
        public void ExitSendsTheResumeSecondZeroFrom95PercentWhichBecomesTheTimeCode(bool byMessage, int at, int timecode)
        {
            // f1 lasts 120 seconds, so 95% is 114 seconds.
            var player = PlayF1();
            Ui(() =>
            {
                player.Pause();
                player.SeekToPosition(at);
                // Both ways of closing the player, the message and the exit command, are
                // exercised.
                if (byMessage)
                    IoC.Get<IMessenger>().Send(new ClosePlayerMessage());
                else
                    PlayerModel.ExitCommand.Execute(null);
            });
            // At 113 seconds the time code is kept; at 114, which is 95%, it becomes 0; -1 means
            // the player was still shown.
            Assert.Equal(timecode, Ui(() => Shown ? -1 : RootModel.Videos.First(v => v.Id == "f1").PlaybackTimeCode));
        }

        [Theory]
        [InlineData("f1_en.smi", "1-3.5 Are we there yet?|3.5-6 Not even close.|8-10 Then wake me up in Lyon.")]
        [InlineData("f1_fr.xml", "1-3 On arrive bientôt ?|3.5-5.5 Même pas à moitié.|8-10 Alors réveille-moi à Lyon.")]
        public void SamiAndTtmlFilesBecomeCaptionRegions(string file, string regions)
        {
            // CaptionTrack reads a subtitle file next to the data file, SAMI (.smi) or TTML
            // (.xml), into timed regions.
            var track = new CaptionTrack(null, Path.Combine(Path.GetDirectoryName(DataFile()), "files/subtitles", file));
            // Each region prints its begin and end in seconds and the text of its first child.
            Assert.Equal(regions, string.Join("|", track.Captions.Select(r => $"{r.Begin.TotalSeconds}-{r.End.TotalSeconds} {r.Children[0].Content}")));
        }

        [Fact]
        public void SamiCuesAreReadPerLanguageClassAndEndAtTheNextSyncOfTheirLanguage()
        {
            // One SAMI body with cues in two language classes, EN and FR.
            var languages = SmiParser.ParseSmiFile("<SAMI><BODY><SYNC Start=0><P Class=EN>One<br>two<P Class=FR>Un\n<SYNC Start=1500><P Class=EN>&nbsp;\n<SYNC Start=2000><P Class=FR>Deux &amp; <i>trois</i></BODY></SAMI>");
            // A cue ends at its own language's next sync: EN "One" ends at 1.5 where the &nbsp;
            // cue blanks it without producing one, and FR "Un" ends at 2; <br> becomes a newline,
            // entities are decoded, tags dropped, and the last cue has an automatic duration.
            Assert.Equal("EN: 0+1.5 One\ntwo / FR: 0+2 Un, 2+auto Deux & trois", string.Join(" / ", languages.Select(l => l.Key + ": " + string.Join(", ", l.Value.Select(m => $"{m.Position.TotalSeconds}+{(m.Duration.HasTimeSpan ? m.Duration.TimeSpan.TotalSeconds.ToString() : "auto")} {m.Content}")))));
        }

        // Alice signed in, the player and any window closed; the film with the given time code, downloaded if asked.
        static VideoViewModel Film(string id, int timecode = 0, bool downloaded = false)
        {
            // The player and every child window are closed on the UI thread so that the test
            // starts from a clean screen.
            Ui(() =>
            {
                IoC.Get<IMessenger>().Send(new ClosePlayerMessage());
                // Closing a window may leave another beneath it, so windows are closed until none
                // is on top.
                while (Top != null)
                    Top.Close();
            });
            SignInAlice();
            var film = Ui(() => RootModel.Videos.First(v => v.Id == id));
            // The time code is set locally after sign-in, where it decides whether the resume
            // question appears.
            Ui(() => film.PlaybackTimeCode = timecode);
            if (downloaded)
                Download(film);
            return film;
        }

        static void Download(VideoViewModel film)
        {
            // A film never downloaded starts a new download, and any other state resumes the
            // existing one.
            Ui(() => (film.DownloadState == DownloadState.NOT_AVAILABLE ? film.DownloadCommand : film.ResumeDownloadCommand).Execute(null));
            // Downloads get the longest limit, 60.
            WaitUntil(() => film.DownloadState == DownloadState.DOWNLOADED, 60);
        }

        static PlayerControl PlayF1()
        {
            // f1 is downloaded and played with the accepted parental code, so no question is asked
            // before playback.
            Play(Film("f1", downloaded: true).PlayCommand);
            WaitUntil(() => PlayerModel.Player.PlayState == MediaPluginState.Playing);
            return Ui(() => PlayerModel.Player);
        }

        static void Play(RelayCommand play, string code = "1234")
        {
            Ui(() => play.Execute(null));
            // The code is entered after the command, since the command is what opens the parental
            // code window.
            EnterParentalCode(code);
        }

        static void Answer(string title, bool ok = true)
        {
            // The message window with this title is awaited, then OK or Cancel is clicked.
            Click(WaitForMessage(title), ok ? "OKButton" : "CancelButton");
        }

        static string Names(IEnumerable<TrackDescriptor> tracks) => string.Join(",", tracks.Select(t => t.DisplayName));
    }
}
