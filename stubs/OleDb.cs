// Stand-in for System.Data.OleDb, which Mono does not implement, with only the members that the
// service calls; the non-Windows build compiles it into the service. The SQLOLEDB provider hands
// its work on to MariaDB through MySqlConnector; any other provider is the folder of log files
// that LogFolderProvider.cs reads.
using System.Data.Common;
using System.Collections.Generic;
using System.IO;
using MySqlConnector;

namespace System.Data.OleDb
{
    /// <summary>
    /// A connection to the database through SQLOLEDB, or to a folder of log files through any other provider.
    /// </summary>
    internal class OleDbConnection : IDisposable
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// The database connection, once opened through SQLOLEDB.
        /// </summary>
        internal MySqlConnection Database { get; private set; }

        /// <summary>
        /// The log folder, once opened through any other provider.
        /// </summary>
        internal string Folder { get; private set; }

        /// <summary>
        /// Opens the data source of the connection string's provider; the rest of the string describes it.
        /// </summary>
        public void Open()
        {
            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            object provider;
            builder.TryGetValue("Provider", out provider);
            builder.Remove("Provider");
            if (provider is string name && name.StartsWith("SQLOLEDB", StringComparison.OrdinalIgnoreCase))
            {
                Database = new MySqlConnection(builder.ConnectionString);
                try
                {
                    Database.Open();
                }
                catch (MySqlException ex)
                {
                    throw new OleDbException("Failed to open the database.", ex);
                }
            }
            else
            {
                Folder = (string)builder["Data Source"];
                if (!Directory.Exists(Folder))
                {
                    throw new OleDbException("Failed to open the log folder.", new DirectoryNotFoundException(Folder));
                }
            }
        }

        /// <summary>
        /// Lists the log files of the folder as the OLE DB Tables rowset.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            return LogFolderProvider.GetTables(Folder, restrictions);
        }

        public OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            return new OleDbTransaction(Database.BeginTransaction(isolationLevel));
        }

        public void Dispose()
        {
            if (Database != null)
            {
                Database.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs SQL with positional ? parameters on the database, or reads a log file as a table.
    /// </summary>
    internal class OleDbCommand : IDisposable
    {
        public OleDbCommand()
        {
            Parameters = new OleDbParameterCollection();
        }

        public OleDbCommand(string commandText, OleDbConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public OleDbConnection Connection { get; set; }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        public OleDbTransaction Transaction { get; set; }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            using (var command = CreateDatabaseCommand())
            {
                return command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar()
        {
            using (var command = CreateDatabaseCommand())
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Reads the log file that the command text names (CommandType.TableDirect).
        /// </summary>
        public OleDbDataReader ExecuteReader()
        {
            return LogFolderProvider.ReadTable(Connection.Folder, CommandText);
        }

        /// <summary>
        /// MySqlConnector binds ? placeholders by position, so the parameters are handed on in order.
        /// </summary>
        private MySqlCommand CreateDatabaseCommand()
        {
            var command = new MySqlCommand(CommandText, Connection.Database, 
                Transaction == null ? null : Transaction.Database);
            foreach (var parameter in Parameters)
            {
                command.Parameters.Add(new MySqlParameter { Value = parameter.Value });
            }

            return command;
        }

        public void Dispose()
        {
        }
    }

    internal enum OleDbType
    {
        Boolean,
        DBTimeStamp,
        Integer,
        WChar
    }

    internal class OleDbParameter
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// The parameters of a command, bound by position; their names and types do not matter here.
    /// </summary>
    internal class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter Add(string name, OleDbType type)
        {
            var parameter = new OleDbParameter();
            Add(parameter);
            return parameter;
        }

        public OleDbParameter Add(string name, OleDbType type, int size)
        {
            return Add(name, type);
        }
    }

    /// <summary>
    /// A database transaction; disposed before Commit, it rolls back.
    /// </summary>
    internal class OleDbTransaction : IDisposable
    {
        public OleDbTransaction(MySqlTransaction database)
        {
            Database = database;
        }

        internal MySqlTransaction Database { get; private set; }

        public void Commit()
        {
            Database.Commit();
        }

        public void Dispose()
        {
            Database.Dispose();
        }
    }

    internal class OleDbException : DbException
    {
        public OleDbException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal static class OleDbSchemaGuid
    {
        /// <summary>
        /// DBSCHEMA_TABLES, the Tables rowset.
        /// </summary>
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }
}
