/*
 * Extends the Silverlight Media Framework player with download-aware playback. For each playlist
 * item it builds a Smooth Streaming cache provider from the item's custom metadata, follows the
 * asset manager's download progress, and limits MaximumPosition and a seek-blocking grid to the
 * downloaded share. When media opens, FillTracks turns the segment's streams and the item's audio
 * and subtitle data into bindable track, caption and quality lists. Changes to the Selected*
 * dependency properties are routed back into stream selection through SelectMediaStream, the
 * captions plugin or the video track list, and playlist changes clear that state. Input comes from
 * a root-visual key handler attached while the control is loaded and from a mouse handler that
 * tells single from double clicks with a timer.
 */
using JetBrains.Annotations;
using Microsoft.SilverlightMediaFramework.Core;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Utilities;
using Microsoft.SilverlightMediaFramework.Utilities.Metadata;
using Microsoft.SilverlightMediaFramework.Utilities.Workarounds;
using Microsoft.Web.Media.SmoothStreaming;
using Silverlight_renroto.Core;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.MediaPlatform.EnhancedMovies.Cache;
using NExtensions.Messaging;
using NExtensions.Connectivity;
using SmoothStreamingCacheImpl = Microsoft.MediaPlatform.EnhancedMovies.Cache.SmoothStreamingCacheImpl;
using Microsoft.SilverlightMediaFramework.Core.Accessibility.Captions;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Impl;
using NExtensions.Input;

namespace Silverlight_renroto.DALROVIO
{
    public class PlayerControl : SMFPlayer
    {
        #region  Attributes

        /// <summary>
        /// Window for a second click: a second qualifying click within 300 ms counts as a double
        /// click, and otherwise the timer's tick handles the first click as a single click.
        /// </summary>
        private static readonly TimeSpan doubleClickInterval = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// Runs only between a first click and either a second click or the end of the window;
        /// IsEnabled is how OnMouseLeftButtonUp tells whether a click is the second of a pair.
        /// </summary>
        private readonly DispatcherTimer doubleClickTimer;
        
        /// <summary>
        /// Replaced on every caption selection; cancelling the previous source signals any caption
        /// load still running for an earlier selection.
        /// </summary>
        private CancellationTokenSource captionTrackSelectionTokenSource;

        /// <summary>
        /// Asset manager for the current item; kept so its DownloadProgress handler can be detached
        /// before a new item's manager replaces it.
        /// </summary>
        private PIFFAssetManager currentDownloader;
                                          
        /// <summary>
        /// Last reported download progress as a percentage from 0 to 100. It is reapplied when
        /// media opens and scales MaximumPosition on every position change.
        /// </summary>
        private double downloadPercentage;

        private Slider downloadSlider;

        private Command playCommand;

        private Grid seekBlocker;

        private Command<double> seekToPositionCommand;

        #endregion

        #region Dependancy Properties

        public static readonly DependencyProperty AudioTracksProperty = DependencyProperty.Register("AudioTracks", typeof(TrackDescriptor[]), typeof(PlayerControl), null);

        public static readonly DependencyProperty AvailableVideoQualitiesProperty = DependencyProperty.Register("AvailableVideoQualities", typeof(VideoQuality[]), typeof(PlayerControl), null);

        public static readonly DependencyProperty CaptionTracksProperty = DependencyProperty.Register("CaptionTracks", typeof(TrackDescriptor[]), typeof(PlayerControl), null);

        public static readonly DependencyProperty HasLanguageChoiceProperty = DependencyProperty.Register("HasLanguageChoice", typeof(bool), typeof(PlayerControl), null);

        public static readonly DependencyProperty HasNextPlaylistItemProperty = DependencyProperty.Register("HasNextPlaylistItem", typeof(bool), typeof(PlayerControl), new PropertyMetadata(false));

        /// <summary>
        /// The change callback recomputes IsDownloadingAndOffline, so that property follows both
        /// download state and connectivity.
        /// </summary>
        public static readonly DependencyProperty IsDownloadingProperty = DependencyProperty.Register(
            "IsDownloading",
            typeof(bool),
            typeof(PlayerControl),
            new PropertyMetadata(
                OnIsDownloadingPropertyChanged));

        public static readonly DependencyProperty IsDownloadingAndOfflineProperty =
            DependencyProperty.Register(
                "IsDownloadingAndOffline",
                typeof(bool),
                typeof(PlayerControl),
                null);

