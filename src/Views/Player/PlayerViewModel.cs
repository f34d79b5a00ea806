/*
 * Drives a video player screen: play and close messages arrive through the nested listener, and
 * LoadVideo turns the chosen video into a single media playlist item, with an optional preroll
 * clip played first. The code behind the view has to pass the player control and the preroll
 * MediaElement in through the loaded commands, because the event handlers depend on them.
 * CurrentVideo is the shared state. Each async step saves it before awaiting and gives up if it
 * has changed by the time the await returns. AutoPlay, MustDisplayPreroll and IsPrerollPlaying
 * together decide whether opened media starts by itself. When playback ends, the player goes on to
 * the next playlist item or shows suggestions. Exit reports the resume position and tears the
 * source down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.SilverlightMediaFramework.Core;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using NExtensions;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using NExtensions.Input;
using NExtensions.Messaging;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;
using Silverlight_renroto.DALROVIO;
using Silverlight_renroto.ViewModels;

namespace Silverlight_renroto.Views.Player
{
    public class PlayerViewModel : CoreViewModel
    {
        #region Constructors

        public PlayerViewModel()
        {
            // The listener is kept in a field so it is referenced for as long as the view model
            // is, and so its registrations stay with it.
            listener = new MessageListener(this);
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Each registration forwards one message type to the matching handler on the target view
        /// model, through the base class's HandleMessage.
        /// </summary>
        private class MessageListener : MessageListenerBase<PlayerViewModel>
        {
            #region Constructors

            public MessageListener(PlayerViewModel vm)
                : base(vm)
            {
                Register<VideoPlayMessage>(msg => HandleMessage(target => target.HandleVideoPlayMessage(msg)));
                Register<RecordsChangedMessage>(
                    msg => HandleMessage(target => target.HandleRecordsChangedMessage(msg)));
                Register<DownloadStateChangedMessage>(
                    msg => HandleMessage(target => target.HandleDownloadStateChangedMessage(msg)));
                // A close message goes through the same Exit path as the exit command, so position
                // reporting and cleanup are identical either way.
                Register<ClosePlayerMessage>(msg => HandleMessage(target => target.HandleClosePlayerMessage(msg)));
            }

            #endregion
        }

        #endregion

        #region Fields

        /// <summary>
        /// The pattern is anchored at the start: a message beginning "6123 ..." matches, but
        /// "16123" or "612" does not. IsDrmError uses it to choose the licence error popup over the
        /// generic one.
        /// </summary>
        private static readonly Regex drmRegex = new Regex("^6\\d{3}", RegexOptions.Singleline);

        private bool autoPlay;
        private ICommand closeSuggestionsCommand;
        private VideoItem currentVideo;
        private VideoViewModel currentVideoData;
        private IList<VideoLink> endVideoSuggestions;
        private Command exitCommand;
        /// <summary>
        /// Set by LoadVideo for every request, even a repeated one. LoadSourceAsync reads it to
        /// choose between a local file with local subtitles and streaming with a DRM token.
        /// </summary>
        private bool fromDownload;
        private bool hasNextPlaylistItem;
        private bool isPrerollPlaying;
        private MessageListener listener;
        private Command mediaOpenedCommand;
        private ObservableCollection<PlaylistItem> mediaPlaylist;
        private Command<MouseButtonEventArgs> mouseLeftCommand;
        private Command nextCommand;
        private VideoViewModel nextPlaylistItem;
        private Command playCommand;
        private PlayerControl player;
        private Command<PlayerControl> playerLoadedCommand;
        private MediaElement prerollMediaElement;
        private Command<MediaElement> prerollMediaElementLoadedCommand;
        private Stream prerollSource;
        private bool showSuggestions;
        /// <summary>
        /// Replaced on every suggestion request and the previous one is cancelled, so a slow reply
        /// for an earlier video cannot overwrite the suggestions for the current one.
        /// </summary>
        private System.Threading.CancellationTokenSource suggestionsCts;

        /// <summary>
        /// Starts as Stopped, so the first Playing state after opening is not counted as a Resume;
        /// only a Paused to Playing transition is.
        /// </summary>
        private MediaPluginState previousMediaPluginState = MediaPluginState.Stopped;

        #endregion

        #region Properties

        public bool AutoPlay
        {
            get { return autoPlay; }
            set
            {
                autoPlay = value;
                RaisePropertyChanged("AutoPlay");
                RaisePropertyChanged("CanStartVideo");
            }
        }

        /// <summary>
        /// False while a preroll runs, so OnMediaOpened does not start the main video;
        /// PrerollMediaEnded or PrerollMediaFailed starts it instead. It is also false after
        /// ResetSource sets AutoPlay to false.
        /// </summary>
        public bool CanStartVideo
        {
            get { return AutoPlay && !IsPrerollPlaying; }
        }

        public ICommand CloseSuggestionsCommand
        {
            // Only hides the overlay; EndVideoSuggestions keeps its list for the next time the
            // video ends.
            get { return closeSuggestionsCommand ?? (closeSuggestionsCommand = new RelayCommand(() => ShowSuggestions = false)); }
        }

        public VideoItem CurrentVideo
        {
            get { return currentVideo; }
            // Every assignment builds a new VideoViewModel, even when the same video is set again.
            // The async loaders compare this field by reference to detect that the user moved on.
            set
            {
                currentVideo = value;

                if (value != null)
                {
                    CurrentVideoData = new VideoViewModel(currentVideo);
                }
                else CurrentVideoData = null;

                RaisePropertyChanged("CurrentVideo");
            }
        }

        public VideoViewModel CurrentVideoData
        {
            get { return currentVideoData; }
            set
            {
                currentVideoData = value;
                RaisePropertyChanged("CurrentVideoData");
            }
        }


        public IList<VideoLink> EndVideoSuggestions
        {
            get { return endVideoSuggestions; }
            set
            {
                endVideoSuggestions = value;
                RaisePropertyChanged("EndVideoSuggestions");
            }
        }

        public Command ExitCommand
        {
            get { return exitCommand ?? (exitCommand = new Command(Exit)); }
        }

        public bool HasNextPlaylistItem
        {
            get { return hasNextPlaylistItem; }
            set
            {
                hasNextPlaylistItem = value;
                RaisePropertyChanged("HasNextPlaylistItem");
            }
        }

        public bool IsPrerollPlaying
        {
            get { return isPrerollPlaying; }
            // MustDisplayPreroll is cleared whenever the old value was true. LoadSourceAsync sets
            // false to true, so MustDisplayPreroll survives. PlayVideo then sets true to false and
            // clears it, so the next playlist item plays without a preroll.
            set
            {
                if (isPrerollPlaying)
                {
                    MustDisplayPreroll = false;
                }

                isPrerollPlaying = value;
                RaisePropertyChanged("IsPrerollPlaying");
                RaisePropertyChanged("CanStartVideo"); // seems that a converter only evaluates once on load, that's why we add this line
            }
        }

        public Command MediaOpenedCommand
        {
            get { return mediaOpenedCommand ?? (mediaOpenedCommand = new Command(OnMediaOpened)); }
        }

        public ObservableCollection<PlaylistItem> MediaPlaylist
        {
            get { return mediaPlaylist; }
            set
            {
                mediaPlaylist = value;
                RaisePropertyChanged("MediaPlaylist");
            }
        }

        /// <summary>
        /// Set by HandleVideoPlayMessage from configuration and cleared through the
        /// IsPrerollPlaying setter. Items reached through NextCommand inherit whatever value is
        /// left.
        /// </summary>
        public bool MustDisplayPreroll { get; set; }

        public Command<MouseButtonEventArgs> MouseLeftCommand
        {
            get { return mouseLeftCommand ?? (mouseLeftCommand = new Command<MouseButtonEventArgs>(HandleMouseLeft)); }
        }

        public Command NextCommand
        {
            get { return nextCommand ?? (nextCommand = new Command(GoToNextPlaylistItem)); }
        }

        public VideoViewModel NextPlaylistItem
        {
            get { return nextPlaylistItem; }
            set
            {
                nextPlaylistItem = value;
                RaisePropertyChanged("NextPlaylistItem");
            }
        }

        /// <summary>
        /// Index in Playlist.Videos of the item after the current video, computed by
        /// RefreshNextPlayListItem; it may equal Count when nothing follows.
        /// </summary>
        public int NextPlaylistItemIndex { get; set; }

        public Command PlayCommand
        {
            get { return playCommand ?? (playCommand = new Command(Play)); }
        }

        public PlayerControl Player
        {
            get { return player; }
            // Handlers are removed from the old control before the new one is hooked, so a
            // replaced control stops calling back. Assigning the same control again is skipped,
            // which avoids subscribing twice.
            set
            {
                if (player != value)
                {
                    if (player != null)
                    {
                        player.SeekCompleted -= PlayerOnSeekCompleted;
                        player.MediaFailed -= PlayerMediaFailed;
                        player.MediaEnded -= PlayerMediaEnded;
                        player.PlayStateChanged -= PlayerOnPlayStateChanged;
                    }

                    player = value;

                    if (player != null)
                    {
                        player.SeekCompleted += PlayerOnSeekCompleted;
                        player.MediaFailed += PlayerMediaFailed;
                        player.MediaEnded += PlayerMediaEnded;
                        player.PlayStateChanged += PlayerOnPlayStateChanged;
                    }

                    RaisePropertyChanged("Player");
                }
            }
        }

        public Command<PlayerControl> PlayerLoadedCommand
        {
            get { return playerLoadedCommand ?? (playerLoadedCommand = new Command<PlayerControl>(PlayerLoaded)); }
        }

        public PlaylistViewModel Playlist { get; set; }

        public MediaElement PrerollMediaElement
        {
            get { return prerollMediaElement; }
            // Same swap pattern as Player but without a change notification; nothing in this class
            // binds to it, it only needs the events.
            set
            {
                if (prerollMediaElement != value)
                {
                    if (prerollMediaElement != null)
                    {
                        prerollMediaElement.MediaFailed -= PrerollMediaFailed;
                        prerollMediaElement.MediaEnded -= PrerollMediaEnded;
                    }

                    prerollMediaElement = value;

                    if (prerollMediaElement != null)
                    {
                        prerollMediaElement.MediaFailed += PrerollMediaFailed;
                        prerollMediaElement.MediaEnded += PrerollMediaEnded;
                    }
                }
            }
        }

        public Command<MediaElement> PrerollMediaElementLoadedCommand
        {
            get
            {
                return prerollMediaElementLoadedCommand
                       ?? (prerollMediaElementLoadedCommand =
                           new Command<MediaElement>(PrerollMediaElementLoaded));
            }
        }

        public Stream PrerollSource
        {
            get { return prerollSource; }
            set
            {
                prerollSource = value;
                RaisePropertyChanged("PrerollSource");
            }
        }

        public bool ShowSuggestions
        {
            get { return showSuggestions; }
            set
            {
                showSuggestions = value;
                RaisePropertyChanged("ShowSuggestions");
            }
        }

        /// <summary>
        /// Set per load by LoadVideo; PlayVideo seeks to it only when it is greater than zero.
        /// </summary>
        public int StartPosition { get; set; }

        #endregion

        #region Methods

        internal void HandleDownloadStateChangedMessage(DownloadStateChangedMessage msg)
        {
        }

        internal void HandleRecordsChangedMessage(RecordsChangedMessage msg)
        {
        }

        /// <summary>
        /// A message without a video is ignored. An unknown or missing playlist id leaves Playlist
        /// null, which turns off next-item chaining and offline playlist subtitle lookup.
        /// </summary>
        internal void HandleVideoPlayMessage(VideoPlayMessage msg)
        {
            if (msg?.PlayedVideo == null)
            {
                return;
            }

            if (msg.PlaylistId != null)
            {
                Playlist = RootViewModel.Instance.Playlists?.FirstOrDefault(p => p.Id == msg.PlaylistId);
            }
            else
            {
                Playlist = null;
            }

            var configurationManager = IoC.Get<IConfigurationManager>();
            // A preroll is shown only when configuration requires one and playback starts from the
            // beginning; resuming at position 120 skips it.
            MustDisplayPreroll = configurationManager.ApiConfiguration.PrerollRequired && msg.StartPosition <= 0;

            LoadVideo(msg.PlayedVideo, msg.StartPosition);
        }

        private static bool IsDrmError(Exception e)
        {
            return drmRegex.Match(e.Message).Success;
        }

        /// <summary>
        /// Nothing is reported when no video or player is set, so a second Exit after the first has
        /// cleared CurrentVideo does nothing.
        /// </summary>
        private void Exit()
        {
            if (CurrentVideo == null || Player == null)
            {
                return;
            }

            var position = TimeSpan.Zero;

            if (this.player != null && this.player.EndPosition != TimeSpan.Zero)
            {
                // Near the end the resume point becomes zero. With EndPosition at 100 minutes,
                // stopping at 96 minutes gives 96 percent, which is not below 95, so 0 is sent;
                // stopping at 40 minutes sends 2400 seconds.
                long onePercent = this.player.EndPosition.Ticks / 100;
                if (this.player.PlaybackPosition.Ticks / onePercent < 95)
                {
                    position = this.player.PlaybackPosition;
                }
            }

            // Truncated to whole seconds for the exit message; the tracking ping below gets the
            // full TimeSpan.
            var lastPlayedSecond = (int)position.TotalSeconds;
            IoC.Get<IMessenger>().Send(new ExitPlayerMessage(CurrentVideo.Id, lastPlayedSecond));

            TrackPlayerAction(PlayerPingType.ClosePlayer, position);

            Application.Current.Host.Content.IsFullScreen = false;

            // Clearing CurrentVideo makes any pending LoadSourceAsync or OnMediaOpened return
            // after its await. Disposing the first item's stream closes a file opened for a
            // downloaded video.
            CurrentVideo = null;
            MediaPlaylist?.FirstOrDefault()?.StreamSource?.Dispose();
            MediaPlaylist = null;
        }

        private void GoToNextPlaylistItem()
        {
            if (HasNextPlaylistItem)
            {
                // The count guard also covers a null Playlist or Videos, since a null comparison
                // is false.
                if (Playlist?.Videos?.Count > NextPlaylistItemIndex)
                {
                    // Recomputes the index from the still-current video before reading it.
                    // LoadVideo then recomputes it again relative to the newly loaded item.
                    RefreshNextPlayListItem(CurrentVideo);
                    VideoItem video = Playlist.Videos[NextPlaylistItemIndex].Video;
                    if (video != null)
                    {
                        LoadVideo(video);
                    }
                }
            }
        }

        private void HandleClosePlayerMessage(ClosePlayerMessage msg)
        {
            Exit();
        }

        /// <summary>
        /// Marking the routed event handled stops left clicks on the player from bubbling to parent
        /// elements.
        /// </summary>
        private void HandleMouseLeft(MouseButtonEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds one playlist item for CurrentVideo: delivery method, DRM or local file source,
        /// subtitles, audio tracks, then the optional preroll. MediaPlaylist is published last, so
        /// the player opens media only after AutoPlay and IsPrerollPlaying hold their final values.
        /// </summary>
        private async Task LoadSourceAsync()
        {
            VideoItem video = CurrentVideo;
            // The previous item's file stream is disposed before the playlist is replaced, so
            // switching videos does not leave the file handle open.
            this.MediaPlaylist?.FirstOrDefault()?.StreamSource?.Dispose();
            this.MediaPlaylist = null;

            if (this.Player != null)
            {
                this.Player.IsLoading = true;
            }

            // Only the first version with a streaming URI is used; if none has one, the no-content
            // popup is shown and no playlist is built.
            VideoVersion currentVersion = CurrentVideo.Versions.FirstOrDefault(v => v.StreamingUri != null);
            Uri streamingUri = currentVersion?.StreamingUri;

            if (streamingUri != null)
            {
                var item = new RenrotoPlaylistItem
                               {
                                   Title = CurrentVideo.Title
                               };

                // Adaptive when "manifest" appears after the first character or the URI ends with
                // ".ism": ".../film.ism" gives AdaptiveStreaming, while an ordinary file URI gives
                // NotSpecified.
                item.DeliveryMethod = streamingUri.OriginalString.IndexOf("manifest", StringComparison.OrdinalIgnoreCase) > 0 ||
                                      streamingUri.OriginalString.EndsWith(".ism", StringComparison.OrdinalIgnoreCase) ? DeliveryMethods.AdaptiveStreaming : DeliveryMethods.NotSpecified;
                
                if (!fromDownload)
                {
                    // DRM information, only needed for streaming
                    string drmLicenseRequestToken = await IoC.Get<IVideoWebService>().GetDrmTokenForVideoAsync(CurrentVideo.Id, DrmType.PlayReady);
                    // The user may have exited or chosen another video meanwhile; that load goes on
                    // alone.
                    if (CurrentVideo != video)
                    {
                        // Leaving here skips building the player source for the stale video; the
                        // newer load builds its own.
                        return;
                    }

                    // The token travels as the licence request's custom data.
                    item.LicenseAcquirer = new LicenseAcquirer
                                               {
                                                   ChallengeCustomData = drmLicenseRequestToken
                                               };
                }

                if (item.DeliveryMethod == DeliveryMethods.AdaptiveStreaming)
                {
                    // Smooth Streaming needs the "/manifest" suffix appended to a bare ".ism"
                    // endpoint, in any case, as for DeliveryMethod.
                    item.MediaSource = streamingUri.OriginalString.EndsWith("ism", StringComparison.OrdinalIgnoreCase)
                                           ? new Uri(streamingUri + "/manifest")
                                           : streamingUri;
                }
                else
                {
                    // Non-adaptive items play the recorded local file, not the streaming URI.
                    // FileShare.ReadWrite lets other handles keep reading and writing the file
                    // while it plays.
                    item.StreamSource = File.Open(IoC.Get<IRecordedVideosManager>().GetMovieFilePath(CurrentVideo), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }

                if (fromDownload)
                {
                    item.CustomMetadata.Add("id", CurrentVideo.Id);
                    item.CustomMetadata.Add("filepath", IoC.Get<IRecordedVideosManager>().GetMovieFilePath(CurrentVideo));
                    // The quality entry is the largest long value, written as text like the other
                    // metadata values.
                    item.CustomMetadata.Add("quality", long.MaxValue.ToString());
                    // For downloads, subtitle entries point at local files from the recorded
                    // videos manager, not at their web URLs.
                    item.Subtitles = currentVersion.Subtitles?.Select(s => new SubtitleData(s.Name, s.Lang, IoC.Get<IRecordedVideosManager>().GetSubtitlePath(s, CurrentVideo.Id))).ToArray();
                }
                else
                {
                    // set custom metadata so that the host website can drive the plugins
                    item.CustomMetadata.Add("streaming", true.ToString());
                    item.Subtitles = currentVersion.Subtitles?.Select(s => new SubtitleData(s.Name, s.Lang, s.Url)).ToArray();
                }

                // Source of the default subtitle: online it comes from the version, offline inside
                // a playlist from that playlist's offline data, otherwise from the video's single
                // offline setting. Any of these may be empty, which leaves no default.
                var defaultSubtitle = string.Empty;
                if (IoC.Get<INetworkConnectivity>().HasInternetAccess)
                {
                    // Online
                    defaultSubtitle = currentVersion.DefaultSubtitleLang;
                }
                else if (Playlist != null && CurrentVideo.OfflinePlaylistDatas != null)
                {
                    // Playlist - Offline
                    defaultSubtitle =
                        CurrentVideo.OfflinePlaylistDatas.FirstOrDefault(opd => opd.Id == Playlist.Id)
                                    ?.DefaultSubtitleLang;
                }
                else
                {
                    // Single - Offline
                    // Solution temporaire. Normalement, SingleDefaultSubtitle ne devrait pas être chargé quand on vient d'un téléchargement puisque le donaloader et l'échangeur de device sauvent la liste des liens de sous-titres
                    defaultSubtitle = CurrentVideo.SingleDefaultSubtitle;
                }

                // On sélectionne les sous-titres uniquement s'ils existent
                if (!String.IsNullOrEmpty(defaultSubtitle) && item.Subtitles != null && item.Subtitles.Any())
                {
                    // Matched on Key; when no subtitle has that key the default stays null and no
                    // track is preselected.
                    item.DefaultSubtitle = item.Subtitles.FirstOrDefault(s => s.Key == defaultSubtitle);
                }

                item.ForceSubtitles = currentVersion.ForceSubtitles;
                if (currentVersion.AudioLanguages != null)
                {
                    item.AudioDatas =
                        currentVersion.AudioLanguages.Select(a => new AudioData(a.Name, a.Lang)).ToArray();
                }

                var configurationManager = IoC.Get<IConfigurationManager>();

                // IsPrerollPlaying is set before the await so that a media-opened event arriving
                // meanwhile does not start the main video.
                if (MustDisplayPreroll)
                {
                    IsPrerollPlaying = true;
                    try
                    {
                        // The element is read before the await. If it is null, SetSource throws,
                        // the catch clears the flag, and the main video can start normally.
                        MediaElement mediaElement = PrerollMediaElement;

                        Stream stream = await configurationManager.GetStoredPreroll();
                        if (CurrentVideo != video)
                        {
                            return;
                        }
                        mediaElement.SetSource(stream);
                    }
                    catch
                    {
                        // Any failure to fetch or set the preroll falls back to playing the main
                        // video directly once the media opens.
                        IsPrerollPlaying = false;
                    }
                }
                else
                {
                    IsPrerollPlaying = false;
                }

                // AutoPlay is raised only after the preroll decision, so CanStartVideo reflects
                // both flags when OnMediaOpened checks it.
                AutoPlay = true;

                MediaPlaylist = new ObservableCollection<PlaylistItem> { item };
            }
            else
            {
                TextResources textResources = IoC.Get<ConfigurationHelper>().TextResources;
                IoC.Get<IPopupManager>().ShowMessage(textResources["player_error_nocontent_title"], textResources["player_error_nocontent_message"], "");
            }
        }

        private void LoadSuggestions(VideoItem video)
        {
            // The earlier request is cancelled even when this call then returns early, so results
            // for the previous video never land.
            suggestionsCts?.Cancel();

            // The config check uses == false, so a missing configuration or ApiConfiguration still
            // lets suggestions load; only an explicit false disables them.
            if (IoC.Get<IConfigurationManager>()?.ApiConfiguration?.EnableSuggestedFilms == false
                || string.IsNullOrEmpty(video?.Id)
                || !IoC.Get<INetworkConnectivity>().HasInternetAccess)
            {
                return;
            }

            suggestionsCts = new System.Threading.CancellationTokenSource();

            LoadSuggestions(video.Id, suggestionsCts.Token);
        }

        /// <summary>
        /// The web call takes no token, so cancellation is checked only after it returns. Every
        /// exception is swallowed, which leaves the previous suggestions in place.
        /// </summary>
        private async void LoadSuggestions(string id, System.Threading.CancellationToken token)
        {
            try
            {
                IList<VideoLink> suggestions = await IoC.Get<IVideoWebService>().GetSuggestionsAsync(id);
                if (!token.IsCancellationRequested)
                {
                    EndVideoSuggestions = suggestions;
                }
            }
            catch
            {
                // Do nothing
            }
        }
        
        private void LoadVideo(VideoItem playedVideo, int startPosition = 0)
        {
            // Computed before the equality check, so a repeated request for the same video still
            // refreshes this flag without reloading.
            fromDownload = IoC.Get<IRecordedVideosManager>().IsRecorded(playedVideo);

            // Requesting the video already loaded does nothing, and its StartPosition is ignored.
            if (CurrentVideo == playedVideo)
            {
                return;
            }

            // StartPosition is set before CurrentVideo so it is already in place when the media
            // later opens and PlayVideo seeks.
            StartPosition = startPosition;
            CurrentVideo = playedVideo;

            RefreshNextPlayListItem(CurrentVideo);

            // Suggestions
            LoadSuggestions(CurrentVideo);
            
            // Source
            LoadSourceAsync().NotAwaited();
        }        

        /// <summary>
        /// Runs when the player reports the media opened. A licence check for KID-bearing videos
        /// happens before start, and the video is recorded as played. Playback starts only when
        /// CanStartVideo allows it.
        /// </summary>
        private async void OnMediaOpened()
        {
            this.Player.IsLoading = false;
            if (CurrentVideo != null)
            {
                Guid? kid = CurrentVideo.KID;
                if (kid != null)
                {
                    await IoC.Get<ILicensesManager>().CheckLicense(kid.Value);
                    // The player may have been closed meanwhile.
                    if (CurrentVideo == null)
                    {
                        return;
                    }
                }

                // The downloading indicator is cleared only once the video's progress reaches 100.
                if (Player.IsDownloading && CurrentVideo?.ProgressValue == 100)
                {
                    Player.IsDownloading = false;
                }

                IoC.Get<IUserInfoManager>().AddContentToPlayedVideos(CurrentVideo.Id);

                if (CanStartVideo)
                {
                    PlayVideo();
                }
            }
        }

        /// <summary>
        /// Exceptions from the player are swallowed, so a play command on a player in a bad state
        /// does nothing.
        /// </summary>
        private void Play()
        {
            if (this.Player != null)
            {
                try
                {
                    Player.Play();
                }
                catch
                {
                }
            }
        }

        private void PlayerLoaded(PlayerControl playerControl)
        {
            Player = playerControl;
        }

        /// <summary>
        /// Inside a playlist, playback goes straight on to the next item. Otherwise the source is
        /// reset without autoplay, and suggestions are shown only for single videos when online and
        /// the list is non-empty.
        /// </summary>
        private void PlayerMediaEnded(object sender, EventArgs e)
        {
            if (HasNextPlaylistItem)
            {
                GoToNextPlaylistItem();
                return;
            }

            ResetSource();

            if (Playlist == null)
            {
                if (EndVideoSuggestions?.Any() == true && IoC.Get<INetworkConnectivity>().HasInternetAccess)
                {
                    ShowSuggestions = true;
                }
            }
        }

        /// <summary>
        /// Loading is cleared, the matching popup is awaited, and only then does Exit run, which
        /// reports the failed video's position and disposes its source.
        /// </summary>
        private async void PlayerMediaFailed(object sender, CustomEventArgs<Exception> e)
        {
            if (this.Player != null)
            {
                this.Player.IsLoading = false;
            }

            // show error message
            TextResources textResources = IoC.Get<ConfigurationHelper>().TextResources;
            if (IsDrmError(e.Value))
            {
                await IoC.Get<IPopupManager>().ShowMessageAsync(textResources["player_error_license_title"], textResources["player_error_license_message"], "");
            }
            else
            {
                await IoC.Get<IPopupManager>().ShowMessageAsync(textResources["player_error_mediafailed_title"], textResources["player_error_mediafailed_message"], "");
            }

            Exit();
        }

        private void PlayerOnPlayStateChanged(object sender, CustomEventArgs<MediaPluginState> customEventArgs)
        {
            // Preroll state changes are neither tracked nor stored, so previousMediaPluginState
            // keeps the main video's last state.
            if (this.IsPrerollPlaying)
            {
                return;
            }

            if (customEventArgs.Value == MediaPluginState.Paused)
            {
                TrackPlayerAction(PlayerPingType.Pause);
            }

            if (
                customEventArgs.Value == MediaPluginState.Playing
                && previousMediaPluginState == MediaPluginState.Paused)
            {
                TrackPlayerAction(PlayerPingType.Resume);
            }

            previousMediaPluginState = customEventArgs.Value;
        }

        private void PlayerOnSeekCompleted(object sender, EventArgs eventArgs)
        {
            TrackPlayerAction(PlayerPingType.Seek);
        }

        private void PlayVideo()
        {
            // Clearing the flag here also clears MustDisplayPreroll through the setter when a
            // preroll was running.
            IsPrerollPlaying = false;
            if (Player != null)
            {
                if (MediaPlaylist?.Count > 0)
                {
                    if (StartPosition > 0)
                    {
                        Player.SeekToPosition(StartPosition);
                    }

                    Player.Play();
                    // The FirstSecond ping is sent right after Play, with the position just sought
                    // to.
                    TrackPlayerAction(PlayerPingType.FirstSecond);
                }
            }
        }

        private void PrerollMediaElementLoaded(MediaElement mediaElement)
        {
            PrerollMediaElement = mediaElement;
        }

        private void PrerollMediaEnded(object sender, RoutedEventArgs e)
        {
            PlayVideo();
        }

        /// <summary>
        /// The main video starts only if a preroll source was set or a preroll was flagged as
        /// playing, so a failure on an element that never received a source is ignored.
        /// </summary>
        private void PrerollMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (PrerollMediaElement.Source != null || IsPrerollPlaying)
            {
                PlayVideo();
            }
        }

        private void RefreshNextPlayListItem(VideoItem playedVideo)
        {
            if (Playlist != null)
            {
                // IndexOf returns -1 for a video that is not in the playlist, which makes the next
                // index 0. With five items and the current one at index 2, the next index is 3 and
                // HasNextPlaylistItem is true; at index 4 it is 5 and false.
                NextPlaylistItemIndex = Playlist.Videos.IndexOf(v => v.Id == playedVideo.Id) + 1;
                HasNextPlaylistItem = Playlist.Videos.Count > NextPlaylistItemIndex;
                NextPlaylistItem = HasNextPlaylistItem ? Playlist.Videos[NextPlaylistItemIndex] : null;
            }
            else
            {
                NextPlaylistItem = null;
                HasNextPlaylistItem = false;
            }
        }

        /// <summary>
        /// AutoPlay is cleared first, then the same collection is set to null and back. Bindings
        /// see two changes and get the item again, while CanStartVideo stays false so the media
        /// does not start by itself.
        /// </summary>
        private void ResetSource()
        {
            ObservableCollection<PlaylistItem> mediaPlaylist = MediaPlaylist;
            AutoPlay = false;
            MediaPlaylist = null;
            MediaPlaylist = mediaPlaylist;
        }

        /// <summary>
        /// Track a player action at the specified position
        /// </summary>
        /// <param name="playerPingType">Type of action</param>
        /// <param name="ts">Position of the video</param>
        private void TrackPlayerAction(PlayerPingType playerPingType, TimeSpan ts)
        {
            // Nothing is sent without a player and a current video. The tracking call's task is
            // not awaited.
            if (Player != null && CurrentVideo != null)
            {
                IoC.Get<ITrackingWebService>().TracePlayerActionAsync(playerPingType, CurrentVideo.Id, ts);
            }
        }

        /// <summary>
        /// Track a player action at the specified position
        /// </summary>
        /// <param name="playerPingType">Type of action</param>
        private void TrackPlayerAction(PlayerPingType playerPingType)
        {
            // Reads the position from Player directly, so it is called only where Player is set:
            // player events and PlayVideo.
            TrackPlayerAction(playerPingType, Player.PlaybackPosition); // position actuelle du player
        }

        #endregion
    }
}
