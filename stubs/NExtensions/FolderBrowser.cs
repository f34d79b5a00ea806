// Stand-in of NExtensions' folder browser control: lists the real sub-folders of a folder; the user picks one or cancels.
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;

namespace NExtensions.FolderBrowser
{
    public class FolderBrowserControl : Control
    {
        public event EventHandler<FolderSelectedEventArgs> FolderSelected;

        public event EventHandler Cancelled;

        public string RootFolder { get; private set; }

        public string[] Folders { get; private set; } = new string[0];

        /// <summary>Lists the sub-folders of rootFolder (none if it does not exist); call again to open one.</summary>
        public void Initialize(string rootFolder)
        {
            RootFolder = rootFolder;
            Folders = Directory.Exists(rootFolder) ? Directory.GetDirectories(rootFolder).OrderBy(f => f).ToArray() : new string[0];
        }

        public void SelectFolder(string folder) => FolderSelected?.Invoke(this, new FolderSelectedEventArgs(folder));

        public void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);
    }

    public class FolderSelectedEventArgs : EventArgs
    {
        public FolderSelectedEventArgs(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }
    }
}
