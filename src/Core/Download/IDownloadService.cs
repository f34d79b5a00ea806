/*
 * DownloadService implements this contract. Pause and resume find the film by id only, while state
 * is asked per file, by key and source address.
 */
using System;
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Download
{
    public interface IDownloadService
    {
        bool IsDownloading { get; }
        DownloadState GetDownloadState(string key, Uri source);
        void PauseDownload(string videoId, Uri streamingUri);
        void ResumeDownload(string videoId, Uri streamingUri);
    }
}
