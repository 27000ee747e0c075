/*
 * Copies rows from log files, read as tables through an OLE DB log file provider, into the
 * LogEntry and Recipient tables of a target OLE DB database. TransferLogFile finds the highest
 * LineNr already stored for a file, reads that file as a table, and hands the reader to
 * TransferData, which inserts each newer row and its recipients in one transaction.
 * GetValidORFLogFiles lists the files the provider exposes as tables. Connection failures on
 * either side surface as ORFLogToDbConnectionError.
 */
using System;
using System.Text;
using System.Data;
using System.Data.OleDb;

namespace ORFLogToDBService
{
    /// <summary>
    /// Represents an exception that is thrown when a connection could not be created or failed while data 
    /// transfer was in progress.
    /// </summary>
    [Serializable]
    public class ORFLogToDbConnectionError : Exception
    {
        /// <summary>
        /// Wraps a provider OleDbException as the inner exception; the service loop catches this
        /// type, logs it and keeps running, whereas any other exception stops the service.
        /// </summary>
        public ORFLogToDbConnectionError(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ORFLogToDbConnectionError(string message) : base(message)
        {
        }

        public ORFLogToDbConnectionError()
        {
        }
    }

    /// <summary>
    /// Provides methods for transferring the contents of ORF Log files to the database.
    /// </summary>
    public class ORFLogToDbTransfer
    {
        /// <summary>
        /// Points the provider at the folder from the ORFLogFolder setting, the same folder the
        /// service watches, so the log files there can appear as tables; both the listing and the
        /// transfer use it.
        /// </summary>
        protected static string GetSourceConnectionString()
        {
            return String.Format("PROVIDER=orflogdb.provider; DATA SOURCE={0}", 
                Properties.Settings.Default.ORFLogFolder);
        }

        /// <summary>
        /// Returns the names of all valid ORF Log files in the directory specified by the ORFLogFolder of
        /// the project's settings.
        /// </summary>
        /// <remarks>
        /// Valid in this case refers to log files that are visible as schemas.
        /// </remarks>
        /// <returns>The names of all valid ORF Log files.</returns>
        public static string[] GetValidORFLogFiles()
        {
            // Index of TABLE_NAME in the OLE DB Tables schema rowset, after TABLE_CATALOG and
            // TABLE_SCHEMA.
            const int tableNameColumn = 2;
            using (var conn = new OleDbConnection())
            {
                try
                {
                    conn.ConnectionString = GetSourceConnectionString();
                    conn.Open();
                }
                catch (OleDbException ex)
                {
                    throw new ORFLogToDbConnectionError("Failed to connect to log file provider.", ex);
                }

                // The restriction array filters on the fourth column, TABLE_TYPE, so only objects
                // of type TABLE are listed; no matching rows yields an empty array.
                using (var schemaTable = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }))
                {
                    var result = new string[schemaTable.Rows.Count];
                    for (int i = 0; i < schemaTable.Rows.Count; ++i)
                    {
                        result[i] = schemaTable.Rows[i].ItemArray[tableNameColumn].ToString();
                    }

                    return result;
                }
            }
        }

