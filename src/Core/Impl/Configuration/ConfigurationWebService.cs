/*
 * Fetches the remote configuration with one GET to /api/configuration through ApiClient, which
 * adds the token and device id and throws ApiException on an error status.
 */
using System.Threading.Tasks;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Configuration
{
    public class ConfigurationWebService : IConfigurationWebService
    {
        public Task<ApiConfiguration> GetConfigurationAsync()
        {
            return ApiClient.GetAsync<ApiConfiguration>("/api/configuration");
        }
    }
}
