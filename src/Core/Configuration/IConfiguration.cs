/*
 * Declares the app's local settings and the shape of the remote configuration. The DataMember
 * names are the JSON keys that ConfigurationManager reads from the API and writes to
 * configuration.json.
 */
using System;
using System.Runtime.Serialization;

namespace Silverlight_renroto.Core.Configuration
{
    /// <summary>
    /// Configuration implements this. It reads the first three values from the embedded
    /// Settings.xml and builds AppFolderPath from AppFolder.
    /// </summary>
    public interface IConfiguration
    {
        string ApiServiceHost { get; }
        string AppFolder { get; }
        string AppProtocol { get; }
        /// <summary>AppFolder under the user's home folder (created on first use); everything the app stores goes there.</summary>
        string AppFolderPath { get; }
    }

    /// <summary>The remote configuration served by the API (GET /api/configuration), stored for offline starts.</summary>
    [DataContract]
    public class ApiConfiguration
    {
        /// <summary>
        /// A key missing from the JSON leaves its property at the type default: null for the
        /// addresses, and false or 0 for the flags and thresholds.
        /// </summary>
        [DataMember(Name = "websiteUrl")] public Uri WebsiteUrl { get; set; }
        [DataMember(Name = "deviceManagementUrl")] public Uri DeviceManagementUrl { get; set; }
        [DataMember(Name = "accountUrl")] public Uri AccountUrl { get; set; }
        [DataMember(Name = "forgotPasswordUrl")] public Uri ForgotPasswordUrl { get; set; }
        [DataMember(Name = "xapUri")] public Uri XapUri { get; set; }
        [DataMember(Name = "prerollUrl")] public Uri PrerollUrl { get; set; }
        [DataMember(Name = "prerollRequired")] public bool PrerollRequired { get; set; }
        [DataMember(Name = "remainingTimeThreshold")] public double RemainingTimeThreshold { get; set; }
        [DataMember(Name = "criticalRemainingTimeThreshold")] public double CriticalRemainingTimeThreshold { get; set; }
        [DataMember(Name = "displayPlaybackLicenseWarning")] public bool DisplayPlaybackLicenseWarning { get; set; }
        [DataMember(Name = "displayExpirationDate")] public bool DisplayExpirationDate { get; set; }
        [DataMember(Name = "enablePlaylistFilters")] public bool EnablePlaylistFilters { get; set; }
        [DataMember(Name = "enableSuggestedFilms")] public bool EnableSuggestedFilms { get; set; }
    }
}
