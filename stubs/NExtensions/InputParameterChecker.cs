// Stand-in of TELRENO.Common's deep-link checker: polls <HOME>/<appFolder>/deeplink.txt, raises its text on the UI thread, removes it.
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace TELRENO.Common
{
    public class InputParameterChecker
    {
        public const string FileName = "deeplink.txt";
        private readonly TimeSpan interval;
        private Timer timer;

        public InputParameterChecker(string appFolder, TimeSpan interval)
        {
            FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), appFolder, FileName);
            this.interval = interval;
        }

        public event EventHandler<InputParameterEventArgs> InputParameterDetected;

        public string FilePath { get; }

        public void Start()
        {
            timer = new Timer(_ => Check(), null, interval, interval);
        }

        private void Check()
        {
            string content;
            try
            {
                if (!File.Exists(FilePath))
                    return;
                content = File.ReadAllText(FilePath);
                File.Delete(FilePath);
            }
            catch (IOException)
            {
                return; // still being written: next poll
            }
            Deployment.Current.Dispatcher.BeginInvoke(() => InputParameterDetected?.Invoke(this, new InputParameterEventArgs(content)));
        }
    }

    public class InputParameterEventArgs : EventArgs
    {
        public InputParameterEventArgs(string content)
        {
            Content = content;
        }

        public string Content { get; }
    }
}