        public static readonly DependencyProperty IsHdProperty = DependencyProperty.Register("IsHd", typeof(bool), typeof(PlayerControl), null);

        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
            "IsLoading",
            typeof(bool),
            typeof(PlayerControl),
            new PropertyMetadata(
                false));

        public static readonly DependencyProperty MaximumPositionProperty =
            DependencyProperty.Register(
                "MaximumPosition",
                typeof(TimeSpan),
                typeof(PlayerControl),
                null);

        [UsedImplicitly]
        public static readonly DependencyProperty MouseLeftCommandProperty = DependencyProperty.Register("MouseLeftCommand", typeof(ICommand), typeof(PlayerControl), null);

        /// <summary>
        /// Identifies the <see cref="NextCommand"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty NextCommandProperty = DependencyProperty.Register("NextCommand", typeof(ICommand), typeof(PlayerControl), new PropertyMetadata(null));

        public static readonly DependencyProperty NextPlaylistItemProperty =
            DependencyProperty.Register(
                "NextPlaylistItem",
                typeof(VideoViewModel),
                typeof(PlayerControl),
                new PropertyMetadata(null));

        /// <summary>
        /// The callback forwards old and new values to OnSelectedAudioTrackChanged, which switches
        /// the audio stream. The callbacks of the two properties below do the same for captions and
        /// video quality. Like any dependency property callback, they run only when the value
        /// actually changes.
        /// </summary>
        public static readonly DependencyProperty SelectedAudioTrackProperty = 
            DependencyProperty.Register(
                "SelectedAudioTrack",
                typeof(TrackDescriptor),
                typeof(PlayerControl), new PropertyMetadata(
                    
                    (d, e) => ((PlayerControl)d).OnSelectedAudioTrackChanged(
                        (TrackDescriptor)e.OldValue,
                        (TrackDescriptor)e.NewValue)));

        public static readonly DependencyProperty SelectedCaptionTrackProperty = DependencyProperty.Register(
            "SelectedCaptionTrack",
            typeof(TrackDescriptor),
            typeof(PlayerControl),
            new PropertyMetadata(
                (d, e) => ((PlayerControl)d).OnSelectedCaptionTrackChanged(
                    (TrackDescriptor)e.OldValue,
                    (TrackDescriptor)e.NewValue)));

        public static readonly DependencyProperty SelectedVideoQualityProperty = DependencyProperty.Register(
            "SelectedVideoQuality",
            typeof(VideoQuality),
            typeof(PlayerControl),
            new PropertyMetadata(
                (d, e) => ((PlayerControl)d).OnSelectedVideoQualityChanged(
                    (VideoQuality)e.OldValue,
                    (VideoQuality)e.NewValue)));

        /// <summary>
        /// Defaults to true; the change callback is routed to OnShowControlsChanged.
        /// </summary>
        public static readonly DependencyProperty ShowControlsProperty =
            DependencyProperty.Register(
                "ShowControls",
                typeof(bool),
                typeof(PlayerControl),
                new PropertyMetadata(
                    true,
                    (d, e) => ((PlayerControl)d).OnShowControlsChanged((bool)e.OldValue, (bool)e.NewValue)));

        public static readonly DependencyProperty VideoQualityLabelProperty =
            DependencyProperty.Register(
                "VideoQualityLabel",
                typeof(string),
                typeof(PlayerControl),
                null);
        #endregion

        /// <summary>
        /// Caption style with a 32-unit white centered Arial font on a fully transparent
        /// background. The region's origin is 0.1 across and 0.8 down with an extent of 0.8 by 0.2,
        /// so in those units the box ends at 0.9 across and 1.0 down.
        /// </summary>
        internal static readonly TimedTextStyle DefaultCaptionStyle = new TimedTextStyle
        {
            FontSize =
                new Length { Unit = LengthUnit.Unit, Value = 32 },
            BackgroundColor = Color.FromArgb(0, 0, 0, 0),
            Color = Colors.White,
            TextAlign = TextAlignment.Center,
            FontFamily = new FontFamily("Arial"),
            Origin = new Origin
            {
                Left = new Length { Value = 0.1, Unit = LengthUnit.Percentage },
                Top = new Length { Value = 0.8, Unit = LengthUnit.Percentage }
            },
            Extent = new Extent
            {
                Height = new Length
                {
                    Value = 0.2,
                    Unit = LengthUnit.Percentage
                },
                Width = new Length
                {
                    Value = 0.8,
                    Unit = LengthUnit.Percentage
                }
            }
        };

