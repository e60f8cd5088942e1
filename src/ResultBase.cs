/*
 * Base for success or failure results carrying a code, message and data, which only the
 * constructor sets.
 */
using System;

namespace SELVEREN.Core
{
    public abstract class ResultBase<T, TData> where T : ResultBase<T, TData>, new()
    {


        public ResultBase(bool succeeded, string code, string message = null, TData data = default(TData) )
        {
            Code = code;
            Message = message;
            Succeeded = succeeded;
            Data = data;
        }

        public ResultBase()
        {
        }

        public string Code { get; private set; }

        public string Message { get; private set; }

        public bool Succeeded { get; private set; }

        public TData Data{ get; private set; }

     


        public static T Ok(string message = null, TData data = default(TData))
        {
       
            // Ok and Error build T by reflection, so T needs a public constructor taking (bool,
            // string, string, TData); Ok sets Code to an empty string.
            return Activator.CreateInstance(typeof(T), new object[] { true, "", message, data }) as T;
        }

        public static T Error(string code , string message = null )
        {
            return Activator.CreateInstance(typeof(T), new object[] { false, code, message, null }) as T;
        }
    }
}
