/*
 * Keeps the remote configuration. LoadLocalConf restores the copy stored in configuration.json;
 * LoadRemoteConfiguration replaces it with the API's answer, saves it and starts fetching the
 * preroll in the background. The preroll is cached as one task per address, so the background
 * fetch and GetStoredPreroll share one download, and the file stays in the app folder across runs.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Configuration
{
    /// <summary>The remote configuration, stored in the app folder so that the app starts offline with the last one loaded.</summary>
    public class ConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// The running or finished preroll download and the address it was started for.
        /// StorePreroll starts a new download only when the address changes or the last download
        /// faulted.
        /// </summary>
        Task<string> preroll;
        Uri prerollUrl;

        public ApiConfiguration ApiConfiguration { get; private set; }

        static string AppFolderPath => IoC.Get<IConfiguration>().AppFolderPath;
        static string StoredPath => Path.Combine(AppFolderPath, "configuration.json");

        public void LoadLocalConf()
        {
            // A missing or unreadable file yields null, and ?? then keeps whatever configuration
            // is already held.
            ApiConfiguration = Json.Load<ApiConfiguration>(StoredPath) ?? ApiConfiguration;
        }

        /// <summary>Failed_InternetAccessError when the API cannot be reached, Failed when it answers with an error; the previous configuration stays then.</summary>
        public async Task<LoadConfigurationResult> LoadRemoteConfiguration()
        {
            try
            {
                var configuration = await IoC.Get<IConfigurationWebService>().GetConfigurationAsync();
                if (configuration == null)
                {
                    return LoadConfigurationResult.Failed;
                }
                ApiConfiguration = configuration;
                Json.Save(StoredPath, configuration);
                // The preroll download is not awaited. ContinueWith reads the task's Exception, so
                // a failure is observed and not left unobserved.
                StorePreroll().ContinueWith(t => t.Exception);
                return LoadConfigurationResult.Success;
            }
            catch (Exception e) when (e is ApiException || e is SerializationException)
            {
                // Reached for an API error status or a body that does not deserialize. Transport
                // failures fall through to the next catch.
                return LoadConfigurationResult.Failed;
            }
            catch (Exception)
            {
                return LoadConfigurationResult.Failed_InternetAccessError;
            }
        }

        /// <summary>The preroll of the configuration's PrerollUrl, downloaded once into the app folder; null when there is none.</summary>
        public async Task<Stream> GetStoredPreroll()
        {
            var path = await StorePreroll();
            return path == null ? null : new MemoryStream(File.ReadAllBytes(path));
        }

        Task<string> StorePreroll()
        {
            var url = ApiConfiguration?.PrerollUrl;
            if (url == null)
            {
                return Task.FromResult<string>(null);
            }
            if (preroll == null || preroll.IsFaulted || url != prerollUrl)
            {
                prerollUrl = url;
                preroll = DownloadPreroll(url);
            }
            return preroll;
        }

        static async Task<string> DownloadPreroll(Uri url)
        {
            var path = Path.Combine(AppFolderPath, "preroll_" + Path.GetFileName(url.AbsolutePath));
            if (!File.Exists(path))
            {
                var bytes = await ApiClient.Http.GetByteArrayAsync(url);
                // The bytes are written to a .part file and then moved. A download cut short
                // therefore never leaves a partial file under the final name, which File.Exists
                // would treat as complete.
                File.WriteAllBytes(path + ".part", bytes);
                File.Move(path + ".part", path);
            }
            return path;
        }
    }
}
