/*
 * Exercises the core library with xUnit: change tracking in CustomBindingList, the reflection and
 * rounding helpers, Result and its Copy forms, the service locator, the session user and licence
 * setting, culture setup, reference clearing on CustomEntity, and connection string building and
 * parsing. Several tests write to process-wide state in Global, namely the service locator, the
 * session and, briefly, the thread culture. Each service locator test uses its own nested types,
 * because a registration persists and registering a second instance for a registered type throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Threading;
using SELVEREN.Core;
using SELVEREN.Core.Models;
using SELVEREN.Core.Sql;
using Shop;
using Xunit;

namespace Core.Tests
{
    public class CustomBindingListTests
    {
        [Fact]
        public void Removals_AreTrackedUntilClearCache()
        {
            var list = new CustomBindingList<OrderLine>();
            for (var id = 1; id <= 5; id++) list.Add(new OrderLine { Id = id });

            // Removals are recorded in order: Remove takes id 2, RemoveAt(0) then takes id 1, and
            // RemoveAll takes the remaining 3, 4 and 5, which is the order ToIdsList reports.
            list.Remove(list[1]);
            list.RemoveAt(0);
            list.RemoveAll();

            Assert.Empty(list);
            Assert.Equal(new List<int> { 2, 1, 3, 4, 5 }, list.ToIdsList());
            list.ClearCache();
            Assert.Empty(list.RemovedItems);
        }

        [Fact]
        public void ToIdsList_IsNullWithoutTrackedRemovals()
        {
            // Items given to the constructor are not removals, so with nothing removed ToIdsList
            // gives null rather than an empty list.
            var list = new CustomBindingList<OrderLine>(new List<OrderLine> { new OrderLine { Id = 1 } });
            Assert.Null(list.ToIdsList());

            // Unlike RemoveAll, Clear empties the list without recording the removed item.
            list.Clear();
            Assert.Empty(list.RemovedItems);
            Assert.Null(list.ToIdsList());
            // Called as an extension method, ToIdsList also accepts a null list and gives null.
            Assert.Null(((CustomBindingList<OrderLine>)null).ToIdsList());
        }
    }

    public class ExtensionTests
    {
        [Fact]
        public void Round_TakesHalvesAwayFromZero()
        {
            // Two decimals with midpoints away from zero: 2.345 gives 2.35 where Math.Round's
            // default to-even rule would give 2.34, and 2.344 still goes down.
            Assert.Equal(2.35m, 2.345m.Round());
            Assert.Equal(-2.35m, (-2.345m).Round());
            Assert.Equal(2.34m, 2.344m.Round());
        }

        [Fact]
        public void PropertyHelpers_ReadAndWriteByName()
        {
            var line = new OrderLine();
            Assert.True(line.SetPropertyValueByName("Product", "Tea"));
            Assert.Equal("Tea", line.GetPropertyValue("Product"));
            // An unknown name reads as null here, while IsPropertyNullable throws for one.
            Assert.Null(line.GetPropertyValue("Missing"));
            // Price holds a non-nullable decimal; the nested Nullables class supplies an int?
            // property for the true case.
            Assert.False(line.IsPropertyNullable("Price"));
            Assert.True(new Nullables().IsPropertyNullable("Count"));
        }

        [Fact]
        public void PropertyHelpers_RefuseWhatTheyCannotSet()
        {
            // Each refused case gives false rather than throwing: a null target, an empty name, an
            // unknown name, and a UserBaseRole whose Id cannot take the string x.
            Assert.False(((object)null).SetPropertyValueByName("Product", "Tea"));
            Assert.False(new OrderLine().SetPropertyValueByName("", "Tea"));
            Assert.False(new OrderLine().SetPropertyValueByName("Missing", "Tea"));
            Assert.False(new UserBaseRole("r", "Role").SetPropertyValueByName("Id", "x"));
            Assert.Throws<InvalidOperationException>(() => new OrderLine().IsPropertyNullable("Missing"));
        }

        private class Nullables
        {
            public int? Count { get; set; }
        }
    }

    public class ResultTests
    {
        [Fact]
        public void OkAndError_CarryTheOutcome()
        {
            // Ok leaves Code as an empty string, not null.
            var ok = Result.Ok("saved", 3);
            Assert.True(ok.Succeeded);
            Assert.Equal("", ok.Code);
            Assert.Equal("saved", ok.Message);
            Assert.Equal(3, ok.Data);

            // A failed Result<string> carries null Data, and Ok accepts a null message alongside
            // its data.
            var error = Result<string>.Error("E1", "failed");
            Assert.False(error.Succeeded);
            Assert.Equal("E1", error.Code);
            Assert.Equal("failed", error.Message);
            Assert.Null(error.Data);
            Assert.Equal("text", Result<string>.Ok(null, "text").Data);
        }

        [Fact]
        public void Copy_KeepsTheStatusAndDropsTheData()
        {
            // Copy<T> keeps the code, message and status but drops the data, which becomes
            // default(T): 0 for int, even when the source succeeded with a string.
            var typed = Result.Error("E2", "lost").Copy<int>();
            Assert.Equal(("E2", "lost", false, 0), (typed.Code, typed.Message, typed.Succeeded, typed.Data));

            var converted = Result<string>.Ok("done", "data").Copy<int>();
            Assert.Equal((true, "done", 0), (converted.Succeeded, converted.Message, converted.Data));

            // The untyped Copy likewise gives null Data.
            var untyped = Result<string>.Ok("done", "data").Copy();
            Assert.Equal((true, "done", null), (untyped.Succeeded, untyped.Message, untyped.Data));
        }
    }

    public class ServiceLocatorTests
    {
        public interface IClock
        {
        }

        public class Clock : IClock
        {
        }

        public interface IPrinter
        {
        }

        private class Printer : IPrinter
        {
        }

        private class Unregistered
        {
        }

        [Fact]
        public void RegisteredType_IsCreatedOnceAndCached()
        {
            // Get builds one Clock and returns that same instance on each later Get or TryGet.
            Global.Sl.Register<IClock, Clock>();
            var clock = Global.Sl.Get<IClock>();
            Assert.IsType<Clock>(clock);
            Assert.Same(clock, Global.Sl.Get<IClock>());
            Assert.Same(clock, Global.Sl.TryGet<IClock>());
        }

        [Fact]
        public void Instances_AreReassignedOnlyWhenAllowed()
        {
            var first = new Printer();
            var second = new Printer();
            Global.Sl.Register<IPrinter>(first);
            Assert.Same(first, Global.Sl.Get<IPrinter>());
            // A second instance for a registered type throws ArgumentException unless
            // allowReassignment is true, after which Get gives the new one.
            Assert.Throws<ArgumentException>(() => Global.Sl.Register<IPrinter>(second));
            Global.Sl.Register<IPrinter>(second, allowReassignment: true);
            Assert.Same(second, Global.Sl.Get<IPrinter>());
        }

        [Fact]
        public void UnregisteredType_IsDefaultForTryGetAndAnErrorForGet()
        {
            // Nothing is registered for Unregistered: TryGet returns null, while Get throws
            // ApplicationException.
            Assert.Null(Global.Sl.TryGet<Unregistered>());
            Assert.Throws<ApplicationException>(() => Global.Sl.Get<Unregistered>());
        }
    }

    public class SessionTests
    {
        [Fact]
        public void Session_HoldsUserAndSetting()
        {
            var user = new UserBase(1, "admin", false, new[] { "Sales" });
            // Licence values are read by type: the string True counts as a boolean and the int 12
            // is read back as an int.
            var setting = new SettingBase(LicenseStateEnum.Demo, "Shop", "Company",
                licenseInfo: new Dictionary<string, object> { ["Owner"] = "Ali", ["Reports"] = "True", ["Seats"] = 12 });
            Global.Session.User = user;
            Global.Session.Setting = setting;

            Assert.Same(Global.Session, Global.Session);
            Assert.Same(user, Global.Session.User);
            Assert.Equal(LicenseStateEnum.Demo, Global.Session.Setting.LicenseState);
            // A Demo licence state gives the watermark text DEMO REPORT.
            Assert.Equal("DEMO REPORT", Global.Session.Setting.DemoReportWaterMark);
            Assert.Equal("Ali", setting.GetLicenseInfo("Owner"));
            Assert.True(setting.GetBoolLicenseInfo("Reports"));
            Assert.Equal(12, setting.GetIntLicenseInfo("Seats"));
        }

        [Fact]
        public void LicenseInfo_GivesDefaultsForMissingKeysAndRefusesNonBooleans()
        {
            var setting = new SettingBase(LicenseStateEnum.Full, "Shop", "Company",
                licenseInfo: new Dictionary<string, object> { ["Reports"] = "maybe" });
            // A value that is not a boolean string throws InvalidCastException; a missing key
            // gives null, false or 0, and so does every key of a setting built without licence
            // info.
            Assert.Throws<InvalidCastException>(() => setting.GetBoolLicenseInfo("Reports"));
            Assert.Null(setting.GetLicenseInfo("Owner"));
            Assert.False(setting.GetBoolLicenseInfo("Owner"));
            Assert.Equal(0, setting.GetIntLicenseInfo("Seats"));

            var empty = new SettingBase(LicenseStateEnum.Temporary, "Shop", "Company");
            Assert.Null(empty.GetLicenseInfo("Owner"));
            Assert.False(empty.GetBoolLicenseInfo("Reports"));
            Assert.Equal(0, empty.GetIntLicenseInfo("Seats"));
        }

        [Fact]
        public void HasPermission_PassesSuperUsersAndExactRoles()
        {
            // A super user passes any permission even with null roles; other users need a role
            // that matches exactly, case included, and null roles pass nothing.
            Assert.True(new UserBase(1, "root", true, null).HasPermission("Anything"));
            var clerk = new UserBase(2, "clerk", false, new[] { "Sales" });
            Assert.True(clerk.HasPermission("Sales"));
            Assert.False(clerk.HasPermission("sales"));
            Assert.False(new UserBase(3, "guest", false, null).HasPermission("Sales"));
        }

        [Fact]
        public void Language_FollowsTheThreadCulture()
        {
            var user = new UserBase(1, "admin", false, null);
            // Language is read from the current thread's culture on each access, so one user gives
            // Arabic, English and then None; the saved culture is put back in finally so later
            // tests on this thread keep theirs.
            var before = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = Global.GetCultureThread("ar-SA");
                Assert.Equal(Language.Arabic, user.Language);
                Thread.CurrentThread.CurrentCulture = Global.GetCultureThread("en-US");
                Assert.Equal(Language.English, user.Language);
                Thread.CurrentThread.CurrentCulture = Global.GetCultureThread("fr-FR");
                Assert.Equal(Language.None, user.Language);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        [Fact]
        public void GetCultureThread_SetsGregorianDatesAndSaturdayWeeks()
        {
            var culture = Global.GetCultureThread("ar-SA");
            Assert.IsType<GregorianCalendar>(culture.DateTimeFormat.Calendar);
            // ar-SA dates come out in the Gregorian calendar as day/month/year, so 5 March 2024
            // prints as 05/03/2024; Replace drops the right-to-left marks (U+200F) in the
            // formatted text.
            Assert.Equal("05/03/2024", new DateTime(2024, 3, 5).ToString("d", culture).Replace("\u200F", ""));
            Assert.Equal(DayOfWeek.Saturday, culture.DateTimeFormat.FirstDayOfWeek);
            Assert.Equal("PM", new DateTime(2024, 3, 5, 15, 0, 0).ToString("tt", culture));
            Assert.False(Global.IsInDesignMode);
        }
    }

    public class CustomEntityTests
    {
        public class Customer : CustomEntity
        {
        }

        public class Invoice : CustomEntity
        {
            public string Number { get; set; }

            public Customer Customer { get; set; }

            [NotMapped]
            public Customer Shown { get; set; }

            public CustomBindingList<InvoiceLine> Lines { get; set; } = new CustomBindingList<InvoiceLine>();
        }

        public class InvoiceLine : CustomEntity
        {
            public Customer Customer { get; set; }
        }

        [Fact]
        public void ClearReferences_CutsReferencesAndRestoreReferencesPutsThemBack()
        {
            var customer = new Customer();
            var invoice = new Invoice { Number = "7", Customer = customer, Shown = customer };
            var kept = new InvoiceLine { Customer = customer };
            var removed = new InvoiceLine { Customer = customer };
            invoice.Lines.Add(kept);
            invoice.Lines.Add(removed);
            invoice.Lines.Remove(removed);

            // ClearReferences nulls entity references on the invoice and on its lines, the removed
            // line included, but keeps the [NotMapped] Shown, the scalar Number and the list
            // itself.
            invoice.ClearReferences();
            Assert.Null(invoice.Customer);
            Assert.Null(kept.Customer);
            Assert.Null(removed.Customer);
            Assert.Same(customer, invoice.Shown);
            Assert.Equal("7", invoice.Number);
            Assert.Same(kept, Assert.Single(invoice.Lines));

            // RestoreReferences gives back the references of the invoice and of its current lines
            // only; the removed line keeps null.
            invoice.RestoreReferences();
            Assert.Same(customer, invoice.Customer);
            Assert.Same(customer, kept.Customer);
            Assert.Null(removed.Customer);
        }
    }

    public class ConnectionStringTests
    {
        [Fact]
        public void ConnectionStringInfo_BuildsSqlLoginAndIntegratedStrings()
        {
            // true builds a SQL login string with user and password, false an integrated security
            // one; both name the database and turn on MultipleActiveResultSets.
            Assert.Equal("Server=srv,1433;User Id=sa;Password=pw;Database=Shop;MultipleActiveResultSets=true",
                new ConnectionStringInfo(true, "srv,1433", "Shop", "sa", "pw").ConnectionString);
            Assert.Equal("Server=srv;Integrated Security=True;Database=Shop;MultipleActiveResultSets=true",
                new ConnectionStringInfo(false, "srv", "Shop").ConnectionString);
        }

        [Fact]
        public void SqlHelper_ParsesAConnectionStringBack()
        {
            // SqlHelper also parses the Data Source, Initial Catalog and User ID keywords.
            var login = new SqlHelper("Data Source=srv;Initial Catalog=Shop;User ID=sa;Password=pw").CSInfo;
            Assert.Equal((true, "srv", "Shop", "sa", "pw"), (login.IsSqlAuth, login.ServerName, login.DataBaseName, login.UserName, login.UserPassword));

            // Integrated Security=true makes IsSqlAuth false and leaves UserName null even though
            // a User ID is given.
            var integrated = new SqlHelper("Server=srv;Database=Shop;Integrated Security=true;User ID=sa").CSInfo;
            Assert.Equal((false, "srv", "Shop", null), (integrated.IsSqlAuth, integrated.ServerName, integrated.DataBaseName, integrated.UserName));
        }
    }
}
