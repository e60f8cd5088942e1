/*
 * Runs ad-hoc SQL Server commands from a connection description. ConnectionStringInfo builds a
 * connection string from server, database and login parts, and SqlHelper either takes one or
 * rebuilds one from an existing string. Each query method opens its own connection, binds a
 * dictionary of parameters through GetSQLParamtersFromObjDic, runs one command and closes the
 * connection. Connection instead hands an open connection to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SELVEREN.Core.Sql
{
    public class ConnectionStringInfo
    {
        /// <summary>
        /// Uses a SQL login; otherwise Integrated Security
        /// </summary>
        public bool IsSqlAuth { get; private set; } = false;
        public string ServerName { get; private set; }
        public string DataBaseName { get; private set; }
        public string UserName { get; private set; }
        public string UserPassword { get; private set; }
        public string ConnectionString { get; private set; }
        public ConnectionStringInfo(bool IsSqlAuth, string ServerName, string DataBaseName, string UserName = null, string UserPassword = null)
        {
            this.IsSqlAuth = IsSqlAuth;
            this.ServerName = ServerName;
            this.UserName = UserName;
            this.UserPassword = UserPassword;
            this.DataBaseName = DataBaseName;

            // The builder quotes a user name or password that holds ';' or quotes.
            var sqlAuth = ";" + new System.Data.Common.DbConnectionStringBuilder { ["User Id"] = UserName, ["Password"] = UserPassword }.ConnectionString;
            var intSec = ";Integrated Security=True";
            // MARS is always on, letting one connection keep more than one open reader.
            var mars = ";MultipleActiveResultSets=true";

            var authAccount = IsSqlAuth ? sqlAuth : intSec;
            var wholeDatabase = ";Database=" + DataBaseName;

            // Example: Integrated Security on server srv and database Main gives
            // Server=srv;Integrated Security=True;Database=Main;MultipleActiveResultSets=true.
            ConnectionString = "Server=" + ServerName + authAccount + wholeDatabase + mars;
        }
    }
    public class SqlHelper
    {
        /// <summary>
        /// Holds only the connection description; no connection is kept between calls.
        /// </summary>
        public ConnectionStringInfo CSInfo { get; private set; }
        public SqlHelper(ConnectionStringInfo ConnectionStringInfo)
        {
            this.CSInfo = ConnectionStringInfo;
        }

        public SqlHelper(string connectionString)
        {
            var sqlBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            // A string without Integrated Security is taken as a SQL login, keeping its user id
            // and password.
            var sqlAuth = ! sqlBuilder.IntegratedSecurity;
             
            // Only server, database and login are carried over; any other keyword in the given
            // string is dropped, since ConnectionStringInfo rebuilds the string.
            this.CSInfo = new ConnectionStringInfo(sqlAuth, sqlBuilder.DataSource,
                sqlBuilder.InitialCatalog, sqlAuth ? sqlBuilder.UserID : null
                , sqlAuth ? sqlBuilder.Password : null);

        }
        /// <summary>
        /// Execute reader command '  i.e Select Col, Col2,..  '
        /// </summary>
        /// <param name="Query"></param>
        /// <param name="Pars"></param>
        /// <param name="TimeOut"></param>
        /// <returns></returns>
        public object GetObject(string Query, Dictionary<string, object> Pars = null, int? TimeOut = null)
        {
    
           // Each call opens its own connection, released to the pool even when the command throws.
           using var con = new SqlConnection(CSInfo.ConnectionString);

            // A new connection is always closed, so this always opens it.
            if (con.State == ConnectionState.Closed)
                con.Open();

            SqlCommand SqlCommand = new SqlCommand(Query, con) ;
            SqlCommand.CommandType = CommandType.Text ;

            // Command timeout is in seconds; without a value the provider default applies.
            if (TimeOut.HasValue) SqlCommand.CommandTimeout = (int)TimeOut;

            if (Pars != null)
            {
          
                GetSQLParamtersFromObjDic(ref SqlCommand, ref Pars);
            }

            // Returns the first column of the first row, null when no rows come back, or DBNull
            // when that value is SQL NULL.
            var result = SqlCommand.ExecuteScalar();

            con.Close();
            return result;
        }
        /// <summary>
        /// Execute reader command '  i.e Select Col, Col2,..  '
        /// </summary>
        /// <param name="Query"></param>
        /// <param name="Pars"></param>
        /// <param name="TimeOut"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DataTable GetDataTableWithSpecifyTableName(string Query, Dictionary<string, object> Pars = null, int? TimeOut = null, string tableName=null)
        {
            // Same as GetDataTable but names the returned DataTable.
            return GetDataTable(Query, Pars, TimeOut, tableName);
        }

        public DataTable GetDataTable(string Query, Dictionary<string, object> Pars = null, int? TimeOut = null)
        {
            // Forwards with a null name, which yields an unnamed DataTable.
            return GetDataTable(Query, Pars, TimeOut, null);

        }
        private DataTable GetDataTable(string Query, Dictionary<string, object> Pars = null, int? TimeOut = null, string tableName = null)
        {
    
            using var con = new SqlConnection(CSInfo.ConnectionString);

            if (con.State == ConnectionState.Closed)
                con.Open();

            SqlCommand SqlCommand = new SqlCommand(Query, con);

            if (TimeOut.HasValue) SqlCommand.CommandTimeout = (int)TimeOut;

            if (Pars != null) GetSQLParamtersFromObjDic(ref SqlCommand, ref Pars);

            DataTable dt;

            if (tableName == null)
                dt = new DataTable();
            else
                dt = new DataTable(tableName);

            using var reader = SqlCommand.ExecuteReader();
            // Load reads every row and builds the columns from the reader's schema.
            dt.Load(reader);

            con.Close();

            return dt;

        }

        /// <summary>
        /// Get sqlConnection Instance
        /// </summary>
        /// <param name="TimeOut"></param>
        /// <returns></returns>
        public SqlConnection Connection(int? TimeOut = null)
        {
            var connectionString = CSInfo.ConnectionString;

            // Here the timeout is the connect timeout in seconds, not a command timeout: 5 appends
            // ;Connection Timeout=5 to the string.
            if (TimeOut.HasValue)
                connectionString += ";Connection Timeout=" + TimeOut.Value;

            var con = new SqlConnection(connectionString);

            if (con.State == ConnectionState.Closed)
                con.Open();

            // The caller owns the returned connection, already open, and must dispose it.
            return con;

        }



        /// <summary>
        /// Insert New row Into DataBase: Query like :
        //  INSERT INTO  Customer (Arr,CustomerName, Mobile, Tel, [Add]) 
        //VALUES ( @Arr ,@CustomerName, @Mobile, @Tel, @Add )
        /// </summary>
        /// <param name="Query"></param>
        /// <param name="Pars"></param>
        /// <returns></returns>
        public int Insert(string Query, Dictionary<string, object> Pars = null)
        {
            
           
                using var con = new SqlConnection(CSInfo.ConnectionString);
                if (con.State == ConnectionState.Closed)
                    con.Open();
                // Appends a scope_identity query so the new identity value is returned from the
                // same batch; it is NULL, and 0 is returned, when the table has no identity column.
                SqlCommand SqlCommand = new SqlCommand(Query + ";SELECT CAST(scope_identity() AS int)", con);
                SqlCommand.CommandType = CommandType.Text;

                if (Pars != null) GetSQLParamtersFromObjDic(ref SqlCommand, ref Pars);

                // Query must not return rows of its own, or ExecuteScalar would return those
                // instead of the new id.
                var result = SqlCommand.ExecuteScalar();
                   con.Close();

                // The SQL CAST makes the value an Int32, so the unboxing cast holds.
                return result == DBNull.Value ? 0 : (int)result;
        }

        /// <summary>
        /// Update Row in DataBase: 
        /// Such as : 
        //Update Customer Set
        //    [Add]=@Add
        //    ,[CustomerName]=@CustomerName
        //    ,[Mobile]=@Mobile
        //    ,[Tel]=@Tel

        // WHERE  Arr=@Arr
        /// </summary>
        /// <param name="Query"></param>
        /// <param name="Pars"></param>
        /// <param name="TimeOut"></param>
        /// <returns></returns>
        public int Update(string Query, Dictionary<string, object> Pars = null, int? TimeOut = null)
        {
           
                using var con = new SqlConnection(CSInfo.ConnectionString);
                if (con.State == ConnectionState.Closed)
                    con.Open();
                SqlCommand SqlCommand = new SqlCommand(Query, con);

                if (TimeOut.HasValue) SqlCommand.CommandTimeout = (int)TimeOut;

                if (Pars != null) GetSQLParamtersFromObjDic(ref SqlCommand, ref Pars);
                // Gives the number of rows affected, or -1 for statements that do not change rows.
                int i = SqlCommand.ExecuteNonQuery();
                    con.Close();
                    return i;
            
         }

        /// <summary>
        /// Fills or refreshes the named table of DataSet; with NotClearBeforeFill set, rows are
        /// added to those already there.
        /// </summary>
        public void FillDataSet(string Query, string TableName, DataSet DataSet,
            
            Dictionary<string, object>
        
        Pars = null, bool NotClearBeforeFill = false, int? TimeOut = null)
        {
        
                using var con = new SqlConnection(CSInfo.ConnectionString);
                if (con.State == ConnectionState.Closed)
                    con.Open();
                SqlCommand SqlCommand = new SqlCommand(Query, con);

                if (TimeOut.HasValue) SqlCommand.CommandTimeout = (int)TimeOut;

                if (Pars != null) GetSQLParamtersFromObjDic(ref SqlCommand, ref Pars);

                // The adapter uses the already open connection and leaves it open.
                using var fill = new SqlDataAdapter(SqlCommand);
                // A table not yet in the DataSet has nothing to clear; Fill adds it.
                if (!NotClearBeforeFill) DataSet.Tables[TableName]?.Clear();
                // Creates the table from the result schema when DataSet has no table of that name.
                fill.Fill(DataSet, TableName);

              
                    con.Close();
        }

        /// <summary>
        /// Adds one parameter per dictionary entry, using each key as the parameter name.
        /// </summary>
        public static void GetSQLParamtersFromObjDic(ref SqlCommand SqlCommand,
            ref Dictionary<string, object> Pars)
        {

            foreach (var p in Pars)
            {
                // Null values are sent as DBNull so the parameter reaches SQL as NULL.
                object pValue = (p.Value == null ) ? System.DBNull.Value : p.Value ;

                if (p.Value !=null && pValue.GetType()==typeof(DateTime))
                {
                    // Dates before SqlDateTime.MinValue cannot fit SQL datetime and go as
                    // DateTime2; a date in year 1700 gives DateTime2, a current date gives
                    // DateTime.
                    SqlCommand.Parameters.Add(p.Key, pValue == null || (DateTime)pValue < System.Data.SqlTypes.SqlDateTime.MinValue.Value
                        ? SqlDbType.DateTime2
                        : SqlDbType.DateTime).Value = pValue;
                }
                else
                {
                    // Other values let SqlClient infer the SQL type from the CLR type of the
                    // value.
                    SqlCommand.Parameters.AddWithValue(p.Key, pValue);
                }
            
            }
        }

    }

}
