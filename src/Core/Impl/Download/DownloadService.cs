/*
 * Downloads each recorded film on its own background thread, one file at a time, in the order
 * DownloadRecord.Files gives: poster, subtitles, Smooth Streaming manifest, media. Done counts the
 * finished files, so a restarted download skips them, and Fetch continues a partial file from its
 * length on disk. Pause and remove set the record's Stop flag and abort its request under the
 * record's lock; Run then ends and sets the final state. State and progress changes are posted to
 * the UI dispatcher, where Changed saves the records and the messages go out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Download
{
    /// <summary>A recorded film and where its files go: the poster, the subtitles, the stream's manifest, then the media file.</summary>
    [DataContract]
    public class DownloadRecord
    {
        public const string ThumbnailSuffix = "_thumbnail";

        [DataMember(Name = "video")] public VideoItem Video { get; set; }
        [DataMember(Name = "folder")] public string Folder { get; set; }
        /// <summary>How many of Files are complete.</summary>
        [DataMember(Name = "done")] public int Done { get; set; }

        /// <summary>
        /// The download thread reads this between buffers without a lock, hence volatile. Start
        /// resets it to 0.
        /// </summary>
        internal volatile int Stop; // 1 pause, 2 remove
        /// <summary>
        /// These fields are not DataMembers, so they are not stored. A non-null Thread means a
        /// download is running for this record.
        /// </summary>
        internal Thread Thread;
        internal WebRequest Request;

        internal VideoVersion Version => Video.Versions?.FirstOrDefault(v => v.StreamingUri != null);
        internal string ImagePath => Path.Combine(Folder, Video.Id + ThumbnailSuffix);
        internal string MoviePath => Path.Combine(Folder, Video.Id + Extension(Version?.StreamingUri, ".mp4"));
        /// <summary>A Smooth Streaming film's manifest, kept beside its media file for the offline cache.</summary>
        internal string ManifestPath => Path.ChangeExtension(MoviePath, ".ismc");

        internal string SubtitlePath(VideoSubtitle subtitle)
        {
            return Path.Combine(Folder, Video.Id + "_" + subtitle.Lang + Extension(subtitle.Url, ".smi"));
        }

        /// <summary>
        /// The order matters because Done counts from the start of this list. A poster, two
        /// subtitles and a Smooth Streaming stream give five entries, and Done 4 means only the
        /// media file remains.
        /// </summary>
        internal List<(string Key, Uri Source, string Path)> Files
        {
            get
            {
                var files = new List<(string, Uri, string)>();
                if (Video.PosterUrl != null)
                    files.Add((Video.Id + ThumbnailSuffix, Video.PosterUrl, ImagePath));
                foreach (var s in Version?.Subtitles?.Where(s => s.Url != null) ?? new VideoSubtitle[0])
                    files.Add((Video.Id + "_" + s.Lang, s.Url, SubtitlePath(s)));
                // Only a Smooth Streaming address gets a manifest entry, since only then does
                // MediaUri change it. For /v/name.ism/manifest the media address is /v/name.ismv.
                if (Version != null && MediaUri(Version.StreamingUri) != Version.StreamingUri)
                    files.Add((Video.Id + "_manifest", Version.StreamingUri, ManifestPath));
                if (Version != null)
                    files.Add((Video.Id, MediaUri(Version.StreamingUri), MoviePath));
                return files;
            }
        }

        // A Smooth Streaming address (name.ism/manifest) is downloaded as the stream's media file, name.ismv.
        static Uri MediaUri(Uri streaming) => streaming.AbsolutePath.EndsWith(".ism/manifest", StringComparison.OrdinalIgnoreCase)
            ? new Uri(streaming, "../" + Path.GetFileName(Path.GetDirectoryName(streaming.AbsolutePath)) + "v") : streaming;

        static string Extension(Uri uri, string fallback)
        {
            var extension = uri == null ? null : Path.GetExtension(uri.AbsolutePath);
            return string.IsNullOrEmpty(extension) ? fallback : extension;
        }
    }

    /// <summary>
    /// Downloads the recorded films over HTTP, one thread per film, resuming a file where it stopped (Range).
    /// State and progress go out as messages on the UI thread, with the notifications.
    /// </summary>
    public class DownloadService : IDownloadService
    {
        /// <summary>Media progress (%) from which the film can be played while it downloads.</summary>
        const double ReadyToPlay = 10;

        internal readonly List<DownloadRecord> Records = new List<DownloadRecord>();
        /// <summary>Called on the UI thread when a record changed (the records manager stores them).</summary>
        internal Action Changed;

        public bool IsDownloading
        {
            get { lock (Records) return Records.Any(r => r.Video.State == DownloadState.Downloading); }
        }

        public DownloadState GetDownloadState(string key, Uri source)
        {
            lock (Records)
            {
                foreach (var r in Records)
                {
                    // The first record listing that key and address decides. With Done 2, a file
                    // at index 1 is DOWNLOADED, while one at index 3 takes the film's state.
                    var i = r.Files.FindIndex(f => f.Key == key && f.Source == source);
                    if (i >= 0)
                        return i < r.Done ? DownloadState.DOWNLOADED : r.Video.State;
                }
            }
            return DownloadState.NOT_AVAILABLE;
        }

        public void PauseDownload(string videoId, Uri streamingUri)
        {
            var r = Find(videoId);
            if (r == null)
                return;
            lock (r)
            {
                // A running thread is only signalled. It stops at its next Stop check or when the
                // aborted request throws, and Run then sets PAUSED.
                if (r.Thread != null)
                {
                    r.Stop = 1;
                    r.Request?.Abort();
                }
                else
                {
                    // Not running: the final state is sent again (PAUSED, or DOWNLOADED if it just finished).
                    SetState(r, r.Video.State == DownloadState.DOWNLOADED ? DownloadState.DOWNLOADED : DownloadState.PAUSED);
                }
            }
        }

        public void ResumeDownload(string videoId, Uri streamingUri)
        {
            var r = Find(videoId);
            if (r != null)
                Start(r);
        }

        internal DownloadRecord Find(string videoId)
        {
            lock (Records) return Records.FirstOrDefault(r => r.Video.Id == videoId);
        }

        internal void Start(DownloadRecord r)
        {
            lock (r)
            {
                // A paused or failed film can start again and keeps the files already counted in
                // Done.
                if (r.Thread != null || r.Video.State == DownloadState.DOWNLOADED)
                    return;
                r.Stop = 0;
                r.Thread = new Thread(() => Run(r)) { IsBackground = true };
                // Set under the lock before the thread starts, so Run's final SetState, which
                // needs the same lock, comes after it.
                SetState(r, DownloadState.Downloading);
                r.Thread.Start();
            }
        }

        /// <summary>Stops the record's download, waits for it and forgets the record.</summary>
        internal void Remove(DownloadRecord r)
        {
            Thread thread;
            lock (r)
            {
                thread = r.Thread;
                r.Stop = 2;
                r.Request?.Abort();
            }
            // Joined outside the lock, because Run takes the lock to finish. Stop 2 makes Run skip
            // the final state change.
            thread?.Join();
            lock (Records) Records.Remove(r);
        }

        void Run(DownloadRecord r)
        {
            // An exception after a pause or remove, including the one the abort causes, counts as
            // PAUSED; any other counts as Failed.
            var state = DownloadState.DOWNLOADED;
            try
            {
                if (r.Done == 0 && r.Video.ProgressValue == 0)
                    Notify(r, NotificationType.DownloadIsInPprogress);
                var files = r.Files;
                while (r.Done < files.Count)
                {
                    // Only the entry keyed by the video id, the media file, reports progress.
                    Fetch(r, files[r.Done], files[r.Done].Key == r.Video.Id);
                    r.Done++;
                    // Done advances only after a complete file, and the records are then saved, so
                    // a later run skips that file.
                    Post(() => Changed?.Invoke());
                }
                Progress(r, 100);
            }
            catch (Exception)
            {
                state = r.Stop != 0 ? DownloadState.PAUSED : DownloadState.Failed;
            }
            lock (r)
            {
                r.Thread = null;
                r.Request = null;
                if (r.Stop == 2)
                    return;
                SetState(r, state);
            }
            if (state == DownloadState.DOWNLOADED)
                Notify(r, NotificationType.Downloaded);
        }

        void Fetch(DownloadRecord r, (string Key, Uri Source, string Path) file, bool media)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Path));
            var request = (HttpWebRequest)WebRequest.Create(file.Source);
            // A partial file asks only for the rest: with 1,000 bytes on disk, the request carries
            // Range: bytes=1000-.
            long length = File.Exists(file.Path) ? new FileInfo(file.Path).Length : 0;
            if (length > 0)
                request.AddRange(length);
            // Stop is checked and the request published under the lock, so a pause is either seen
            // here or able to abort this request.
            lock (r)
            {
                if (r.Stop != 0)
                    throw new OperationCanceledException();
                r.Request = request;
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (length > 0 && (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                e.Response.Close();
                return; // already complete
            }
            // A 206 answer appends to the file. Any other success, such as a 200 from a server
            // that ignores Range, rewrites the file from its start.
            using (response)
            using (var input = response.GetResponseStream())
            using (var output = new FileStream(file.Path, response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                // Append leaves Position at the stored length, and ContentLength is what remains,
                // so 1,000 bytes kept plus 9,000 sent expects 10,000. A length of -1 turns off
                // both progress and the early-end check.
                long total = output.Position + response.ContentLength;
                var buffer = new byte[64 * 1024];
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (r.Stop != 0)
                        throw new OperationCanceledException();
                    output.Write(buffer, 0, count);
                    if (media && response.ContentLength > 0)
                        Progress(r, output.Position * 100.0 / total);
                }
                // A short stream throws here, so Run records a failure (or a pause if Stop is set)
                // and Done does not count this file.
                if (response.ContentLength > 0 && output.Position < total)
                    throw new IOException("The download ended early.");
            }
        }

        void Progress(DownloadRecord r, double value)
        {
            // The value is stored on every call, but a message goes out only when the whole
            // percent changes: 12.3 to 12.9 sends nothing, while 12.9 to 13.1 sends one.
            var old = r.Video.ProgressValue;
            r.Video.ProgressValue = value;
            if ((int)old == (int)value)
                return;
            Post(() => Messenger.Default.Send(new DownloadProgressChangedMessage(r.Video.Id, value)));
            // Notifies when the media progress crosses 10% and is not yet complete.
            if (old < ReadyToPlay && value >= ReadyToPlay && value < 100)
                Notify(r, NotificationType.DownloadToPlay);
        }

        void SetState(DownloadRecord r, DownloadState state)
        {
            // The state is set at once on the calling thread; saving and the message follow on the
            // UI thread.
            r.Video.State = state;
            Post(() =>
            {
                Changed?.Invoke();
                Messenger.Default.Send(new DownloadStateChangedMessage(r.Video.Id, r.Version?.StreamingUri, state));
            });
        }

        static void Notify(DownloadRecord r, NotificationType type)
        {
            Post(() => IoC.Get<INotificationManager>()?.ShowNotification(r.Video, type));
        }

        static void Post(Action action)
        {
            // BeginInvoke queues the action and returns at once, so the download thread does not
            // wait for the UI.
            Deployment.Current.Dispatcher.BeginInvoke(action);
        }
    }
}
