// Stand-in of NExtensions' connectivity watcher: System.Net.NetworkInformation, polled, or forced by NEXTENSIONS_INTERNET=0/1.
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace NExtensions.Connectivity
{
    public interface INetworkConnectivity
    {
        bool HasInternetAccess { get; }

        void Start();

        Task<bool> WaitFirstInternetCheck();
    }

    /// <summary>Sent on the UI thread through Messenger.Default when HasInternetAccess changes.</summary>
    public class InternetConnectivityChanged
    {
    }

    public class NetworkConnectivity : INetworkConnectivity
    {
        public const string OverrideVariable = "NEXTENSIONS_INTERNET";
        private const int PollMilliseconds = 2000;
        private readonly TaskCompletionSource<bool> firstCheck = new TaskCompletionSource<bool>();
        private Timer timer;

        public bool HasInternetAccess { get; private set; } = true;

        public void Start()
        {
            Check();
            NetworkChange.NetworkAddressChanged += (s, e) => Check();
            timer = new Timer(_ => Check(), null, PollMilliseconds, PollMilliseconds);
        }

        public async Task<bool> WaitFirstInternetCheck()
        {
            await firstCheck.Task;
            var check = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Deployment.Current.Dispatcher.BeginInvoke(() => { Check(); check.SetResult(HasInternetAccess); });
            return await check.Task;
        }

        private void Check()
        {
            var forced = Environment.GetEnvironmentVariable(OverrideVariable);
            var access = string.IsNullOrEmpty(forced) ? NetworkInterface.GetIsNetworkAvailable() : forced == "1";
            lock (firstCheck)
            {
                var changed = access != HasInternetAccess;
                HasInternetAccess = access;
                firstCheck.TrySetResult(access);
                if (!changed)
                    return;
            }
            Deployment.Current.Dispatcher.BeginInvoke(() => Messenger.Default.Send(new InternetConnectivityChanged()));
        }
    }
}
