using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Download
{
    /// <summary>The PlayReady licences of a key id, from the runtime's licence store.</summary>
    public class LicensesManager : ILicensesManager
    {
        public Task<MediaLicense[]> CheckLicense(Guid kid)
        {
            return Task.FromResult(LicenseManagement.SelectLicenses(kid)?.ToArray());
        }
    }
}