        /// <summary>
        /// Defines the bitrates of HD video.
        /// </summary>
        public const int HdBitrateThreshold = 2000000;

        private const string hdLabel = "HD";

        private const string sdLabel = "SD";

        private const string vmCaptionsStream = "vm_captions";

        /// <summary>
        /// Completed when media opens and replaced on each playlist item change, so every item gets
        /// a fresh task.
        /// </summary>
        private TaskCompletionSource<bool> mediaOpenedtcs = new TaskCompletionSource<bool>();

        public PlayerControl()
        {
            // The interval sets the double-click window; Tick fires only if no second click
            // stopped the timer first.
            doubleClickTimer = new DispatcherTimer { Interval = doubleClickInterval };
            doubleClickTimer.Tick += doubleClickTimer_Tick;

            // Loaded attaches the keyboard handler to the root visual; PlaylistItemChanged and
            // PlayStateChanged reset per-item state and drive IsLoading.
            Loaded += PlayerControlLoaded;
            PlaylistItemChanged += OnPlaylistItemChanged;
            PlayStateChanged += OnPlayStateChanged;
           
            // Connectivity changes arrive as messenger messages and recompute
            // IsDownloadingAndOffline.
            IoC.Get<IMessenger>().Register<InternetConnectivityChanged>(this, OnInternetConnectivityChanged);
        }

        /// <summary>
        /// Shared across all instances; set to "double clic" when a double click toggles full
        /// screen.
        /// </summary>
        public static string FullscreenChangeMethod { get; set; }

        /// <summary>
        /// Gets or sets an array of objects of the type <see cref="IMediaStream"/>.
        /// </summary>
        /// <value>An array of objects of the type <see cref="IMediaStream"/>.</value>
        public IMediaStream[] AudioStreams { get; set; }

        /// <summary>
        /// Gets or sets an array of objects of the type <see cref="TrackDescriptor"/>.
        /// </summary>
        /// <value>An array of objects of the type <see cref="TrackDescriptor"/>.</value>
        public TrackDescriptor[] AudioTracks
        {
            get { return (TrackDescriptor[])GetValue(AudioTracksProperty); }
            set { SetValue(AudioTracksProperty, value); }
        }

        /// <summary>
        /// Gets or sets an array of objects of the type <see cref="VideoQuality"/>.
        /// </summary>
        /// <value>An array of objects of the type <see cref="VideoQuality"/>.</value>
        public VideoQuality[] AvailableVideoQualities
        {
            get { return (VideoQuality[])GetValue(AvailableVideoQualitiesProperty); }
            set { SetValue(AvailableVideoQualitiesProperty, value); }
        }

        /// <summary>
        /// Gets or sets an array of objects of the type <see cref="IMediaStream"/>.
        /// </summary>
        /// <value>An array of objects of the type <see cref="IMediaStream"/>.</value>
        public IMediaStream[] CaptionStreams { get; set; }

        /// <summary>
        /// Gets or sets an array of objects of the type <see cref="TrackDescriptor"/>.
        /// </summary>
        /// <value>An array of objects of the type <see cref="TrackDescriptor"/>.</value>
        public TrackDescriptor[] CaptionTracks
        {
            get { return (TrackDescriptor[])GetValue(CaptionTracksProperty); }
            set { SetValue(CaptionTracksProperty, value); }
        }

        public bool HasLanguageChoice
        {
            get { return (bool)GetValue(HasLanguageChoiceProperty); }
            set { SetValue(HasLanguageChoiceProperty, value); }
        }

        public bool HasNextPlaylistItem
        {
            get { return (bool)GetValue(HasNextPlaylistItemProperty); }
            set { SetValue(HasNextPlaylistItemProperty, value); }
        }

        public bool IsDownloading
        {
            get { return (bool)GetValue(IsDownloadingProperty); }
            set { SetValue(IsDownloadingProperty, value); }
        }

        public bool IsDownloadingAndOffline
        {
            get { return (bool)GetValue(IsDownloadingAndOfflineProperty); }
            set { SetValue(IsDownloadingAndOfflineProperty, value); }
        }

