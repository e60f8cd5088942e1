using System.Collections.Generic;
namespace SELVEREN.Core
{
    public static class CustomBindingListExtension
    {
        public static List<int> ToIdsList<T>(this CustomBindingList<T> list, string IdFieldName = "Id")
        {
            // Returns null, not an empty list, when the list is null or has no recorded removals,
            // so callers must check for null.
            if (list == null || list.RemovedItems == null || list.RemovedItems.Count == 0) return null;
            var retList = new List<int>();
            // Collects the ids of the removed items; each id property must hold a boxed int or the
            // cast throws.
            foreach (var item in list.RemovedItems)
            {
                retList.Add((int)item.GetPropertyValue(IdFieldName));
            }
            return retList;
        }
    }
}
