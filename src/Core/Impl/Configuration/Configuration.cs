/*
 * Reads the embedded Settings.xml once, when the type is first used, and answers each setting from
 * that element. AppFolderPath combines the user's personal folder with AppFolder and creates the
 * folder on every read.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Silverlight_renroto.Core.Configuration;

namespace Silverlight_renroto.Core.Impl.Configuration
{
    /// <summary>The app's settings, from Settings.xml embedded in the assembly.</summary>
    public class Configuration : IConfiguration
    {
        /// <summary>
        /// Set by the static initializer. A missing Settings.xml resource makes First throw, which
        /// surfaces as a TypeInitializationException on first use of the type.
        /// </summary>
        static readonly XElement settings = Load();

        /// <summary>
        /// Element returns null for a missing tag, so reading Value then throws a
        /// NullReferenceException.
        /// </summary>
        public string ApiServiceHost => settings.Element("ApiServiceHost").Value;
        public string AppFolder => settings.Element("AppFolder").Value;
        public string AppProtocol => settings.Element("AppProtocol").Value;

        public string AppFolderPath
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppFolder);
                // CreateDirectory does nothing when the folder already exists, so repeating it on
                // every read raises no error.
                Directory.CreateDirectory(path);
                return path;
            }
        }

        static XElement Load()
        {
            var assembly = typeof(Configuration).Assembly;
            using (var stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().First(n => n.EndsWith("Settings.xml"))))
            {
                return XElement.Load(stream);
            }
        }
    }
}
