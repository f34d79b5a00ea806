// Stand-in of the media framework's player (SMFPlayer): opens playlist items, keeps the play state, position and captions; plug-ins through MEF.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.MediaPlatform.EnhancedMovies.Cache;
using Microsoft.SilverlightMediaFramework.Core.Accessibility.Captions;
using Microsoft.SilverlightMediaFramework.Core.Media;
using Microsoft.SilverlightMediaFramework.Plugins;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.Web.Media.SmoothStreaming;

namespace Microsoft.SilverlightMediaFramework.Core
{
    public enum FeatureVisibility
    {
        Visible,
        Collapsed
    }

    public class PluginsManager
    {
        [ImportMany(typeof(IGenericPlugin))]
        public IEnumerable<Lazy<IGenericPlugin, IDictionary<string, object>>> GenericPluginsImport { get; set; }

        // The generic plug-ins exported by the application's assembly, created and given the player.
        internal void LoadGenericPlugins(FrameworkElement player)
        {
            if (GenericPluginsImport != null || Application.Current == null)
            {
                return;
            }
            new CompositionContainer(new AssemblyCatalog(Application.Current.GetType().Assembly)).ComposeParts(this);
            foreach (var plugin in GenericPluginsImport)
            {
                plugin.Value.SetPlayer(player);
                plugin.Value.Load();
            }
        }
    }

    public class SMFPlayer : Control
    {
        public static readonly DependencyProperty PlaylistProperty = DependencyProperty.Register("Playlist", typeof(ObservableCollection<PlaylistItem>), typeof(SMFPlayer),
            new PropertyMetadata((d, e) => ((SMFPlayer)d).OnPlaylistChanged()));

        public static readonly DependencyProperty AutoPlayProperty = DependencyProperty.Register("AutoPlay", typeof(bool), typeof(SMFPlayer), new PropertyMetadata(true));

        /// <summary>
        /// Playback is simulated in this stub: the position moves with the wall clock, checked
        /// every 250 ms, and no media is decoded or shown. The framework's player takes its
        /// position from the media plug-in.
        /// </summary>
        private readonly DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private DateTime clockTime;
        private CaptionRegion shownCaption;

        public SMFPlayer()
        {
            DefaultStyleKey = typeof(SMFPlayer);
            clock.Tick += (s, e) => Advance();
        }

        public ObservableCollection<PlaylistItem> Playlist
        {
            get { return (ObservableCollection<PlaylistItem>)GetValue(PlaylistProperty); }
            set { SetValue(PlaylistProperty, value); }
        }

        public bool AutoPlay
        {
            get { return (bool)GetValue(AutoPlayProperty); }
            set { SetValue(AutoPlayProperty, value); }
        }

        public bool AllowDoubleClickToggle { get; set; }
        public PlaylistItem CurrentPlaylistItem { get; set; }
        public MediaPluginState PlayState { get; private set; } = MediaPluginState.Closed;
        public TimeSpan PlaybackPosition { get; private set; }
        public TimeSpan EndPosition { get; private set; }
        public MediaMarkerCollection<CaptionRegion> Captions { get; set; } = new MediaMarkerCollection<CaptionRegion>();
        public FeatureVisibility CaptionsVisibility { get; set; }

        public bool IsFullScreen
        {
            get { return Application.Current.Host.Content.IsFullScreen; }
            set { Application.Current.Host.Content.IsFullScreen = value; }
        }

        protected internal IAdaptiveMediaPlugin ActiveAdaptiveMediaPlugin { get; private set; }
        protected PluginsManager PluginsManager { get; } = new PluginsManager();

        public event EventHandler<CustomEventArgs<PlaylistItem>> PlaylistItemChanged;
        public event EventHandler<CustomEventArgs<MediaPluginState>> PlayStateChanged;
        public event EventHandler<CustomEventArgs<Exception>> MediaFailed;
        public event EventHandler MediaOpened;
        public event EventHandler MediaEnded;
        public event EventHandler SeekCompleted;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            PluginsManager.LoadGenericPlugins(this);
        }

        public virtual void Play()
        {
            if (PlayState == MediaPluginState.Paused || PlayState == MediaPluginState.Stopped)
            {
                PlaybackPosition = EndPosition > TimeSpan.Zero && PlaybackPosition >= EndPosition ? TimeSpan.Zero : PlaybackPosition;
                Launcher.Print("player: play");
                SetState(MediaPluginState.Playing);
                clockTime = DateTime.UtcNow;
                clock.Start();
                OnPlaybackPositionChanged();
            }
        }

