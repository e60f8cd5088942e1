/*
 * Runs one pass of the library's application flow against a SQL Server database. It fills the
 * process-wide session with a user and a licence setting, registers and fetches the order service
 * through the service locator, sets the thread culture, points global storage at the server named
 * in the arguments and migrates the database. It then loads or creates the order for customer
 * "Example", changes its lines, and saves them through OrderService.Save inside one ShopContext.
 * Finally it reads the saved lines back with plain SQL, using the order id carried in the Result,
 * and returns 1 when the save failed, else 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using SELVEREN.Core;
using SELVEREN.Core.Models;
using SELVEREN.Core.Sql;
using Shop;

namespace Example
{
    /// <summary>
    /// The application's service that saves an order with the changes made to its lines.
    /// </summary>
    public class OrderService
    {
        /// <summary>
        /// The steps run in a fixed order: removed lines are synced first, then the order, then the
        /// remaining lines with the OrderId column name and the order's Id, and one SaveChanges
        /// writes them all. Any exception, including one from SaveChanges, comes back as a failed
        /// Result with code SaveFailed instead of being thrown.
        /// </summary>
        public Result Save(ShopContext context, Order order)
        {
            try
            {
                order.Lines.SyncDelete(context);
                order.SyncAddUpdate(context);
                order.Lines.SyncAddUpdate(context, "OrderId", order.Id);
                context.SaveChanges();
                // Removed lines stay tracked in RemovedItems until this call, so it runs only
                // after SaveChanges has succeeded; after a failure they remain tracked.
                order.Lines.ClearCache();
                return Result.Ok("order " + order.Id + " saved", order.Id);
            }
            catch (Exception e)
            {
                return Result.Error("SaveFailed", e.Message);
            }
        }
    }

    /// <summary>
    /// What an application of this library does at start and in use:
    /// dotnet run --project example -- SERVER [USER] [PASSWORD]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Not a super user, so the permission check below passes only through the exact role
            // name Orders.
            Global.Session.User = new UserBase(1, "admin", false, new[] { "Orders" });
            Global.Session.Setting = new SettingBase(LicenseStateEnum.Demo, "Shop", "Example Company");
            Console.WriteLine("Session: " + Global.Session.User.Name + ", may edit orders: " + Global.Session.User.HasPermission("Orders") + ", licence: " + Global.Session.Setting.LicenseState);

            Global.Sl.Register<OrderService, OrderService>();
            var orders = Global.Sl.Get<OrderService>();
            Console.WriteLine("Service: " + orders.GetType().Name);

            Thread.CurrentThread.CurrentCulture = Global.GetCultureThread("en-GB");
            Console.WriteLine("Culture: " + Thread.CurrentThread.CurrentCulture.Name + ", today " + DateTime.Today.ToShortDateString() + ", language " + Global.Session.User.Language);

            // args[0] is required; the user defaults to sa and the password to empty, and true
            // selects a SQL Server login rather than integrated security.
            Global.Storage = new SqlHelper(new ConnectionStringInfo(true, args[0], "Shop", args.Length > 1 ? args[1] : "sa", args.Length > 2 ? args[2] : ""));
            new ShopMigrations().Migrate();
            Console.WriteLine("Migrated: database " + Global.Storage.CSInfo.DataBaseName + " on " + Global.Storage.CSInfo.ServerName);

            Result result;
            using (var context = new ShopContext())
            {
                var order = context.Orders.Include(o => o.Lines).FirstOrDefault(o => o.Customer == "Example") ?? new Order { Customer = "Example" };
                Console.WriteLine("Loaded: order " + order.Id + " with " + order.Lines.Count + " lines");

                // Each run adds one line and removes the first only when there are more than two,
                // so the count goes from 0 to 1, 1 to 2, 2 to 3, then stays at 3.
                if (order.Lines.Count > 2) order.Lines.RemoveAt(0);
                var raised = order.Lines.FirstOrDefault();
                if (raised != null) raised.Price += 1;
                order.Lines.Add(new OrderLine { Product = "Tea", Price = 2.5m });
                Console.WriteLine("Changed: removed " + order.Lines.RemovedItems.Count + (raised != null ? ", raised the price of line " + raised.Id : "") + ", added a line");

                result = orders.Save(context, order);
            }
            Console.WriteLine("Saved: " + result.Succeeded + ", " + result.Message);
            if (!result.Succeeded) return 1;

            // result.Data is the order id that Save passed to Result.Ok.
            var rows = Global.Storage.GetDataTable("SELECT Id, Product, Price FROM OrderLines WHERE OrderId = @OrderId ORDER BY Id", new Dictionary<string, object> { ["OrderId"] = result.Data });
            foreach (DataRow row in rows.Rows)
                Console.WriteLine("Row: line " + row["Id"] + ", " + row["Product"] + ", " + ((decimal)row["Price"]).Round());
            return 0;
        }
    }
}
