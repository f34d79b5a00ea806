// Stand-in of the Smooth Streaming client (streams and tracks of a manifest) and of the offline cache of adaptive films.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.Web.Media.SmoothStreaming
{
    public class SmoothStreamingMediaElement : Control
    {
        public IList<StreamInfo> AvailableStreams { get; } = new List<StreamInfo>();

        public TrackInfo VideoPlaybackTrack => AvailableStreams.FirstOrDefault(s => s.Type == MediaStreamType.Video)?.PlaybackTrack;

        internal Action<TrackInfo> PlaybackTrackChanged;
    }

    public class StreamInfo
    {
        internal StreamInfo(MediaStreamType type, IDictionary<string, string> attributes)
        {
            Type = type;
            Attributes = attributes;
        }

        public MediaStreamType Type { get; }
        public IDictionary<string, string> Attributes { get; }
        public IList<TrackInfo> AvailableTracks { get; } = new List<TrackInfo>();
        public IList<TrackInfo> SelectedTracks { get; private set; } = new List<TrackInfo>();
        internal TrackInfo PlaybackTrack => SelectedTracks.OrderByDescending(t => t.Bitrate).FirstOrDefault();
        internal SmoothStreamingMediaElement Element;

        // The highest selected bitrate plays (there is no bandwidth to adapt to here).
        public void SelectTracks(IList<TrackInfo> tracks, bool flushBuffer)
        {
            SelectedTracks = tracks.ToList();
            Element?.PlaybackTrackChanged?.Invoke(PlaybackTrack);
        }
    }

    public class TrackInfo
    {
        internal TrackInfo(StreamInfo stream, uint index, long bitrate)
        {
            Stream = stream;
            Index = index;
            Bitrate = bitrate;
        }

        public StreamInfo Stream { get; }
        public uint Index { get; }
        public long Bitrate { get; }
    }
}

namespace Microsoft.MediaPlatform.EnhancedMovies.Cache
{
    using Microsoft.Web.Media.SmoothStreaming;

    public class AssetInfo
    {
        public AssetInfo(string name, string filePath, IList<Uri> sources, long startOffset, object options, int bufferSize)
        {
            Name = name;
            FilePath = filePath;
        }

        public string Name { get; }
        public string FilePath { get; }
    }

    // A cache provider for the player: an asset with a local file is played from it instead of the network,
    // with the manifest kept beside that file (name.ismc).
    public class SmoothStreamingCacheImpl
    {
        public SmoothStreamingCacheImpl(AssetInfo assetInfo, SmoothStreamingMediaElement mediaElement)
        {
            AssetInfo = assetInfo;
        }

        public AssetInfo AssetInfo { get; private set; }

        public void InitAssetInfo(AssetInfo assetInfo) => AssetInfo = assetInfo;

        internal string ManifestPath => Path.ChangeExtension(AssetInfo?.FilePath, ".ismc");
    }

    public class PIFFAssetLog
    {
        public double TotalProgress { get; }
    }

    public class PIFFDownloadProgressEventArgs : EventArgs
    {
        public double TotalPercentDownloaded { get; }
    }

    /// <summary>
    /// Nothing is downloaded in this stub: DownloadProgress is never raised and the log's progress
    /// stays at zero. The real manager reports download progress.
    /// </summary>
    public class PIFFAssetManager
    {
        internal PIFFAssetManager(AssetInfo assetInfo)
        {
            AssetInfo = assetInfo;
        }

        public AssetInfo AssetInfo { get; }
        public PIFFAssetLog AssetLog { get; } = new PIFFAssetLog();
        public event EventHandler<PIFFDownloadProgressEventArgs> DownloadProgress;
    }

    public static class SmoothStreamingCacheManager
    {
        public static PIFFAssetManager GetAssetManager(AssetInfo assetInfo) => new PIFFAssetManager(assetInfo);
    }
}
