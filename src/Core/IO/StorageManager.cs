using System;
using System.IO;

namespace Silverlight_renroto.Core.IO
{
    /// <summary>Files under the user's folders.</summary>
    public class StorageManager
    {
        /// <summary>Opens the file, runs get on it and closes it before returning.</summary>
        public T OpenFileAndGet<T>(string path, FileMode mode, FileAccess access, Func<FileStream, T> get)
        {
            using (var file = new FileStream(path, mode, access, FileShare.ReadWrite))
            {
                return get(file);
            }
        }
    }
}