        public virtual void Pause()
        {
            if (PlayState == MediaPluginState.Playing)
            {
                Advance();
                clock.Stop();
                Launcher.Print("player: pause");
                SetState(MediaPluginState.Paused);
            }
        }

        public void SeekToPosition(double seconds) => SeekToPosition(TimeSpan.FromSeconds(seconds));

        public void SeekToPosition(TimeSpan position)
        {
            PlaybackPosition = position < TimeSpan.Zero ? TimeSpan.Zero : EndPosition > TimeSpan.Zero && position > EndPosition ? EndPosition : position;
            clockTime = DateTime.UtcNow;
            Launcher.Print("player: seek " + PlaybackPosition.ToString(@"hh\:mm\:ss"));
            OnPlaybackPositionChanged();
            SeekCompleted?.Invoke(this, EventArgs.Empty);
        }

        // Playback reached the end (the clock calls this at EndPosition; tests may call it at any time).
        public void EndMedia()
        {
            if (PlayState == MediaPluginState.Closed || PlayState == MediaPluginState.Opening)
            {
                return;
            }
            clock.Stop();
            PlaybackPosition = EndPosition;
            Launcher.Print("player: ended");
            SetState(MediaPluginState.Stopped);
            MediaEnded?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnCaptionRegionReached(CaptionRegion region)
        {
            if (CaptionsVisibility == FeatureVisibility.Visible)
            {
                // Captions are printed to the launcher's output in this stub, with line breaks
                // shown as " / ". The framework's player draws them over the video.
                Launcher.Print("captions: " + region.Text.Replace("\n", " / "));
            }
        }

        protected virtual void OnMediaFailed(Exception error)
        {
            MediaFailed?.Invoke(this, new CustomEventArgs<Exception>(error));
        }

        protected virtual void OnMediaOpened()
        {
            MediaOpened?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPlaybackPositionChanged()
        {
            var region = Captions?.FirstOrDefault(c => c.Begin <= PlaybackPosition && PlaybackPosition < c.End);
            if (region != null && region != shownCaption)
            {
                OnCaptionRegionReached(region);
            }
            shownCaption = region;
        }

        protected virtual void OnVideoPlaybackTrackChanged(long bitrate)
        {
        }

        protected virtual object SelectAdaptiveCacheProvider()
        {
            return null;
        }

        private void Advance()
        {
            var now = DateTime.UtcNow;
            PlaybackPosition += now - clockTime;
            clockTime = now;
            if (EndPosition > TimeSpan.Zero && PlaybackPosition >= EndPosition)
            {
                EndMedia();
                return;
            }
            OnPlaybackPositionChanged();
        }

        private void SetState(MediaPluginState state)
        {
            if (PlayState != state)
            {
                PlayState = state;
                PlayStateChanged?.Invoke(this, new CustomEventArgs<MediaPluginState>(state));
            }
        }

        private void OnPlaylistChanged()
        {
            clock.Stop();
            PlaybackPosition = EndPosition = TimeSpan.Zero;
            ActiveAdaptiveMediaPlugin = null;
            shownCaption = null;
            CurrentPlaylistItem = Playlist?.FirstOrDefault();
            SetState(CurrentPlaylistItem == null ? MediaPluginState.Closed : MediaPluginState.Opening);
            if (CurrentPlaylistItem != null)
            {
                var item = CurrentPlaylistItem;
                PlaylistItemChanged?.Invoke(this, new CustomEventArgs<PlaylistItem>(item));
                Deployment.Current.Dispatcher.BeginInvoke(() => Open(item));
            }
        }

        // Opens the item's stream, local file or address; a protected item then asks the licence server, which refuses.
        private async void Open(PlaylistItem item)
        {
            if (item != CurrentPlaylistItem)
            {
                return;
            }
            XDocument manifest = null;
            var uri = item.MediaSource;
            string path = uri == null ? null : uri.IsAbsoluteUri ? (uri.IsFile ? uri.LocalPath : null) : uri.OriginalString;
            try
            {
                if (item.StreamSource == null && item.DeliveryMethod.HasFlag(DeliveryMethods.AdaptiveStreaming))
                {
                    ActiveAdaptiveMediaPlugin = new AdaptivePlugin(null);
                    var cache = SelectAdaptiveCacheProvider() as SmoothStreamingCacheImpl;
                    string cached = cache?.AssetInfo?.FilePath;
                    path = File.Exists(cached) ? cached : path;
                    manifest = File.Exists(cache?.ManifestPath) ? XDocument.Load(cache.ManifestPath) : null;
                }
                Launcher.Print("player: open " + (item.StreamSource != null ? (item.StreamSource as FileStream)?.Name ?? "stream" : path ?? uri?.OriginalString));
                if (item.StreamSource != null)
                {
                    // The length is read here from the stream's own MP4 movie header. The
                    // framework's player gets it from the media once it opens.
                    EndPosition = Duration(item.StreamSource);
                }
                else if (path == null && uri?.Scheme.StartsWith("http") == true)
                {
                    using (var response = await WebRequest.Create(uri).GetResponseAsync())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        string text = await reader.ReadToEndAsync();
                        manifest = text.TrimStart().StartsWith("<") ? XDocument.Parse(text) : null;
                        EndPosition = TimeSpan.FromTicks((long?)manifest?.Root.Attribute("Duration") ?? 0);
                    }
                }
                else if (File.Exists(path))
                {
                    using (var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        EndPosition = Duration(file);
                    }
                }
                else
                {
                    throw new FileNotFoundException("4001 Media not found: " + (path ?? uri?.OriginalString));
                }
                if (item == CurrentPlaylistItem && item.LicenseAcquirer != null)
                {
                    SetState(MediaPluginState.AcquiringLicense);
                    var acquired = new TaskCompletionSource<Exception>();
                    item.LicenseAcquirer.AcquireLicenseCompleted += (s, e) => acquired.TrySetResult(e.Error);
                    item.LicenseAcquirer.AcquireLicenseAsync(Guid.Empty, ContentKeyType.Aes128Bit, Guid.Empty);
                    var refused = await acquired.Task;
                    if (refused != null)
                    {
                        throw refused;
                    }
                }
            }
            catch (Exception e)
            {
                if (item == CurrentPlaylistItem)
                {
                    var error = char.IsDigit(e.Message[0]) ? e : new Exception("4001 " + e.Message, e);
                    SetState(MediaPluginState.Closed);
                    Launcher.Print("player: failed " + error.Message);
                    OnMediaFailed(error);
                }
                return;
            }
            if (item != CurrentPlaylistItem)
            {
                return;
            }
            if (ActiveAdaptiveMediaPlugin != null)
            {
                ActiveAdaptiveMediaPlugin = new AdaptivePlugin(manifest);
                var element = (SmoothStreamingMediaElement)ActiveAdaptiveMediaPlugin.VisualElement;
                element.PlaybackTrackChanged = track => OnVideoPlaybackTrackChanged(track?.Bitrate ?? 0);
                element.PlaybackTrackChanged(element.VideoPlaybackTrack);
            }
            SetState(MediaPluginState.Stopped);
            OnMediaOpened();
            if (AutoPlay)
            {
                Play();
            }
        }

        // The length of an MP4 stream, read from its movie header box (zero when there is none).
        private static TimeSpan Duration(Stream s)
        {
            long start = s.Position, end = s.Length;
            Func<int, long> read = n =>
            {
                long v = 0;
                for (int i = 0; i < n; i++)
                {
                    v = v << 8 | (byte)s.ReadByte();
                }
                return v;
            };
            try
            {
                for (long box = 0; box + 8 <= end; )
                {
                    s.Position = box;
                    long size = read(4);
                    string type = new string(Enumerable.Range(0, 4).Select(i => (char)s.ReadByte()).ToArray());
                    size = size == 1 ? read(8) : size == 0 ? end - box : size;
                    if (type == "mvhd")
                    {
                        int version = (int)read(1);
                        s.Position += version == 1 ? 19 : 11;
                        long scale = read(4);
                        return scale == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)read(version == 1 ? 8 : 4) / scale);
                    }
                    box = type == "moov" ? s.Position : size < 8 ? end : box + size;
                }
                return TimeSpan.Zero;
            }
            finally
            {
                s.Position = start;
            }
        }
    }
}
