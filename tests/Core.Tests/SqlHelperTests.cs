/*
 * Tests for SqlHelper against a TdsServer that is started once per process and shared with the EF
 * tests. xUnit makes a new SqlHelperTests instance for each test, and each instance gets its own
 * freshly named database with an empty Customer table. Identities therefore restart at 1 and no
 * test sees another's rows. The tests pin down what Insert, GetObject, GetDataTable, Update and
 * FillDataSet return, and that parameters of each column type used round-trip, nulls included.
 * They also check that a failed statement returns its connection to the pool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SELVEREN.Core.Sql;
using SqlServerStandIn;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// One SQL Server stand-in for the whole test run, on a free port with a temporary folder.
    /// </summary>
    public static class StandIn
    {
        /// <summary>
        /// Port 0 lets the server take a free port, read back through Server.Port, and the Guid in
        /// the folder name keeps separate runs from sharing files. Being static readonly, it is
        /// created once, on first use of StandIn.
        /// </summary>
        private static readonly TdsServer Server = new TdsServer(0, Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// A new, empty database on the stand-in, reached with a SQL login.
        /// </summary>
        public static ConnectionStringInfo NewDatabase()
        {
            // The new Guid in the name gives each call a database that no other test has touched.
            return new ConnectionStringInfo(true, "127.0.0.1," + Server.Port, "Db" + Guid.NewGuid().ToString("N"), "sa", "any");
        }

        /// <summary>
        /// Query parameters as SqlHelper takes them.
        /// </summary>
        public static Dictionary<string, object> Pars(params (string Name, object Value)[] pars)
        {
            // ToDictionary throws on a repeated name. Null values pass through, and the Mobile
            // column shows them stored as NULL.
            return pars.ToDictionary(p => p.Name, p => p.Value);
        }
    }

    public class SqlHelperTests
    {
        private readonly SqlHelper sql = new SqlHelper(StandIn.NewDatabase());

        public SqlHelperTests()
        {
            // Runs for every test, because xUnit constructs the class anew each time.
            sql.Update("CREATE TABLE Customer (Id INTEGER PRIMARY KEY, Name nvarchar(50), Mobile nvarchar(20))");
        }

        private int AddCustomer(string name)
        {
            return sql.Insert("INSERT INTO Customer (Name, Mobile) VALUES (@Name, @Mobile)", StandIn.Pars(("Name", name), ("Mobile", null)));
        }

        [Fact]
        public void Insert_ReturnsSuccessiveIdentities()
        {
            Assert.Equal(1, AddCustomer("Ali"));
            Assert.Equal(2, AddCustomer("Sara"));

            sql.Update("CREATE TABLE Note (Text nvarchar(50))");
            // Note has no identity column. Insert is expected to return 0 for it while still
            // storing the row.
            Assert.Equal(0, sql.Insert("INSERT INTO Note (Text) VALUES (@Text)", StandIn.Pars(("Text", "Call back"))));
            Assert.Equal("Call back", sql.GetObject("SELECT Text FROM Note"));
        }

        [Fact]
        public void GetObject_ReadsAScalarOrNullWithoutARow()
        {
            var id = AddCustomer("Ali");
            Assert.Equal("Ali", sql.GetObject("SELECT Name FROM Customer WHERE Id = @Id", StandIn.Pars(("Id", id)), 5));
            // A query that matches no row yields null, not DBNull.Value.
            Assert.Null(sql.GetObject("SELECT Name FROM Customer WHERE Id = @Id", StandIn.Pars(("Id", id + 1))));
        }

        [Fact]
        public void GetDataTable_ReadsRowsAndNamesTheTable()
        {
            AddCustomer("Ali");
            AddCustomer("Sara");
            var table = sql.GetDataTable("SELECT Id, Name, Mobile FROM Customer ORDER BY Id");
            // The Mobile value inserted as null comes back as DBNull.Value in the row.
            Assert.Equal(new object[] { 1, "Ali", DBNull.Value }, table.Rows[0].ItemArray);
            Assert.Equal(2, table.Rows.Count);

            var named = sql.GetDataTableWithSpecifyTableName("SELECT Name FROM Customer WHERE Id = @Id", StandIn.Pars(("Id", 2)), tableName: "Customers");
            Assert.Equal("Customers", named.TableName);
            Assert.Equal("Sara", Assert.Single(named.Rows.Cast<DataRow>())["Name"]);
        }

        [Fact]
        public void Update_ReturnsTheRowsAffected()
        {
            var id = AddCustomer("Ali");
            var query = "UPDATE Customer SET Mobile = @Mobile WHERE Id = @Id";
            Assert.Equal(1, sql.Update(query, StandIn.Pars(("Mobile", "0555"), ("Id", id))));
            // No row has id + 1, so the count is 0, and the earlier update remains the only change
            // the next query sees.
            Assert.Equal(0, sql.Update(query, StandIn.Pars(("Mobile", "0555"), ("Id", id + 1)), 5));
            Assert.Equal("0555", sql.GetObject("SELECT Mobile FROM Customer"));
        }

        [Fact]
        public void FillDataSet_ClearsTheTableUnlessToldNotTo()
        {
            AddCustomer("Ali");
            var data = new DataSet();
            data.Tables.Add("Customer");
            // Filling the same table twice still leaves one row, so each fill is expected to clear
            // the table first. With NotClearBeforeFill the matching row is appended, giving two. A
            // DataSet without a Customer table gets one created by the fill.
            sql.FillDataSet("SELECT Name FROM Customer", "Customer", data);
            sql.FillDataSet("SELECT Name FROM Customer", "Customer", data);
            Assert.Single(data.Tables["Customer"].Rows);

            sql.FillDataSet("SELECT Name FROM Customer WHERE Name = @Name", "Customer", data, StandIn.Pars(("Name", "Ali")), NotClearBeforeFill: true);
            Assert.Equal(2, data.Tables["Customer"].Rows.Count);

            var fresh = new DataSet();
            sql.FillDataSet("SELECT Name FROM Customer", "Customer", fresh);
            Assert.Single(fresh.Tables["Customer"].Rows);
        }

        [Fact]
        public void Connection_IsOpenForTheCaller()
        {
            // The caller owns the returned open connection and disposes it here.
            using (var connection = sql.Connection(5))
            {
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal(sql.CSInfo.DataBaseName, connection.Database);
            }
        }

        [Fact]
        public void Parameters_RoundTripEveryTypeAndDatesBefore1753()
        {
            // Note is nvarchar and Photo varbinary with no length, yet the test expects 5000
            // characters and three bytes back unchanged. Early is datetime2 because datetime
            // cannot hold a year before 1753.
            sql.Update("CREATE TABLE Sample (Id INTEGER PRIMARY KEY, Count int, Big bigint, Flag bit, Price decimal(18, 2), Ratio float, Note nvarchar, Photo varbinary, Early datetime2, Late datetime)");
            var longNote = new string('x', 5000);
            var values = new object[] { 7, 5000000000L, true, 12.5m, 0.25, longNote, new byte[] { 1, 2, 3 }, new DateTime(1700, 5, 6, 7, 8, 9), new DateTime(2024, 3, 5, 10, 20, 30) };
            var names = new[] { "Count", "Big", "Flag", "Price", "Ratio", "Note", "Photo", "Early", "Late" };
            var insert = "INSERT INTO Sample (" + string.Join(", ", names) + ") VALUES (@" + string.Join(", @", names) + ")";

            // The first row holds every value and the second all nulls. Zipping names with values
            // keeps each parameter paired with its column.
            sql.Insert(insert, names.Zip(values, (n, v) => (n, v)).ToDictionary(p => p.n, p => p.v));
            sql.Insert(insert, names.ToDictionary(n => n, n => (object)null));

            var rows = sql.GetDataTable("SELECT " + string.Join(", ", names) + " FROM Sample ORDER BY Id").Rows;
            // Each value must come back as the same .NET type for the arrays to be equal, for
            // example 5000000000L as long and 0.25 as double.
            Assert.Equal(values, rows[0].ItemArray);
            Assert.All(rows[1].ItemArray, value => Assert.Equal(DBNull.Value, value));
        }

        [Fact]
        public void SqlHelper_FromAConnectionString_ReachesTheSameDatabase()
        {
            AddCustomer("Ali");
            // Built from the connection string text alone rather than a ConnectionStringInfo.
            var copy = new SqlHelper(sql.CSInfo.ConnectionString);
            Assert.Equal("Ali", copy.GetObject("SELECT Name FROM Customer"));
        }

        [Fact]
        public void BadStatement_RaisesSqlExceptionAndReleasesTheConnection()
        {
            AssertFailsAndReleases(() => sql.GetObject("SELECT Missing FROM Customer"));
            AssertFailsAndReleases(() => sql.GetDataTable("SELECT Missing FROM Customer"));
            AssertFailsAndReleases(() => sql.Insert("INSERT INTO Nowhere (Name) VALUES (@Name)", StandIn.Pars(("Name", "Ali"))));
            AssertFailsAndReleases(() => sql.Update("UPDATE Nowhere SET Name = @Name", StandIn.Pars(("Name", "Ali"))));
            AssertFailsAndReleases(() => sql.FillDataSet("SELECT Missing FROM Customer", "Customer", new DataSet()));
        }

        /// <summary>
        /// The failed call's connection must be back in the pool, so the next connection is the same one.
        /// </summary>
        private void AssertFailsAndReleases(Action call)
        {
            // SqlException reports the ClientConnectionId of the connection it failed on. Had the
            // helper left that connection open, the pool would hand out a different one and the
            // ids would differ.
            var failure = Assert.Throws<SqlException>(call);
            using (var connection = sql.Connection())
            {
                Assert.Equal(failure.ClientConnectionId, connection.ClientConnectionId);
            }
        }
    }
}
