/*
 * Holds the download folder, read lazily from settings.json or defaulted, and writes it back when
 * set. Version reports the assembly version.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
    /// <summary>The user's settings, stored in settings.json in the app folder.</summary>
    public class SettingsManager : ISettingsManager
    {
        string videoStoreRoot;

        static string FilePath => Path.Combine(IoC.Get<IConfiguration>().AppFolderPath, "settings.json");

        /// <summary>The download folder; by default ~/Videos/(app folder name).</summary>
        public string VideoStoreRoot
        {
            get
            {
                if (videoStoreRoot == null)
                {
                    // Read on first use only. A missing or unreadable file, or one without the
                    // key, falls back to the Videos folder in the user profile plus the app folder
                    // name, and the result is kept for later reads.
                    videoStoreRoot = Json.Load<Settings>(FilePath)?.VideoStoreRoot
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos", IoC.Get<IConfiguration>().AppFolder);
                    Directory.CreateDirectory(videoStoreRoot);
                }
                return videoStoreRoot;
            }
            set
            {
                videoStoreRoot = value;
                // The file holds only this value, so it is rewritten whole. A folder set here is
                // not created now; it is created by the getter only in a later run, on its first
                // read.
                Json.Save(FilePath, new Settings { VideoStoreRoot = value });
            }
        }

        public string Version => typeof(SettingsManager).Assembly.GetName().Version.ToString();

        [DataContract]
        class Settings
        {
            [DataMember(Name = "videoStoreRoot")] public string VideoStoreRoot { get; set; }
        }
    }
}
