using System.Collections.Generic;
using System.ComponentModel;

namespace SELVEREN.Core
{
    /// <summary>
    /// Common extension class for BindingList With Track of removals
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class CustomBindingList<T> : BindingList<T>
    {
        /// <summary>
        /// Keeps every item removed from the list until ClearCache, so a save can delete the
        /// matching rows.
        /// </summary>
        public List<T> RemovedItems { get; private set; } = new List<T>();

        public CustomBindingList(IList<T> list)
            : base(list)
        { }

        public CustomBindingList() : base()
        { }


        /// <summary>
        /// override the RemoveItem to add the removed item to 'RemovedItem'
        /// </summary>
        /// <param name="index"></param>
        protected override void RemoveItem(int index)
        {
            // The item is read before removal because the index no longer points at it afterwards.
            var item = this.Items[index];
            base.RemoveItem(index);
            RemovedItems.Add(item);
        }

        /// <summary>
        /// remove all item to add the removed item to 'RemovedItem'
        /// </summary>
        public void RemoveAll()
        {
            // Records every item before clearing, so the clear is tracked like single removals;
            // calling Clear instead would skip tracking.
            for (int i = 0; i < this.Items.Count; i++)
            {
                var item = this.Items[i];
                RemovedItems.Add(item);
            }

            // base.ClearItems raises a single Reset notification instead of one per item.
            base.ClearItems();
        }

        /// <summary>
        /// Clear the removed item cached list
        /// </summary>
        public void ClearCache()
        {
            // Call after a successful save, or the same items are deleted again on the next sync.
            RemovedItems.Clear();
        }
    }
}
