/*
 * Reflection helpers that read, write and inspect public properties by name.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
namespace SELVEREN.Core
{
    public static class ObjectExtension
    {

        public static bool SetPropertyValueByName (this object obj,string name,object value)
        {
            // Returns false instead of throwing for a null object, empty name, missing public
            // instance property or read-only property.
            if (obj == null || string.IsNullOrEmpty(name)) return false;

            var prop = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null || !prop.CanWrite) 
            {
                return false;
            }

            prop.SetValue(obj, value, null);

            return true;
        }


        public static object GetPropertyValue(this object src, string propertyName)
        {
            // Gives null when no such property exists; a null source throws.
            return src.GetType().GetProperty(propertyName)?.GetValue(src, null);
        }

        public static bool IsPropertyNullable(this object value, string propertyName)
        {

            // First throws when no readable property has that name; only Nullable<T> types count,
            // so a string property gives false.
            var prop = value.GetType().GetProperties().Where(w => w.CanRead && w.Name == propertyName).First();
            return Nullable.GetUnderlyingType(prop.PropertyType) != null;
        }


    }
}
