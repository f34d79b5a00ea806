/*
 * Keeps the recorded films as DownloadService's records and mirrors them to records.json. Adding a
 * film stores a pending record and starts its download; removing one stops its thread, deletes its
 * files and stores the list again. The constructor points the service's Changed at Save, so each
 * completed file and each state change rewrites the file. LoadRecords restores the stored records
 * once and restarts unfinished downloads.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Download;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Download
{
    /// <summary>The downloaded (or downloading) films, stored in records.json in the app folder; each record's download runs in DownloadService.</summary>
    public class RecordedVideosManager : IRecordedVideosManager
    {
        /// <summary>
        /// The cast requires the registered download service to be DownloadService, since the
        /// records list, Find, Start and Remove live only there.
        /// </summary>
        readonly DownloadService downloads = (DownloadService)IoC.Get<IDownloadService>();
        bool loaded;

        public RecordedVideosManager()
        {
            downloads.Changed = Save;
        }

        static string FilePath => Path.Combine(IoC.Get<IConfiguration>().AppFolderPath, "records.json");

        public IEnumerable<VideoItem> RecordedVideos
        {
            get { lock (downloads.Records) return downloads.Records.Select(r => r.Video).ToArray(); }
        }

        public string ThumbnailSuffix => DownloadRecord.ThumbnailSuffix;

        public string GetImageFilePath(VideoItem video) => Record(video).ImagePath;

        public string GetMovieFilePath(VideoItem video) => Record(video).MoviePath;

        /// <summary>
        /// A subtitle path depends only on the id and the folder, so a VideoItem carrying just the
        /// id is enough.
        /// </summary>
        public string GetSubtitlePath(VideoSubtitle subtitle, string videoId) => Record(new VideoItem { Id = videoId }).SubtitlePath(subtitle);

        public bool IsRecorded(VideoItem video)
        {
            var r = downloads.Find(video?.Id);
            // A record alone is not enough: the media file must also exist, and it may still be
            // partial while downloading.
            return r != null && File.Exists(r.MoviePath);
        }

        public void AddRecord(VideoItem video)
        {
            // A film that is already recorded is ignored, so adding it twice starts only one
            // download.
            if (video == null || downloads.Find(video.Id) != null)
                return;
            video.State = DownloadState.Pending;
            video.ProgressValue = 0;
            // The folder is fixed when the record is made, so changing the download folder later
            // does not move existing records.
            var r = new DownloadRecord { Video = video, Folder = IoC.Get<ISettingsManager>().VideoStoreRoot };
            lock (downloads.Records) downloads.Records.Add(r);
            Save();
            Messenger.Default.Send(new RecordsChangedMessage());
            downloads.Start(r);
        }

        public void RemoveRecord(VideoItem video)
        {
            var r = downloads.Find(video?.Id);
            if (r == null)
                return;
            // Remove waits for the thread to end before the files are deleted, so no file is still
            // being written.
            downloads.Remove(r);
            foreach (var file in r.Files.Where(f => File.Exists(f.Path)))
                File.Delete(file.Path);
            Save();
            Messenger.Default.Send(new RecordsChangedMessage());
        }

        public void SaveVideo(VideoItem video)
        {
            if (downloads.Find(video?.Id) != null)
                Save();
        }

        /// <summary>Reads the stored records once; downloads neither complete nor paused start again.</summary>
        public Task LoadRecords()
        {
            if (!loaded)
            {
                loaded = true;
                lock (downloads.Records) downloads.Records.AddRange(Json.Load<DownloadRecord[]>(FilePath) ?? new DownloadRecord[0]);
                // Films stored as Pending, Downloading or Failed start again, and Done makes each
                // one resume at its first unfinished file.
                foreach (var r in downloads.Records.ToArray().Where(r => r.Video.State != DownloadState.DOWNLOADED && r.Video.State != DownloadState.PAUSED))
                    downloads.Start(r);
            }
            return Task.FromResult(0);
        }

        /// <summary>The record of the video, or where its files would go in the download folder.</summary>
        DownloadRecord Record(VideoItem video)
        {
            return downloads.Find(video.Id) ?? new DownloadRecord { Video = video, Folder = IoC.Get<ISettingsManager>().VideoStoreRoot };
        }

        void Save()
        {
            lock (downloads.Records) Json.Save(FilePath, downloads.Records.ToArray());
        }
    }
}
