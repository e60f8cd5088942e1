using SELVEREN.Core.Services;
using System;
using System.Collections.Generic;

namespace SELVEREN.Core.Models
{
    public class SessionBase
    {
        public UserBase User { get; set; }

        public SettingBase Setting { get; set; }
      
    }

    public class SettingBase
    {
        /// <summary>
        /// All information collected in License File
        /// </summary>
        private readonly Dictionary<string, object> licenseInfo;

        /// <summary>
        /// If user roles are validated for each form
        /// </summary>
        public bool EnableUserRoles { get; set; }

      
        /// <summary>
        /// System Name
        /// </summary>
        public string SystemName { get; }
        /// <summary>
        /// License Name used in Report to Print Company Name (Title)
        /// </summary>
        public string LicenseName { get; }

        /// <summary>
        /// LicenseLatinName
        /// </summary>
        public string LicenseLatinName { get; }

        /// <summary>
        /// License State Enum
        /// </summary>
        public LicenseStateEnum LicenseState { get; }
        /// <summary>
        /// DemoReportWaterMark
        /// </summary>
        public string DemoReportWaterMark { get; }


        /// <summary>
        /// Session Setting environemnt
        /// </summary>
        /// <param name="licenseState"></param>
        /// <param name="systemName"></param>
        /// <param name="licenseName"></param>
        /// <param name="licenseLatinName"></param>
        /// <param name="demoReportWaterMark"></param>
        /// <param name="licenseInfo"></param>
        /// <param name="enableUserRoles"></param>
        public SettingBase(LicenseStateEnum licenseState, string systemName, string licenseName, string licenseLatinName = null, string demoReportWaterMark = "DEMO REPORT",
            Dictionary<string, object> licenseInfo = null, bool enableUserRoles = false)
        {

            LicenseState = licenseState;
            SystemName = systemName;
            LicenseName = licenseName;
            LicenseLatinName = licenseLatinName;
            DemoReportWaterMark = demoReportWaterMark;
            EnableUserRoles = enableUserRoles;
            this.licenseInfo = licenseInfo;
        }

        /// <summary>
        /// Get String LicenseInfo
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetLicenseInfo(string key)
        {
            // Throws InvalidCastException when the stored value is not a string.
            if (licenseInfo != null && licenseInfo.ContainsKey(key))
                return (string)licenseInfo[key];

            return null;
        }

        /// <summary>
        /// Get Bool LicenseInfo
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool GetBoolLicenseInfo(string key)
        {
            if (licenseInfo != null && licenseInfo.ContainsKey(key))
                return licenseInfo[key].ToString().ToBoolean();

            return false;
        }

        /// <summary>
        /// Get Integer LicenseInfo
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public int GetIntLicenseInfo(string key)
        {
            if (licenseInfo != null && licenseInfo.ContainsKey(key))
                return int.Parse(licenseInfo[key].ToString());

            return 0;
        }
    }


    internal static class StringExtensions
    {
        public static bool ToBoolean(this string value)
        {
            // ToLower uses the current culture.
            switch (value.ToLower())
            {
                case "true":
                    return true;
                case "false":
                    return false;
                default:
                    throw new InvalidCastException("You can't cast that value to a bool!");
            }
        }

    }
}
