using SELVEREN.Core.Services;
using SELVEREN.Core.Sql;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Globalization;
using SELVEREN.Core.Models;
using System.Data.Entity;

namespace SELVEREN.Core
{
    public static class Global
    {
        /// <summary>
        /// Session Has User, and setting info
        /// </summary>
        static SessionBase session;
        public static SessionBase Session
        {
            // Created lazily on first read without a lock, so User and Setting are null until
            // assigned.
            get { return session == null ? session = new SessionBase() : session; }
        }

        /// <summary>
        /// If the execute code was in Desing Mode or Not
        /// </summary>
        public static bool IsInDesignMode
        {
            get
            {
                var result = LicenseManager.UsageMode == LicenseUsageMode.Designtime;
                // The designer check can report runtime inside the IDE, so the process name is
                // also tested for the Visual Studio host.
                if (!result)
                using (Process p = Process.GetCurrentProcess())
                    return p.ProcessName.ToLowerInvariant().Contains("devenv");
                return result;
            }
        }

        /// <summary>
        /// Normal The global Service Locator To Instantiate Any Service needed
        /// </summary>
        public readonly static IServiceLocator Sl = ServiceLocator.Instance;


        /// <summary>
        /// Null until the host application assigns it.
        /// </summary>
        public static SqlHelper Storage = null;

        /// <summary>
        /// Format To Compair date in SqlServer
        /// </summary>
        public static string SqlDateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Get Culture From string
        /// Sample ar-SA, in-IND
        /// </summary>
        /// <param name="cultureName"></param>
        /// <returns></returns>
        public static CultureInfo GetCultureThread(string cultureName)
        {
            // Overrides the culture's own calendar and patterns so dates read the same in every
            // language, e.g. 5 March 2024 shows as 05/03/2024.
            CultureInfo ci = new CultureInfo(cultureName);

            ci.DateTimeFormat.Calendar = new System.Globalization.GregorianCalendar();
            ci.DateTimeFormat.AMDesignator = "AM";
            ci.DateTimeFormat.PMDesignator = "PM";
            // Weeks start on Saturday whatever the culture says.
            ci.DateTimeFormat.FirstDayOfWeek = System.DayOfWeek.Saturday;
            ci.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
            ci.DateTimeFormat.LongDatePattern = "dd MMMM, yyyy";

            return ci;
        }

    }

    /// <summary>
    /// Configure Translations in System Resource file
    /// </summary>
    /// <param name="id"></param>
    /// <param name="expression"></param>
    /// <param name="resourceName"></param>
    public delegate void ConfigureTranslate(string id, Expression<System.Func<string>> expression, string resourceName = "UITxt");
}
