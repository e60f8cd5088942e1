namespace SELVEREN.Core.Services
{
    /// <summary>
    /// Global Service locator for all Services
    /// </summary>
    public interface IServiceLocator
    {
        /// <summary>
        /// Throws ApplicationException when the type is not registered.
        /// </summary>
        T Get<T>();
        /// <summary>
        /// Returns default instead of throwing when the type is not registered.
        /// </summary>
        T TryGet<T>();
        void Register<T1, T2>(bool allowReassignment = false);
        void Register<T>(T obj, bool allowReassignment = false);

    }
}
