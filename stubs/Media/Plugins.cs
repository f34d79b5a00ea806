// Stand-in of the media framework's plug-in contracts, playlist items, metadata and helper extensions.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Microsoft.SilverlightMediaFramework.Utilities.Metadata;
using Microsoft.Web.Media.SmoothStreaming;

namespace Microsoft.SilverlightMediaFramework.Plugins.Primitives
{
    public enum MediaPluginState
    {
        Closed,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Individualizing,
        AcquiringLicense
    }

    [Flags]
    public enum DeliveryMethods
    {
        NotSpecified = 0,
        AdaptiveStreaming = 1
    }

    public class CustomEventArgs<T> : EventArgs
    {
        public CustomEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class LogEntry
    {
    }

    public interface IPlugin
    {
        bool IsLoaded { get; }
        void Load();
        void Unload();
        event Action<IPlugin, LogEntry> LogReady;
        event Action<IPlugin> PluginLoaded;
        event Action<IPlugin, Exception> PluginLoadFailed;
        event Action<IPlugin> PluginUnloaded;
        event Action<IPlugin, Exception> PluginUnloadFailed;
    }

    public interface IGenericPlugin : IPlugin
    {
        void SetPlayer(FrameworkElement playerElement);
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins.Metadata
{
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public class ExportGenericPluginAttribute : ExportAttribute
    {
        public ExportGenericPluginAttribute()
            : base(typeof(IGenericPlugin))
        {
        }

        public string PluginName { get; set; }
        public string PluginDescription { get; set; }
        public string PluginVersion { get; set; }
    }
}

namespace Microsoft.SilverlightMediaFramework.Plugins
{
    public enum StreamType
    {
        Video,
        Audio,
        Text
    }

    public interface IMediaStream
    {
        string Name { get; }
        string Language { get; }
        StreamType Type { get; }
        bool IsEnabled { get; set; }
    }

    public interface ISegment
    {
        IEnumerable<IMediaStream> AvailableStreams { get; }
        IEnumerable<IMediaStream> SelectedStreams { get; }
    }

    public interface IMediaPlugin
    {
        FrameworkElement VisualElement { get; }
        void UpdateSegment(ISegment segment, bool flush);
    }

    public interface IAdaptiveMediaPlugin : IMediaPlugin
    {
        ISegment CurrentSegment { get; }
    }

    internal class MediaStream : IMediaStream
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public StreamType Type { get; set; }
        public bool IsEnabled { get; set; }
    }

    internal class Segment : ISegment
    {
        public List<IMediaStream> Available = new List<IMediaStream>();
        public List<IMediaStream> Selected = new List<IMediaStream>();
        public IEnumerable<IMediaStream> AvailableStreams => Available;
        public IEnumerable<IMediaStream> SelectedStreams => Selected;
    }

    // The adaptive plug-in: its streams and tracks come from the Smooth Streaming manifest (none without one).
    internal class AdaptivePlugin : IAdaptiveMediaPlugin
    {
        private readonly Segment segment = new Segment();

        /// <summary>
        /// This stub builds streams only from a manifest that the player has already loaded. The
        /// framework's Smooth Streaming plug-in learns them from its media element as the content
        /// opens.
        /// </summary>
        public AdaptivePlugin(XDocument manifest)
        {
            var element = new SmoothStreamingMediaElement();
            foreach (var index in manifest?.Root?.Elements("StreamIndex") ?? Enumerable.Empty<XElement>())
            {
                string type = ((string)index.Attribute("Type") ?? "").ToLowerInvariant();
                var info = new StreamInfo(type == "video" ? MediaStreamType.Video : type == "audio" ? MediaStreamType.Audio : MediaStreamType.Script,
                    index.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)) { Element = element };
                foreach (var level in index.Elements("QualityLevel"))
                {
                    info.AvailableTracks.Add(new TrackInfo(info, (uint?)level.Attribute("Index") ?? (uint)info.AvailableTracks.Count, (long?)level.Attribute("Bitrate") ?? 0));
                }
                element.AvailableStreams.Add(info);
                var stream = new MediaStream
                {
                    Name = (string)index.Attribute("Name"),
                    Language = (string)index.Attribute("Language"),
                    Type = type == "video" ? StreamType.Video : type == "audio" ? StreamType.Audio : StreamType.Text
                };
                stream.IsEnabled = stream.Type == StreamType.Video || stream.Type == StreamType.Audio && !segment.Available.Any(s => s.Type == StreamType.Audio);
                segment.Available.Add(stream);
                if (info.Type == MediaStreamType.Video && info.AvailableTracks.Count > 0)
                {
                    info.SelectTracks(info.AvailableTracks, false);
                }
            }
            segment.Selected.AddRange(segment.Available.Where(s => s.IsEnabled));
            VisualElement = element;
        }

        public FrameworkElement VisualElement { get; }

        public ISegment CurrentSegment => segment;

        public void UpdateSegment(ISegment update, bool flush)
        {
            segment.Selected = segment.Available.Where(s => s.IsEnabled).ToList();
            Launcher.Print("player: streams " + string.Join(", ", segment.Selected.Select(s => s.Name ?? s.Language)));
        }
    }
}

namespace Microsoft.SilverlightMediaFramework.Core.Media
{
    public class PlaylistItem
    {
        public string Title { get; set; }
        public DeliveryMethods DeliveryMethod { get; set; }
        public LicenseAcquirer LicenseAcquirer { get; set; }
        public Uri MediaSource { get; set; }
        public Stream StreamSource { get; set; }
        public MetadataCollection CustomMetadata { get; } = new MetadataCollection();
    }

    public class MediaMarker
    {
        public TimeSpan Begin { get; set; }
        public TimeSpan End { get; set; }
        public object Content { get; set; }
    }

    public class MediaMarkerCollection<T> : ObservableCollection<T>
    {
    }
}

namespace Microsoft.SilverlightMediaFramework.Utilities.Metadata
{
    public class MetadataItem
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public class MetadataCollection : ObservableCollection<MetadataItem>
    {
        public void Add(string key, object value) => Add(new MetadataItem { Key = key, Value = value });
    }
}

namespace Microsoft.SilverlightMediaFramework.Utilities.Extensions
{
    public static class ObjectExtensions
    {
        public static void IfNotNull<T>(this T obj, Action<T> action) where T : class
        {
            if (obj != null)
            {
                action(obj);
            }
        }
    }
}

namespace Microsoft.SilverlightMediaFramework.Utilities
{
    public static class EnumerableExtensions
    {
        public static void Foreach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source.ToList())
            {
                action(item);
            }
        }
    }
}

namespace Microsoft.SilverlightMediaFramework.Utilities.Workarounds
{
    public static class AdaptivePluginExtensions
    {
        // Completes once the condition holds, checking it every tenth of a second.
        public static async Task WaitUntilAsync(this Plugins.IAdaptiveMediaPlugin plugin, Func<Plugins.IAdaptiveMediaPlugin, bool> condition)
        {
            while (!condition(plugin))
            {
                await Task.Delay(100);
            }
        }
    }
}
