// Stand-in of Silverlight's System.Windows.Messaging: local messages between processes of this user, over loopback TCP;
// a file under the user's data folder, named after the receiver, holds the listening port.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace System.Windows.Messaging
{
    public class ListenFailedException : InvalidOperationException
    {
        public ListenFailedException(string message) : base(message) { }
    }

    public sealed class MessageReceivedEventArgs : EventArgs
    {
        internal MessageReceivedEventArgs(string message) { Message = message; }

        /// <summary>
        /// Carries only the text. Silverlight's event args also give ReceiverName, SenderDomain and
        /// a settable Response.
        /// </summary>
        public string Message { get; }
    }

    public sealed class LocalMessageReceiver : IDisposable
    {
        internal static readonly List<LocalMessageReceiver> Active = new List<LocalMessageReceiver>();
        private TcpListener listener;

        /// <summary>
        /// Only the name is kept. Silverlight's name scope and allowed sender domains are absent
        /// here, so any local process of this user can send to this receiver.
        /// </summary>
        public LocalMessageReceiver(string receiverName) { ReceiverName = receiverName; }

        public string ReceiverName { get; }

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        internal static string PortFile(string name)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Silverlight", "LocalMessaging");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Uri.EscapeDataString(name));
        }

        // A client connected to the port named in the file, or null when no live receiver has it.
        internal static TcpClient Connect(string name)
        {
            var file = PortFile(name);
            if (!File.Exists(file) || !int.TryParse(File.ReadAllText(file), out var port))
            {
                return null;
            }
            try
            {
                return new TcpClient(IPAddress.Loopback.ToString(), port);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public void Listen()
        {
            using (var probe = Connect(ReceiverName))
            {
                if (probe != null)
                {
                    throw new ListenFailedException("The receiver name is already in use: " + ReceiverName);
                }
            }
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            File.WriteAllText(PortFile(ReceiverName), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            lock (Active)
            {
                Active.Add(this);
            }
            var dispatcher = Deployment.Current.Dispatcher;
            new Thread(() => Accept(dispatcher)) { IsBackground = true }.Start();
        }

        private void Accept(Threading.Dispatcher dispatcher)
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                    {
                        var message = reader.ReadToEnd();
                        if (message.Length > 0)
                        {
                            dispatcher.BeginInvoke(() => MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message)));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            if (listener == null)
            {
                return;
            }
            listener.Stop();
            listener = null;
            lock (Active)
            {
                Active.Remove(this);
            }
            File.Delete(PortFile(ReceiverName));
        }
    }

    public sealed class LocalMessageSender
    {
        internal static int Pending;

        public LocalMessageSender(string receiverName) { ReceiverName = receiverName; }

        public string ReceiverName { get; }

        public void SendAsync(string message)
        {
            Interlocked.Increment(ref Pending);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (var client = LocalMessageReceiver.Connect(ReceiverName))
                    {
                        var bytes = Encoding.UTF8.GetBytes(message);
                        // With no live receiver, the message is dropped without any report.
                        // Silverlight's sender reports that failure through its SendCompleted
                        // event, which this stub lacks.
                        client?.GetStream().Write(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException)
                {
                }
                Interlocked.Decrement(ref Pending);
            });
        }
    }
}
