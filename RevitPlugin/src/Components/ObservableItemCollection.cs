using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System;
using System.Collections.Specialized;

namespace RevitPlugin.Components
{
    /// <summary>
    /// Provides notifications when an item is added, removed, 
    /// changed or the entire list is refreshed.
    /// </summary>
    /// <typeparam name="T">The type of elements contained in the collection.</typeparam>
    public class ObservableItemCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        /// <summary>
        /// This is a delegate field rather than an event, so any holder can assign to it or invoke
        /// it directly.
        /// </summary>
        public ItemPropertyChangedEventHandler ItemPropertyChanged;
        public EventHandler CollectionCleared;

        /// <summary>
        /// Initializes a new instance of the <see cref="ObservableItemCollection&lt;T&gt;"/>.
        /// </summary>
        /// <param name="list">The list of elements.</param>
        public ObservableItemCollection(List<T> list)
        {
            // The items are added one at a time so that OnCollectionChanged subscribes to each
            // one; a null list throws.
            foreach (var t in list)
            {
                base.Add(t);
            }
        }

        /// <summary>
        /// Raises the CollectionChanged event and tracks property changes of the added and removed items.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            // Subscriptions follow the change: items that are added or replaced are hooked and
            // removed items are unhooked. A Reset carries no old items, so ClearItems unhooks them
            // itself.
            base.OnCollectionChanged(args);

            // Add the event handler to all new items.
            if (args.NewItems != null)
            {
                foreach (var item in args.NewItems)
                {
                    ((INotifyPropertyChanged)item).PropertyChanged += OnItemPropertyChanged;
                }
            }

            // Remove the event handler from the old items.
            if (args.OldItems != null)
            {
                foreach (var item in args.OldItems)
                {
                    ((INotifyPropertyChanged)item).PropertyChanged -= OnItemPropertyChanged;
                }
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (ItemPropertyChanged != null)
            {
                ItemPropertyChanged(this, new ItemPropertyChangedEventArgs(sender, args.PropertyName));
            }
        }

        protected override void ClearItems()
        {
            // Handlers are detached before the base call empties Items, because the Reset
            // notification does not list the removed items.
            foreach (T item in Items)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
            }
            // CollectionCleared fires while the items are still present, so listeners can still
            // read them.
            if (CollectionCleared != null)
            {
                CollectionCleared(this, EventArgs.Empty);
            }
            base.ClearItems();
        }
    }
}