        public bool IsHd
        {
            get { return (bool)GetValue(IsHdProperty); }
            set { SetValue(IsHdProperty, value); }
        }

        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        public TimeSpan MaximumPosition
        {
            get { return (TimeSpan)GetValue(MaximumPositionProperty); }
            set { SetValue(MaximumPositionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the command to be executed when the left mouse button is pressed and immediately released on this <see cref="Player"/> object.
        /// </summary>
        /// <value>The command to be executed when the left mouse button is pressed and immediately released on this <see cref="Player"/> object. The default is <see langword="null" />.</value>
        public ICommand MouseLeftCommand
        {
            get { return (ICommand)GetValue(MouseLeftCommandProperty); }
            set { SetValue(MouseLeftCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the command executed to move to the next video.
        /// </summary>
        /// <value>A <see cref="ICommand"/> value.</value>
        public ICommand NextCommand
        {
            get { return (ICommand)GetValue(NextCommandProperty); }
            set { SetValue(NextCommandProperty, value); }
        }

        public VideoViewModel NextPlaylistItem
        {
            get { return (VideoViewModel)GetValue(NextPlaylistItemProperty); }
            set { SetValue(NextPlaylistItemProperty, value); }
        }

        public Command PlayCommand
        {
            // Created lazily on first access and then reused; executing it calls the base Play.
            get { return playCommand ?? (playCommand = new Command(Play)); }
        }

        /// <summary>
        /// Gets the task completed when the media is opened.
        /// </summary>
        private Task mediaOpenedTask
        {
            get { return mediaOpenedtcs.Task; }
        }

        public Command<double> SeekToPositionCommand
        {
            // Created lazily and reused; the double argument is passed to the base SeekToPosition.
            get { return seekToPositionCommand ?? (seekToPositionCommand = new Command<double>(SeekToPosition)); }
        }

        public TrackDescriptor SelectedAudioTrack
        {
            get { return (TrackDescriptor)GetValue(SelectedAudioTrackProperty); }
            set { SetValue(SelectedAudioTrackProperty, value); }
        }

        public TrackDescriptor SelectedCaptionTrack
        {
            get { return (TrackDescriptor)GetValue(SelectedCaptionTrackProperty); }
            set { SetValue(SelectedCaptionTrackProperty, value); }
        }

        public VideoQuality SelectedVideoQuality
        {
            get { return (VideoQuality)GetValue(SelectedVideoQualityProperty); }
            set { SetValue(SelectedVideoQualityProperty, value); }
        }

        public bool ShowControls
        {
            get { return (bool)GetValue(ShowControlsProperty); }
            set { SetValue(ShowControlsProperty, value); }
        }

        public string VideoQualityLabel
        {
            get { return (string)GetValue(VideoQualityLabelProperty); }
            set { SetValue(VideoQualityLabelProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Turns off the base player's AllowDoubleClickToggle; double clicks are detected
            // instead by the timer logic in OnMouseLeftButtonUp.
            AllowDoubleClickToggle = false;

            // Both parts are looked up with "as", so a template without them leaves the fields
            // null, and every use of them checks for null first.
            seekBlocker = GetTemplateChild("SeekBlocker") as Grid;
            downloadSlider = GetTemplateChild("DownloadSlider") as Slider;

            ((Grid)GetTemplateChild("PlayerRoot")).AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUp), true);
        }


        protected override void OnCaptionRegionReached(CaptionRegion region)
        {
            base.OnCaptionRegionReached(region);
        }

        #region KeyBoard

        /// <summary>
        /// Handles the keyboard shortcuts of the player.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Keys already handled elsewhere are ignored. Because the handler sits on the root
            // visual, this keeps shortcuts from firing while another control consumes the key.
            if (e.Handled)
            {
                return;
            }

            // Every key that reaches this point is marked handled, including keys with no shortcut
            // and keys pressed when no item is loaded.
            e.Handled = true;
            if (CurrentPlaylistItem != null)
            {
                switch (e.Key)
                {
                    // Call the mousedown event if space bar is pressed
                    case Key.Space:
                        // Space first runs MouseLeftCommand, as a click would, and then toggles
                        // between pause and play.
                        if (MouseLeftCommand != null && MouseLeftCommand.CanExecute(null))
                        {
                            MouseLeftCommand.Execute(null);
                        }

                        if (PlayState == MediaPluginState.Playing)
                        {
                            Pause();
                        }
                        else
                        {
                            // Exceptions from Play are swallowed, so a failed play request does
                            // not escape the key handler.
                            try
                            {
                                Play();
                            }
                            catch
                            {
                            }
                        }

                        break;
                    case Key.Left:
                        // Rewinds 30 seconds, clamped at zero. For example, at 0:45 it seeks to
                        // 0:15, and at 0:20 it seeks to 0:00.
                        var thirty = TimeSpan.FromSeconds(30);
                        SeekToPosition(PlaybackPosition > thirty ? PlaybackPosition.Subtract(thirty) : TimeSpan.Zero);
                        break;
                    case Key.Right:
                        // Skips 30 seconds ahead, clamped to EndPosition. For example, at 9:45
                        // with a 10:00 end it seeks to 10:00, not 10:15.
                        TimeSpan fastforward = PlaybackPosition.Add(TimeSpan.FromSeconds(30));
                        SeekToPosition(fastforward > EndPosition ? EndPosition : fastforward);
                        break;
                    case Key.Escape:
                        // Escape only leaves full screen; it never enters it.
                        if (IsFullScreen)
                        {
                            IsFullScreen = false;
                        }

                        break;
                }
            }
        }
        #endregion

        #region Methods
        protected override void OnMediaFailed(Exception error)
        {
            base.OnMediaFailed(error);
        }

        protected override void OnMediaOpened()
        {
            // The download percentage is reapplied after opening so the slider and seek blocker
            // show progress reported before the template or media was ready.
            base.OnMediaOpened();
            HandleDownloadProgress(downloadPercentage);
            FillTracks();
            // SetResult is used here, while OnPlaylistItemChanged uses TrySetResult; this one
            // relies on a fresh source having been created for the item before media opened.
            mediaOpenedtcs.SetResult(true);
        }

        /// <summary>
        /// The opened item's audio and caption choice (its subtitles, plus the stream's text track),
        /// the stream's qualities and HD/SD label, and its default subtitle selected.
        /// </summary>
        private void FillTracks()
        {
            // The item is null unless it is a RenrotoPlaylistItem, and the ?. chains below then
            // yield null or empty lists instead of throwing.
            var item = CurrentPlaylistItem as RenrotoPlaylistItem;
            // Without an adaptive plugin, the stream list is empty, so AudioStreams and
            // CaptionStreams become empty arrays.
            var streams = ActiveAdaptiveMediaPlugin?.CurrentSegment.AvailableStreams ?? new IMediaStream[0];
            var video = (ActiveAdaptiveMediaPlugin?.VisualElement as SmoothStreamingMediaElement)?.VideoPlaybackTrack?.Stream;
            AudioStreams = streams.Where(s => s.Type == StreamType.Audio).ToArray();
            CaptionStreams = streams.Where(s => s.Type == StreamType.Text).ToArray();
            AudioTracks = item?.AudioDatas?.Select(a => new TrackDescriptor(a.DisplayName, a.Key)).ToArray();
            // Caption tracks are the item's subtitles followed by at most one entry for the first
            // text stream of the segment. That entry is labelled with the stream's Name, or its
            // Language if Name is null, and keyed vm_captions so OnSelectedCaptionTrackChanged can
            // tell it apart.
            CaptionTracks = (item?.Subtitles ?? new SubtitleData[0]).Select(s => new TrackDescriptor(s.DisplayName, s.Key))
                .Concat(CaptionStreams.Take(1).Select(s => new TrackDescriptor(s.Name ?? s.Language, vmCaptionsStream))).ToArray();
            // AudioTracks may be null; the lifted comparison then gives false, so a choice exists
            // only with two or more audio tracks or at least one caption track.
            HasLanguageChoice = AudioTracks?.Length > 1 || CaptionTracks.Length > 0;
            // "Auto" with a null index always comes first, followed by one entry per video track.
            // For example, a 2500000 bitrate becomes "2500 kbps". The list is null when no video
            // stream is found.
            AvailableVideoQualities = video?.AvailableTracks.Select(t => new VideoQuality(t.Bitrate / 1000 + " kbps", t.Index)).Prepend(new VideoQuality("Auto", null)).ToArray();
            // The label depends on IsHd, which OnVideoPlaybackTrackChanged maintains from the
            // current bitrate; it is null when there is no video stream.
            VideoQualityLabel = video == null ? null : IsHd ? hdLabel : sdLabel;
            // Selects the track whose key matches the item's default subtitle. The assignment
            // triggers OnSelectedCaptionTrackChanged only if the selected value actually changes.
            SelectedCaptionTrack = CaptionTracks.FirstOrDefault(t => t.Key == item?.DefaultSubtitle?.Key);
        }

        protected void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only clicks whose original source is a MediaElement count, so clicks on the controls
            // layered over the video do not toggle playback or full screen.
            if (!(e.OriginalSource is MediaElement))
            {
                return;
            }

            if (MouseLeftCommand != null)
            {
                // The command receives the mouse event args and can set Handled to stop the play
                // and full-screen handling below. Because the handler also receives
                // already-handled events, a click handled earlier also stops here.
                MouseLeftCommand.Execute(e);
            }

            if (e.Handled)
            {
                return;
            }

            // A running timer means this is the second click within the window, so it toggles full
            // screen and cancels the pending single-click action. Otherwise, the timer starts and
            // doubleClickTimer_Tick decides later.
            if (doubleClickTimer.IsEnabled)
            {
                doubleClickTimer.Stop();
                FullscreenChangeMethod = "double clic";
                Application.Current.Host.Content.IsFullScreen = !Application.Current.Host.Content.IsFullScreen;
            }
            else
            {
                doubleClickTimer.Start();
            }

            base.OnMouseLeftButtonUp(e);
        }

        /// <summary>
        /// Called when the current playback position changes.
        /// </summary>
        protected override void OnPlaybackPositionChanged()
        {
            // Limits the reachable position to the downloaded share. For example, a 600-second
            // video at 25 percent gives a maximum of 150 seconds; while streaming the percentage
            // is 0, so the maximum is zero.
            MaximumPosition = TimeSpan.FromSeconds(EndPosition.TotalSeconds * downloadPercentage / 100);
            base.OnPlaybackPositionChanged();
        }

        protected override void OnVideoPlaybackTrackChanged(long bitrate)
        {
            base.OnVideoPlaybackTrackChanged(bitrate);
            // The comparison is strict, so exactly 2000000 bps counts as SD and 2000001 as HD.
            IsHd = bitrate > HdBitrateThreshold;
        }

        #endregion

        protected override object SelectAdaptiveCacheProvider()
        {
            var currentPlaylistItem = CurrentPlaylistItem;
            // The id and file path come from the item's custom metadata; a missing key gives null
            // for either value.
            string name = (string)currentPlaylistItem.CustomMetadata.Where(a => a.Key == "id").Select(a => a.Value).FirstOrDefault();
            string filePath = (string)currentPlaylistItem.CustomMetadata
                    .Where(a => a.Key == "filepath")
                    .Select(a => a.Value)
                    .FirstOrDefault();
            var assetInfo = new AssetInfo(name, filePath, new List<Uri> { currentPlaylistItem.MediaSource }, 0, null, 50);
            bool streaming;
            // A missing or unparsable "streaming" value counts as false, so such items are treated
            // as downloads.
            if (!bool.TryParse((string)currentPlaylistItem.CustomMetadata
                .Where(a => a.Key == "streaming")
                .Select(a => a.Value)
                .FirstOrDefault(), out streaming))
            {
                streaming = false;
            }

            var mediaElement = ActiveAdaptiveMediaPlugin.VisualElement as SmoothStreamingMediaElement;

            var cacheProvider = new SmoothStreamingCacheImpl(assetInfo, mediaElement);

            // Detaches the previous manager's progress handler first, so its progress no longer
            // moves this player's slider once another asset is selected.
            if (currentDownloader != null)
            {
                currentDownloader.DownloadProgress -= currentDownloader_DownloadProgress;
            }

            currentDownloader = SmoothStreamingCacheManager
                 .GetAssetManager(assetInfo);
            // Setting IsDownloading also recomputes IsDownloadingAndOffline through the property
            // callback.
            IsDownloading = !streaming;
            if (IsDownloading)
            {
                currentDownloader.DownloadProgress += currentDownloader_DownloadProgress;
                // Seeds the display with the progress already logged for the asset, so a partly
                // downloaded asset does not start at zero.
                HandleDownloadProgress(currentDownloader.AssetLog.TotalProgress);
            }
            else
            {
                // Streamed items show no download progress, which also makes MaximumPosition zero.
                HandleDownloadProgress(0);
            }
            // The cache provider is initialised with the asset info held by the manager, not with
            // the local assetInfo built above.
            cacheProvider.InitAssetInfo(currentDownloader.AssetInfo);
            return cacheProvider;
        }

        private static void OnIsDownloadingPropertyChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            ((PlayerControl)d).RefreshDownloadAndOfflineProperty();
        }

        /// <summary>
        /// Reached only when no second click arrived within the window, so a single click toggles
        /// play and pause about 300 ms after the click.
        /// </summary>
        private void doubleClickTimer_Tick(object sender, EventArgs e)
        {
            doubleClickTimer.Stop();
            if (PlayState == MediaPluginState.Playing)
            {
                Pause();
            }
            else
            {
                try
                {
                    // Play failures are swallowed, as in the Space shortcut.
                    Play();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Progress is treated as a percentage. The slider takes it directly, and the seek
        /// blocker's first two columns get star widths of progress and 100 minus progress; for
        /// example, 40 gives 40* and 60*, so the first column spans 40 percent of the width.
        /// </summary>
        private void HandleDownloadProgress(double progress)
        {
            downloadPercentage = progress;
            if (downloadSlider != null)
            {
                downloadSlider.Value = progress;
            }

            // Needs at least two columns; with fewer, the blocker is left unchanged.
            if (seekBlocker != null && seekBlocker.ColumnDefinitions.Count >= 2)
            {
                seekBlocker.ColumnDefinitions[0].Width = new GridLength(progress, GridUnitType.Star);
                seekBlocker.ColumnDefinitions[1].Width = new GridLength(100 - progress, GridUnitType.Star);
            }
        }

        private void currentDownloader_DownloadProgress(object sender, PIFFDownloadProgressEventArgs e)
        {
            // Forwards the manager's overall percentage to the shared progress display.
            HandleDownloadProgress(e.TotalPercentDownloaded);
        }

        private void OnInternetConnectivityChanged(InternetConnectivityChanged mess)
        {
            RefreshDownloadAndOfflineProperty();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Adapts the root-visual routed handler to the overridden OnKeyDown, so root and
            // focused-control key presses follow the same logic.
            OnKeyDown(e);
        }
        
        private void OnPlaylistItemChanged(object sender, CustomEventArgs<PlaylistItem> e)
        {
            AudioTracks = null;
            CaptionTracks = null;
            HasLanguageChoice = false;
            AvailableVideoQualities = null;
            // Completes the previous item's task with false so anything awaiting it does not wait
            // forever, then starts a new source for the incoming item.
            mediaOpenedtcs?.TrySetResult(false);
            mediaOpenedtcs = new TaskCompletionSource<bool>();
            VideoQualityLabel = null;

            if (downloadSlider != null)
            {
                downloadSlider.Value = 0;
            }
        }

        private void OnPlayStateChanged(object sender, CustomEventArgs<MediaPluginState> customEventArgs)
        {
            // IsLoading is true only in the opening, buffering, individualizing and
            // license-acquisition states, and false in every other state.
            IsLoading = customEventArgs.Value == MediaPluginState.Opening
                        || customEventArgs.Value == MediaPluginState.Buffering
                        || customEventArgs.Value == MediaPluginState.Individualizing
                        || customEventArgs.Value == MediaPluginState.AcquiringLicense;
        }

        private void OnSelectedAudioTrackChanged(TrackDescriptor oldValue, TrackDescriptor newValue)
        {
            // Audio changes are ignored while nothing is open or playback is stopped; AudioStreams
            // is filled only in FillTracks after media opens.
            if (PlayState == MediaPluginState.Closed
                || PlayState == MediaPluginState.Opening
                || PlayState == MediaPluginState.Stopped)
            {
                return;
            }

            // A stream matches when its Name or its Language equals the track key; with a null new
            // value or no match, nothing is switched.
            var stream = AudioStreams?.FirstOrDefault(a => newValue != null && (a.Name == newValue.Key || a.Language == newValue.Key));
            if (stream == null)
            {
                return;
            }

            SelectMediaStream(stream,StreamType.Audio);
        }

        private void OnSelectedCaptionTrackChanged(TrackDescriptor oldValue, TrackDescriptor newValue)
        {
            // Cancels any earlier selection and clears the displayed captions before handling the
            // new choice, so old captions do not linger.
            captionTrackSelectionTokenSource?.Cancel();
            captionTrackSelectionTokenSource = new CancellationTokenSource();
            Captions.Clear();

            // A null track or an empty key hides captions.
            if (string.IsNullOrEmpty(newValue?.Key))
            {
                CaptionsVisibility = FeatureVisibility.Collapsed;
                return;
            }

            // The vm_captions key means the segment's own text stream, which is enabled through
            // SelectMediaStream instead of the captions plugin.
            if (newValue.Key == vmCaptionsStream)
            {
                CaptionsVisibility = FeatureVisibility.Visible;
                SelectMediaStream(CaptionStreams?.FirstOrDefault(), StreamType.Text);
                return;
            }

            // For subtitle tracks, every text stream in the segment is first disabled, so only the
            // plugin's captions are shown.
            SelectMediaStream(null, StreamType.Text);
            CaptionsVisibility = FeatureVisibility.Visible;
            // Only plugins whose lazy value already exists are considered, so this never creates a
            // captions plugin; if none exists, the selection ends with captions visible but not
            // loaded.
            var captionsPlugin =
                PluginsManager.GenericPluginsImport?.Where(l => l.IsValueCreated)
                .Select(l => l.Value)
                .OfType<CaptionsPlugin>()?
                .FirstOrDefault();
            if (captionsPlugin == null)
            {
                return;
            }
            // The token lets the next selection cancel this load.
            captionsPlugin.SelectCaptionsTrack(newValue.Key, captionTrackSelectionTokenSource.Token);
        }

        private bool IsSelectedAudioStream(StreamInfo a)
        {
            // Matches an audio stream whose Name or Language attribute equals the selected audio
            // track key.
            return a.Type == MediaStreamType.Audio &&
                   ((a.Attributes.ContainsKey("Name") && a.Attributes["Name"] == SelectedAudioTrack?.Key)
                   || (a.Attributes.ContainsKey("Language") && a.Attributes["Language"] == SelectedAudioTrack?.Key));
        }

        private void OnSelectedVideoQualityChanged(VideoQuality oldValue, VideoQuality newValue)
        {
            // Without an active Smooth Streaming element or video track, the quality change has no
            // effect.
            var stream = (ActiveAdaptiveMediaPlugin?.VisualElement as SmoothStreamingMediaElement)?.VideoPlaybackTrack?.Stream;
            if (stream == null)
            {
                return;
            }
            // A null value or the "Auto" entry, whose index is null, selects all tracks; otherwise
            // only the track with the chosen index is selected.
            if (newValue?.Index == null)
            {
                stream.SelectTracks(stream.AvailableTracks, true);
            }
            else
            {
                stream.SelectTracks(
                    new List<TrackInfo>(
                        stream.AvailableTracks.Where(
                            t => t.Index == newValue.Index.Value)),
                    true);
            }
        }

        private void OnShowControlsChanged(bool oldValue, bool newValue)
        {
        }

        private void PlayerControlLoaded(object sender, RoutedEventArgs e)
        {
            // Swapping Loaded for Unloaded here, and the reverse on unload, keeps the two events
            // alternating, so the handler is attached at most once per load.
            Loaded -= PlayerControlLoaded;
            Unloaded += PlayerControlUnloaded;
            // The key handler is attached to the root visual so shortcuts work without the player
            // having focus. Loaded is unsubscribed until the control unloads, which detaches the
            // handler, so it is attached once per load and a removed player no longer handles keys.
            Application.Current.RootVisual.AddHandler(KeyDownEvent, new KeyEventHandler(OnKeyDown), false);
        }

        private void PlayerControlUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= PlayerControlUnloaded;
            Loaded += PlayerControlLoaded;
            // A new delegate for the same method and target is equal to the one added, so
            // RemoveHandler detaches the handler attached on load.
            Application.Current.RootVisual.RemoveHandler(KeyDownEvent, new KeyEventHandler(OnKeyDown));
        }

        private void RefreshDownloadAndOfflineProperty()
        {
            // True only while downloading and without internet access; it is recomputed from both
            // the IsDownloading callback and connectivity messages.
            IsDownloadingAndOffline = IsDownloading && !IoC.Get<INetworkConnectivity>().HasInternetAccess;
        }

        private async void SelectMediaStream(IMediaStream stream, StreamType streamType)
        {
            // Keeps the plugin that was active at call time, so the update after the await targets
            // that plugin even if another becomes active.
            var smoothPlugin = ActiveAdaptiveMediaPlugin;
            // Waits for the condition that the requested stream is not among the selected streams;
            // a null stream is never in the list.
            await smoothPlugin.WaitUntilAsync(e => e.CurrentSegment.SelectedStreams.Contains(stream) == false);
            // Disables every selected stream of the given type, so at most the requested stream of
            // that type stays enabled; with a null stream this turns the type off.
            smoothPlugin.CurrentSegment.SelectedStreams.Where(a => a.Type == streamType).Foreach(a => a.IsEnabled = false);

            if (stream != null)
            {
                stream.IsEnabled = true;
            }

            // Pushes the changed enabled flags to the plugin by updating its current segment.
            smoothPlugin.UpdateSegment(smoothPlugin.CurrentSegment, true);
        }
    }
}
