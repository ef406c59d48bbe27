/*
 * An observable collection that also watches its items: it hooks PropertyChanged on each added
 * item and unhooks removed ones, and any item change raises a Reset on the collection and then
 * ItemPropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TellaLor.Common
{
    public class TrulyObservableCollection<T> : ObservableCollection<T>
        where T : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler ItemPropertyChanged;
        public TrulyObservableCollection()
            : base()
        {
            this.CollectionChanged += new NotifyCollectionChangedEventHandler(TrulyObservableCollection_CollectionChanged);
        }

        /// <summary>
        /// The Reset raised by item_PropertyChanged also arrives here; its NewItems and OldItems
        /// are null, so nothing is hooked twice.
        /// </summary>
        void TrulyObservableCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Object item in e.NewItems)
                {
                    (item as INotifyPropertyChanged).PropertyChanged += new PropertyChangedEventHandler(item_PropertyChanged);
                }
            }

            if (e.OldItems != null)
            {
                foreach (Object item in e.OldItems)
                {
                    (item as INotifyPropertyChanged).PropertyChanged -= new PropertyChangedEventHandler(item_PropertyChanged);
                }
            }
        }

        /// <summary>
        /// Clear raises a Reset with no OldItems, so the handlers are taken off the items here
        /// before they go.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (T item in this)
            {
                item.PropertyChanged -= new PropertyChangedEventHandler(item_PropertyChanged);
            }
            base.ClearItems();
        }

        void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A Reset makes bound views re-read the whole list, so one item's property change
            // refreshes all of it.
            NotifyCollectionChangedEventArgs a = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            this.OnCollectionChanged(a);
            if (ItemPropertyChanged != null)
                ItemPropertyChanged(sender, e);
        }
    }
}