        private static void InitializeLogEntryInsert(OleDbCommand logEntryCmd)
        {
            // OLE DB binds ? markers by position, not by name, so the order of the Parameters.Add
            // calls below must match this column list exactly; there are 22 markers, indices 0
            // (FileName) to 21 (LineNr).
            logEntryCmd.CommandText = @"INSERT INTO LogEntry(
  FileName, 
  Version, Verbose, Class, Server, Source, Time, 
  Action_Reject, Action_TagSubject, Action_TagHeader, 
  Action_Redirect, Action_ReplaceAtt, Action_RemoveRcpt, 
  Action_WhitelistRcpt, Severity, FilteringPoint, 
  RelatedIP, MessageID, Sender, Subject, Message, 
  LineNr
) 
VALUES(  
  ?, 
   ?, ?, ?, ?, ?, ?,  
  ?, ?, ?,   
  ?, ?, ?,   
  ?, ?, ?,   
  ?, ?, ?, ?, ?, ?
)";
            logEntryCmd.Parameters.Add("FileName", OleDbType.WChar, 50);
            logEntryCmd.Parameters.Add("Version", OleDbType.WChar, 50);
            logEntryCmd.Parameters.Add("Verbose", OleDbType.Boolean);
            logEntryCmd.Parameters.Add("Class", OleDbType.WChar, 15);
            logEntryCmd.Parameters.Add("Server", OleDbType.WChar, 1024);
            logEntryCmd.Parameters.Add("Source", OleDbType.WChar, 1024);
            logEntryCmd.Parameters.Add("Time", OleDbType.DBTimeStamp);
            logEntryCmd.Parameters.Add("Action_Reject", OleDbType.Boolean);
            logEntryCmd.Parameters.Add("Action_TagSubject", OleDbType.Boolean);
            logEntryCmd.Parameters.Add("Action_TagHeader", OleDbType.Boolean);
            logEntryCmd.Parameters.Add("Action_Redirect", OleDbType.Boolean);
            logEntryCmd.Parameters.Add("Action_ReplaceAtt", OleDbType.Boolean);
            logEntryCmd.Parameters.Add("Action_RemoveRcpt", OleDbType.Boolean);
            logEntryCmd.Parameters.Add("Action_WhitelistRcpt", OleDbType.Boolean);
            logEntryCmd.Parameters.Add("Severity", OleDbType.WChar, 16);
            logEntryCmd.Parameters.Add("FilteringPoint", OleDbType.WChar, 16);
            logEntryCmd.Parameters.Add("RelatedIP", OleDbType.WChar, 16);
            logEntryCmd.Parameters.Add("MessageID", OleDbType.WChar, 16384);
            logEntryCmd.Parameters.Add("Sender", OleDbType.WChar, 16384);
            logEntryCmd.Parameters.Add("Subject", OleDbType.WChar, 16384);
            logEntryCmd.Parameters.Add("Message", OleDbType.WChar, 16384);
            logEntryCmd.Parameters.Add("LineNr", OleDbType.Integer);
        }

        private static void TransferData(OleDbDataReader sourceReader, OleDbConnection targetConn, string logFileName, 
            int firstLineToTransfer)
        {
            // Run after each insert inside the same transaction to read the largest ID, which is
            // taken as the ID of the entry just inserted and stored in its Recipient rows.
            using (var lastLogEntryIdCmd = new OleDbCommand("SELECT MAX(ID) FROM LogEntry;", targetConn))
            using (var logEntryCmd = new OleDbCommand())
            {
                logEntryCmd.Connection = targetConn;
                InitializeLogEntryInsert(logEntryCmd);
                const int fileNameParameter = 0;
                const int firstLogEntryParameter = 1;

                using (var recipientCmd = new OleDbCommand(@"INSERT INTO Recipient(LogEntry_ID, Email) 
VALUES(?, ?);", targetConn))
                {
                    const int logEntryIdParameter = 0;
                    const int emailParameter = 1;

                    recipientCmd.Parameters.Add("LogEntry_ID", OleDbType.Integer);
                    recipientCmd.Parameters.Add("Email", OleDbType.WChar, 16384);

                    while (sourceReader.Read())
                    {
                        const int rcptListColumn = 18;
                        const int lineNrColumn = 21;
                        const int subjectColumn = 19;

                        if (sourceReader.GetInt32(lineNrColumn) >= firstLineToTransfer)
                        {
                            // Each row gets its own serializable transaction, so an entry and its
                            // recipients are committed together; leaving the block without Commit,
                            // for example on an exception, rolls that row back while earlier rows
                            // stay committed.
                            using (var transaction = targetConn.BeginTransaction(IsolationLevel.Serializable))
                            {
                                // A new transaction is created for every row, so all three reused
                                // commands must be rebound to it before they run.
                                lastLogEntryIdCmd.Transaction = transaction;
                                logEntryCmd.Transaction = transaction;
                                recipientCmd.Transaction = transaction;

                                logEntryCmd.Parameters[fileNameParameter].Value = logFileName;
                                // Source columns 0 to 17 fill parameters 1 to 18 (Version to
                                // Sender), shifted by one because parameter 0 holds the file name;
                                // column 18, the recipient list, has no LogEntry column.
                                for (int valueIndex = 0; valueIndex < rcptListColumn; ++valueIndex)
                                {
                                    logEntryCmd.Parameters[valueIndex + firstLogEntryParameter].Value = sourceReader.GetValue(valueIndex);
                                }

                                string rcptList = sourceReader.GetString(rcptListColumn);

                                // From column 19 on, the one-place shift and the skipped recipient
                                // column cancel out, so column 19 fills Subject, 20 fills Message
                                // and 21 fills LineNr at the same index.
                                for (int valueIndex = subjectColumn; valueIndex < sourceReader.FieldCount; ++valueIndex)
                                {
                                    logEntryCmd.Parameters[valueIndex].Value = sourceReader.GetValue(valueIndex);
                                }

                                logEntryCmd.ExecuteNonQuery();
                                var entryId = lastLogEntryIdCmd.ExecuteScalar();

                                // An empty list adds no Recipient rows; otherwise each
                                // semicolon-separated part becomes one row, so "a;b" gives two
                                // rows with the same entry ID.
                                if (rcptList.Length > 0)
                                {
                                    foreach (var recipient in rcptList.Split(new char[] { ';' }))
                                    {
                                        recipientCmd.Parameters[logEntryIdParameter].Value = entryId;
                                        recipientCmd.Parameters[emailParameter].Value = recipient;
                                        recipientCmd.ExecuteNonQuery();
                                    }
                                }

                                transaction.Commit();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Transfers only the lines of the named file not yet in the target database, so calling it
        /// again after the file grows appends just the new lines.
        /// </summary>
        public static void TransferLogFile(string logFileName)
        {
            using (var targetConn = new OleDbConnection())
            {
                try
                {
                    targetConn.ConnectionString = Properties.Settings.Default.ConnectionString;
                    targetConn.Open();
                }
                catch (OleDbException ex)
                {
                    throw new ORFLogToDbConnectionError("Failed to connect to target database.", ex);
                }

                // Stays 0 so every line is copied when the file has no stored entries, since MAX
                // over no rows returns DBNull; a stored maximum of 41 gives 42.
                int firstLineToTransfer = 0;
                using (var lastTransferCmd = new OleDbCommand("SELECT MAX(LineNr) FROM LogEntry WHERE FileName = ?", 
                    targetConn))
                {
                    lastTransferCmd.Parameters.Add("FileName", OleDbType.WChar, 50).Value = logFileName;
                    object lastLineNr = lastTransferCmd.ExecuteScalar();
                    if (!(lastLineNr is DBNull))
                    {
                        firstLineToTransfer = (int)lastLineNr + 1;
                    }
                }

                using (var conn = new OleDbConnection())
                {
                    try
                    {
                        conn.ConnectionString = GetSourceConnectionString();
                        conn.Open();
                    }
                    catch (OleDbException ex)
                    {
                        throw new ORFLogToDbConnectionError("Failed to connect to log file provider.", ex);
                    }

                    // TableDirect treats the command text as a table name, so the file name itself
                    // selects the log file the provider reads.
                    using (var cmd = new OleDbCommand(logFileName, conn))
                    {
                        cmd.CommandType = CommandType.TableDirect;
                        using (var reader = cmd.ExecuteReader())
                        {
                            TransferData(reader, targetConn, logFileName, firstLineToTransfer);
                        }
                    }
                }
            }
        }
    }
}
