/*
 * Keeps a second collection as a filtered, order-preserving copy of an observable source. Sync
 * creates an empty target and a synchronizer, whose constructor subscribes to the source's change
 * event and runs a first pass. Each source change schedules a full reconciliation on the
 * dispatcher, which edits the target in place. The target is held only weakly, so passes stop once
 * it is collected or the synchronizer is disposed.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;

#endregion

namespace Silverlight_renroto.Utils
{
    /// <summary>
    ///   Sinkronizes tow collection with predicate
    /// </summary>
    public static class ObservableCollectionExtensions
    {

        /// <summary>
        /// The returned target is empty until the dispatched first pass runs; the caller must keep
        /// it referenced and dispose the synchronizer to detach from the source.
        /// </summary>
        public static ObservableCollection<T> Sync<T>(this ObservableCollection<T> source, Func<T, bool> filterPredicate, out CollectionSynchronizer<T> synchronizer)
        {
            var target = new ObservableCollection<T>();
            synchronizer = new CollectionSynchronizer<T>(source, target, filterPredicate);
            return target;
        }

        public class CollectionSynchronizer<T> : IDisposable
        {
            #region Fields

            private readonly Func<T, bool> filterPredicate;
            private readonly INotifyCollectionChanged source;
            private WeakReference destinationCollectionWR;


            #endregion

            #region Constructors and Destructors

            public CollectionSynchronizer(INotifyCollectionChanged source, IList<T> target, Func<T, bool> filterPredicate = null)
            {
                this.source = source;
                // A null predicate copies every item.
                this.filterPredicate = filterPredicate ?? (tItem => true);
                destinationCollectionWR = new WeakReference(target);

                this.source.CollectionChanged += this.OnSourceCollectionChanged;
                Sync();
            }

            #endregion

            #region Interface Implementations

            #region IDisposable

            public void Dispose()
            {
                source.CollectionChanged -= this.OnSourceCollectionChanged;
                Messenger.Default.Unregister(this);
                destinationCollectionWR = null;
            }

            #endregion

            #endregion

            #region Specials

            public void Sync()
            {
                // Only null after Dispose, so later change events do nothing.
                if (destinationCollectionWR == null)
                {
                    return;
                }

                var targetCollection = destinationCollectionWR.Target as IList<T>;
                
                // The target was collected, so the synchronizer unsubscribes itself.
                if (targetCollection == null)
                {
                    Dispose();
                    return;
                }

                // The reconciliation is queued on the UI thread rather than run inside the change
                // handler.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                              {
                                                                  // Only a source that also implements IList<T> is
                                                                  // copied; otherwise the pass returns without
                                                                  // touching the target.
                                                                  SynchronizeCollections(source as IList<T>,
                                                                                         targetCollection);
                                                              });
            }

            #endregion

            #region Methods

            private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
            {
                Sync();
            }

            /// <summary>
            /// Index counts target positions already matching the filtered source, and items before
            /// it are never touched again.
            /// </summary>
            private void SynchronizeCollections(IList<T> source, IList<T> target)
            {
                if (source == null)
                {
                    return;
                }

                var index = 0;

                foreach (var sItem in source)
                {
                    if (!this.filterPredicate.Invoke(sItem))
                    {
                        continue;
                    }

                    // The first equal item at or after index is the match, so duplicates in the
                    // source match their own copies; with none, indexOf is the target's count.
                    var indexOf = index + target.Skip(index).TakeWhile(t => !Equals(t, sItem)).Count();

                    // Example: target [A,X,B], source [A,B]; at index 1, B is found at 2, so X is
                    // removed and the target becomes [A,B].
                    if (indexOf < target.Count)
                    {
                        // Each removal shifts the next unmatched item down to index, so the same
                        // position is removed repeatedly.
                        for (var i = index; i < indexOf; i++)
                        {
                            target.RemoveAt(index);
                        }
                    }
                    else
                    {
                        // No match remains ahead, so the item is new here and goes at the current
                        // position.
                        target.Insert(index, sItem);
                    }

                    index++;
                }

                // Anything past the last matched position has no source counterpart and is
                // trimmed.
                var count = index;

                while (target.Count > count)
                {
                    target.RemoveAt(count);
                }
            }

            #endregion
        }
    }
}
