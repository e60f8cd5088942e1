/*
 * Integration tests for the Entity Framework helpers, run against a database that a class fixture
 * points Global.Storage at and migrates before any test runs. The tests check three things.
 * Migrate runs a context key once per process, and runs it again after a failure. The Sync methods
 * mark entities Added, Modified, Deleted or leave them Detached, so that one SaveChanges writes
 * exactly the list's edits. ShopContext connects wherever Global.Storage points when the context
 * is constructed.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SELVEREN.Core;
using SELVEREN.Core.Sql;
using Shop;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// As an application starts: Global.Storage points at a database, then Migrate runs.
    /// </summary>
    public class ShopDatabase
    {
        /// <summary>
        /// xUnit builds this once before the first test of EFExtensionTests. The assignment must
        /// come before Migrate, because ShopMigrations targets ShopContext, which reads its
        /// connection string from Global.Storage.
        /// </summary>
        public ShopDatabase()
        {
            Global.Storage = new SqlHelper(StandIn.NewDatabase());
            new ShopMigrations().Migrate();
        }
    }

    public class EFExtensionTests : IClassFixture<ShopDatabase>
    {
        /// <summary>
        /// Read when xUnit creates the test instance, after the fixture has set Global.Storage, so
        /// this is the fixture's migrated database.
        /// </summary>
        private readonly SqlHelper storage = Global.Storage;

        [Fact]
        public void Migrate_CreatesTheTablesOncePerProcess()
        {
            // The history row carries the id InitialShop declares, and the column names follow the
            // order in which Up creates them.
            Assert.Equal("202612130000000_InitialShop", storage.GetObject("SELECT MigrationId FROM __MigrationHistory"));
            Assert.Equal(new[] { "Id", "OrderId", "Product", "Price" },
                storage.GetDataTable("SELECT * FROM OrderLines").Columns.Cast<DataColumn>().Select(c => c.ColumnName));

            // The same context key again, now against an empty database: nothing runs there.
            var other = new SqlHelper(StandIn.NewDatabase());
            // Swapping Global.Storage redirects ShopContext, and with it the second Migrate. The
            // finally puts the shared database back so that later tests do not run against the
            // empty one.
            Global.Storage = other;
            try
            {
                new ShopMigrations().Migrate();
            }
            finally
            {
                Global.Storage = storage;
            }
            // A missing Orders table means the second Migrate created nothing, since the default
            // context key had already run in this process.
            Assert.Throws<SqlException>(() => other.GetObject("SELECT COUNT(*) FROM Orders"));
        }

        [Fact]
        public void Migrate_TriesAFailedMigrationAgain()
        {
            var database = StandIn.NewDatabase();
            // A key of its own keeps this run apart from the key the fixture already migrated, so
            // nothing here is skipped for having run before.
            var configuration = new ShopMigrations { ContextKey = "Retried" };
            // The first run finds no server where it looks, as when the server is down.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            // Starting and stopping a listener on port 0 gives a loopback port the OS just
            // assigned and that nothing now listens on, so the connection fails. Connect Timeout=2
            // bounds any wait.
            closed.Start();
            closed.Stop();
            var down = new ConnectionStringInfo(true, "127.0.0.1," + ((IPEndPoint)closed.LocalEndpoint).Port, database.DataBaseName, "sa", "any");
            configuration.TargetDatabase = new DbConnectionInfo(down.ConnectionString + ";Connect Timeout=2", "System.Data.SqlClient");
            Assert.ThrowsAny<Exception>(() => configuration.Migrate());

            // The same configuration object is now aimed at the live database. The test expects
            // the earlier failure not to count as a finished run for the key, and the history row
            // then holds the custom key.
            configuration.TargetDatabase = new DbConnectionInfo(database.ConnectionString, "System.Data.SqlClient");
            configuration.Migrate();
            Assert.Equal("Retried", new SqlHelper(database).GetObject("SELECT ContextKey FROM __MigrationHistory"));
        }

        [Fact]
        public void SyncDeleteAndSyncAddUpdate_SaveExactlyTheListsChanges()
        {
            var orderId = storage.Insert("INSERT INTO Orders (Customer) VALUES (@Customer)", StandIn.Pars(("Customer", "Ali")));
            // Four lines, one per case the edit below makes: left alone, price changed, removed,
            // and removed and then passed to SyncAddUpdate as well.
            foreach (var product in new[] { "kept", "changed", "removed", "deleted" })
                storage.Insert("INSERT INTO OrderLines (OrderId, Product, Price) VALUES (" + orderId + ", @Product, 1)", StandIn.Pars(("Product", product)));

            using (var context = new ShopContext())
            {
                var order = context.Orders.Include(o => o.Lines).Single(o => o.Id == orderId);
                order.Customer = "Sara";
                order.Lines.Single(l => l.Product == "changed").Price = 2.5m;
                order.Lines.Remove(order.Lines.Single(l => l.Product == "removed"));
                // Added and removed before any sync, this line has Id 0 and is expected never to
                // reach the table.
                var neverSaved = new OrderLine { Product = "never saved" };
                order.Lines.Add(neverSaved);
                order.Lines.Remove(neverSaved);
                order.Lines.Add(new OrderLine { Product = "new", Price = 3 });
                var deleted = order.Lines.Single(l => l.Product == "deleted");
                order.Lines.Remove(deleted);

                // SyncDelete goes first to mark the removed lines. The order is then marked for
                // its Customer change, and the lines pass gets the order's Id as the value for the
                // OrderId column.
                order.Lines.SyncDelete(context);
                order.SyncAddUpdate(context);
                order.Lines.SyncAddUpdate(context, "OrderId", order.Id);
                // A later add or update pass over an entity already marked Deleted leaves it so.
                deleted.SyncAddUpdate(context);
                context.SaveChanges();
                order.Lines.ClearCache();
            }

            var rows = storage.GetDataTable("SELECT Product, Price FROM OrderLines WHERE OrderId = @OrderId ORDER BY Id", StandIn.Pars(("OrderId", orderId)));
            // Rows come back in Id order. The removed, deleted and never-saved lines are gone, and
            // the new line follows the originals because it got the next identity.
            Assert.Equal(new[] { ("kept", 1m), ("changed", 2.5m), ("new", 3m) }, rows.Rows.Cast<DataRow>().Select(r => ((string)r[0], (decimal)r[1])));
            Assert.Equal("Sara", storage.GetObject("SELECT Customer FROM Orders WHERE Id = @Id", StandIn.Pars(("Id", orderId))));
        }

        [Fact]
        public void SyncRules_KeepLinksSkipUnsavedAndChooseTheState()
        {
            using (var context = new ShopContext())
            {
                // With Id 0 the entity is expected to become Added, and its nonzero OrderId of 7
                // is kept instead of the 9 passed in.
                var linked = new OrderLine { OrderId = 7 };
                linked.SyncAddUpdate(context, "OrderId", 9);
                Assert.Equal((7, EntityState.Added), (linked.OrderId, context.Entry(linked).State));

                // With Id 5 it counts as stored and becomes Modified, and its OrderId of 0 is
                // filled with the 9 passed in.
                var stored = new OrderLine { Id = 5 };
                stored.SyncAddUpdate(context, "OrderId", 9);
                Assert.Equal((9, EntityState.Modified), (stored.OrderId, context.Entry(stored).State));

                // The test reads both items back from RemovedItems. The one with an Id is marked
                // Deleted, while the unsaved one stays Detached, so SaveChanges would send no
                // DELETE for it.
                var list = new CustomBindingList<OrderLine> { new OrderLine { Id = 6 }, new OrderLine() };
                list.RemoveAll();
                list.SyncDelete(context);
                Assert.Equal(EntityState.Deleted, context.Entry(list.RemovedItems[0]).State);
                Assert.Equal(EntityState.Detached, context.Entry(list.RemovedItems[1]).State);
            }
        }
    }
}
