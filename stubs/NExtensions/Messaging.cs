// Stand-in of NExtensions' message listener: receives MvvmLight messages for a target it holds weakly.
using System;
using GalaSoft.MvvmLight.Messaging;

namespace NExtensions.Messaging
{
    public abstract class MessageListenerBase<TTarget> : IDisposable where TTarget : class
    {
        private readonly WeakReference<TTarget> target;

        protected MessageListenerBase(TTarget target)
        {
            this.target = new WeakReference<TTarget>(target);
        }

        protected IMessenger Messenger => GalaSoft.MvvmLight.Messaging.Messenger.Default;

        protected void Register<TMessage>(Action<TMessage> action)
        {
            Messenger.Register(this, action);
        }

        /// <summary>Runs the action on the target, if it is still alive.</summary>
        protected void HandleMessage(Action<TTarget> action)
        {
            if (target.TryGetTarget(out var t))
                action(t);
        }

        public void Dispose()
        {
            Messenger.Unregister(this);
        }
    }
}
