/*
 * Gives the shared texts and two addresses from the remote configuration. Each address is fetched
 * anew on every get and is null while no configuration is loaded.
 */
using System;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Helpers
{
    public class ConfigurationHelper
    {
        public TextResources TextResources => TextResources.Instance;
        public Uri ForgotPwdUrl => IoC.Get<IConfigurationManager>()?.ApiConfiguration?.ForgotPasswordUrl;
        public Uri AccountUrl => IoC.Get<IConfigurationManager>()?.ApiConfiguration?.AccountUrl;
    }
}
