/*
 * Concrete result types for ResultBase: Result carries untyped data, Result<T> typed data. Each
 * Copy keeps Succeeded, Code and Message but resets Data to its default, so a failure can be
 * passed on as another result type. The empty constructors satisfy the new() constraint.
 */
namespace SELVEREN.Core
{
    public class Result : ResultBase<Result, object>
    {

        public Result(bool succeeded, string code, string message = null, object data = null)
            : base(succeeded, code, message, data)
        {
        }

        public Result<T> Copy<T>() { return new Result<T>(Succeeded, Code, Message, default(T)); }
        public Result() { }
    }


    public class Result<T> : ResultBase<Result<T>, T>
    {
        public Result(bool succeeded, string code, string message = null, T data = default(T))
            :base(succeeded,code,message,data)
        {
        }

        public Result<TargetType> Copy<TargetType>() { return new Result<TargetType>(Succeeded, Code, Message, default(TargetType)); }
        public Result Copy() { return new Result(Succeeded, Code, Message, null); }
        public Result() { }

    }
}
