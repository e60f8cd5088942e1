namespace SELVEREN.Core.Models
{
    /// <summary>
    /// License State in client side context
    /// </summary>
    public enum LicenseStateEnum
    {
        /// <summary>
        /// Demo setups print DemoReportWaterMark on reports.
        /// </summary>
        Demo,
        Full,
        Temporary,
        
    }
}
