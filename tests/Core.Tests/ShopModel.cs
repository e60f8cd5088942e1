/*
 * A small order model for the tests: Order and OrderLine entities, a context whose connection
 * string comes from Global.Storage at construction, code-based provider registration, and one
 * hand-written migration. InitialShop implements IMigrationMetadata so that EF6 can list it,
 * record its id in the history table and compare models. Migrate works through ShopMigrations,
 * which targets ShopContext and finds InitialShop in the same assembly and namespace.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Xml;
using SELVEREN.Core;
using SELVEREN.Core.Models;

namespace Shop
{
    /// <summary>
    /// A caller's model, as an application of this library writes one: an order with its lines.
    /// </summary>
    public class Order : CustomEntity
    {
        public int Id { get; set; }

        public string Customer { get; set; }

        /// <summary>
        /// Initialised so that a new Order always has a list to add lines to; the tests call Add on
        /// it directly.
        /// </summary>
        public CustomBindingList<OrderLine> Lines { get; set; } = new CustomBindingList<OrderLine>();
    }

    public class OrderLine : CustomEntity
    {
        public int Id { get; set; }

        public int OrderId { get; set; }

        public string Product { get; set; }

        public decimal Price { get; set; }
    }

    /// <summary>
    /// The application's context; it connects where Global.Storage points.
    /// </summary>
    public class ShopContext : DbContext
    {
        /// <summary>
        /// The connection string is read once here, so a context built before Global.Storage
        /// changes keeps pointing at the old database.
        /// </summary>
        public ShopContext()
            : base(Global.Storage.CSInfo.ConnectionString)
        {
        }

        public DbSet<Order> Orders { get; set; }

        public DbSet<OrderLine> OrderLines { get; set; }
    }

    /// <summary>
    /// EF6 is configured in code, as there is no app.config on .NET.
    /// </summary>
    public class ShopDbConfiguration : DbConfiguration
    {
        /// <summary>
        /// EF6 picks up a DbConfiguration subclass from the context's assembly. These calls map the
        /// System.Data.SqlClient invariant name, which DbConnectionInfo also uses, to its factory
        /// and provider services.
        /// </summary>
        public ShopDbConfiguration()
        {
            SetProviderFactory("System.Data.SqlClient", SqlClientFactory.Instance);
            SetProviderServices("System.Data.SqlClient", SqlProviderServices.Instance);
        }
    }

    public class ShopMigrations : DbMigrationsConfiguration<ShopContext>
    {
    }

    /// <summary>
    /// The first migration, as scaffolded for this model.
    /// </summary>
    public class InitialShop : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            CreateTable("dbo.Orders", c => new
            {
                Id = c.Int(nullable: false, identity: true),
                Customer = c.String(),
            }).PrimaryKey(t => t.Id);

            // OrderId references Orders with cascade delete, so deleting an order in the database
            // also deletes its lines; the index serves lookups by OrderId.
            CreateTable("dbo.OrderLines", c => new
            {
                Id = c.Int(nullable: false, identity: true),
                OrderId = c.Int(nullable: false),
                Product = c.String(),
                Price = c.Decimal(nullable: false, precision: 18, scale: 2),
            }).PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Orders", t => t.OrderId, cascadeDelete: true)
                .Index(t => t.OrderId);
        }

        public override void Down()
        {
            // Reverses Up: the key and the index on OrderLines go before that table, and
            // OrderLines is dropped before the Orders table it references.
            DropForeignKey("dbo.OrderLines", "OrderId", "dbo.Orders");
            DropIndex("dbo.OrderLines", new[] { "OrderId" });
            DropTable("dbo.OrderLines");
            DropTable("dbo.Orders");
        }

        /// <summary>
        /// Written to the history table when Up runs; the tests compare against this exact id.
        /// </summary>
        string IMigrationMetadata.Id => "202612130000000_InitialShop";

        /// <summary>
        /// Null because this is the first migration, with no earlier model to start from.
        /// </summary>
        string IMigrationMetadata.Source => null;

        /// <summary>
        /// The model this migration leads to, compressed as the scaffolding stores it.
        /// </summary>
        string IMigrationMetadata.Target
        {
            get
            {
                using (var context = new ShopContext())
                using (var stream = new MemoryStream())
                {
                    // The gzip stream must be disposed before the buffer is read, since disposing
                    // writes the final compressed block. The inner using ends first for that
                    // reason.
                    using (var gzip = new GZipStream(stream, CompressionMode.Compress))
                    using (var writer = XmlWriter.Create(gzip, new XmlWriterSettings { Indent = true }))
                        EdmxWriter.WriteEdmx(context, writer);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }
    }
}
