/*
 * Detaches an entity's references to other non-System objects and later puts them back, as around
 * serialization. ClearReferences walks the properties with _HoldObj, storing each such value under
 * a running counter and nulling it. RestoreReferences walks again and writes each value back by
 * the same counter. Both passes share referencesHash and referencesCounter, so ClearReferences
 * must run first, and properties and lists must not change in between.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace SELVEREN.Core.Models
{
    /// <summary>
    /// Contains Common Functionailty for Hold and Restore Entity Context
    /// (i.e  EnityObject, DynamicProxy,...)
    /// </summary>
    public abstract class CustomEntity : IDisposable
    {
        /// <summary>
        /// Keys are counter values from the clearing pass; values are the property values that were
        /// nulled.
        /// </summary>
        private ConcurrentDictionary<int, object> referencesHash;
        private int referencesCounter;

        /// <summary>
        /// Clear All Reference Before Serailtion Processing (i.e to WCF or Json .Net)
        /// </summary>
        public void ClearReferences()
        {
            referencesHash = new ConcurrentDictionary<int, object>();
            referencesCounter = 0;
            _HoldObj(this, true);
            // Reset after the walk so RestoreReferences numbers properties again from one.
            referencesCounter = 0;
        }

        /// <summary>
        /// Restore references after Serialtion Processing (i.e to WCF or Json .Net)
        /// </summary>
        public void RestoreReferences()
        {

            referencesCounter = 0;
            _HoldObj(this, false);
            referencesHash = new ConcurrentDictionary<int, object>();
            referencesCounter = 0;
        }



        /// <summary>
        /// Take recursion through all root object sub objects
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="clean"></param>
        /// <param name="withoutStore"></param>
        public void _HoldObj(object obj, bool clean, bool withoutStore = false)
        {
            if (obj == null) return;

            var objType = obj.GetType();
            var current_loop_properties =
                new System.Collections.Generic.List<System.Reflection.PropertyInfo>(objType.GetProperties());
            // Properties are walked last to first; the restoring pass must see the same order, or
            // a counter would point at another property's value.
            for (int i = current_loop_properties.Count - 1; i >= 0; i--)
            {

                var prop = current_loop_properties[i];

                // Only properties with a public setter and no NotMapped attribute are touched.
                if (prop.CanWrite == false || prop.GetSetMethod() == null)
                {
                    continue;
                }



                    if (prop.GetCustomAttributes(typeof(NotMappedAttribute), false).Length > 0)
                        continue;


                var type = prop.PropertyType;

                // Matches any CustomBindingList<T> by its generic type name; the list itself stays
                // on the property and only its items are walked.
                if (type.Name == "CustomBindingList`1")
                {

                    var RemovedItems =
                        (IList)prop.GetValue(obj, null).GetPropertyValue("RemovedItems");


                    if (RemovedItems != null && RemovedItems.Count > 0)
                    {
                        foreach (var item in RemovedItems)
                        {
                            // Removed items take the clearing path without storing in both passes:
                            // their references are counted and nulled but never kept, so the
                            // counters of both passes stay in step.
                            _HoldObj(item, true, true);


                        }

                    }

                    foreach (var item in (IList)prop.GetValue(obj, null))
                    {
                        _HoldObj(item, clean);

                    }

                    continue;
                }

                // Enums and System-namespace types such as int, string or DateTime are left alone;
                // only properties of other types are counted, stored and nulled.
                if (type.IsEnum
                    ||
                    type.Namespace.StartsWith("System")
                    )
                { continue; }


                referencesCounter++;

                if (clean)
                {
                    if (!withoutStore)
                        referencesHash.TryAdd(referencesCounter, prop.GetValue(obj, null));

                    prop.SetValue(obj, null, null);

                }
                else
                {
                    prop.SetValue(obj, referencesHash[referencesCounter], null);
                }

            }
        }



        /// <summary>
        /// Release the held references
        /// </summary>
        public void Dispose()
        {
            referencesHash = null;
            referencesCounter = 0;
        }
    }
}
