// Stand-in for the OLE DB provider for log files, part of the OLE DB stand-in in OleDb.cs: it shows
// each *.log file of a folder as a table. A log file is UTF-8 text, one entry a line of 21
// tab-separated fields, as README describes; the provider adds LineNr, the line's number.
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Data.OleDb
{
    /// <summary>
    /// Reads the rows of a log file, which the provider holds as a DataTable.
    /// </summary>
    internal class OleDbDataReader : IDisposable
    {
        private readonly DataTableReader _rows;

        public OleDbDataReader(DataTable table)
        {
            _rows = table.CreateDataReader();
        }

        public int FieldCount
        {
            get { return _rows.FieldCount; }
        }

        public bool Read()
        {
            return _rows.Read();
        }

        public object GetValue(int ordinal)
        {
            return _rows.GetValue(ordinal);
        }

        public int GetInt32(int ordinal)
        {
            return _rows.GetInt32(ordinal);
        }

        public string GetString(int ordinal)
        {
            return _rows.GetString(ordinal);
        }

        public void Dispose()
        {
            _rows.Dispose();
        }
    }

    /// <summary>
    /// Lists and reads the log files of a folder.
    /// </summary>
    internal static class LogFolderProvider
    {
        /// <summary>
        /// The fields of a log line in their order.
        /// </summary>
        private static readonly string[] FieldNames = { "Version", "Verbose", "Class", "Server", "Source", "Time", 
            "Action_Reject", "Action_TagSubject", "Action_TagHeader", "Action_Redirect", "Action_ReplaceAtt", 
            "Action_RemoveRcpt", "Action_WhitelistRcpt", "Severity", "FilteringPoint", "RelatedIP", "MessageID", 
            "Sender", "Recipients", "Subject", "Message" };

        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Returns the first four columns of the OLE DB Tables rowset: a row per log file, of type TABLE, 
        /// when the TABLE_TYPE restriction lets that type through.
        /// </summary>
        public static DataTable GetTables(string folder, object[] restrictions)
        {
            const int tableTypeRestriction = 3;
            var tables = new DataTable("Tables");
            tables.Columns.Add("TABLE_CATALOG");
            tables.Columns.Add("TABLE_SCHEMA");
            tables.Columns.Add("TABLE_NAME");
            tables.Columns.Add("TABLE_TYPE");
            if (restrictions[tableTypeRestriction] == null || "TABLE".Equals(restrictions[tableTypeRestriction]))
            {
                foreach (var path in Directory.GetFiles(folder, "*.log"))
                {
                    tables.Rows.Add(null, null, Path.GetFileName(path), "TABLE");
                }
            }

            return tables;
        }

        /// <summary>
        /// Reads the complete lines of a log file as typed rows, with LineNr (from 1) as the last column.
        /// </summary>
        public static OleDbDataReader ReadTable(string folder, string logFileName)
        {
            var table = new DataTable(logFileName);
            foreach (var name in FieldNames)
            {
                table.Columns.Add(name, name == "Verbose" || name.StartsWith("Action_") ? typeof(bool) 
                    : name == "Time" ? typeof(DateTime) : typeof(string));
            }
            table.Columns.Add("LineNr", typeof(int));

            string text;
            // The program writing the log file keeps it open to append to it.
            using (var stream = new FileStream(Path.Combine(folder, logFileName), FileMode.Open, FileAccess.Read, 
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }

            // What follows the last line break is a line still being written, read on a later pass.
            var lines = text.Split('\n');
            for (int lineIndex = 0; lineIndex < lines.Length - 1; ++lineIndex)
            {
                var fields = lines[lineIndex].TrimEnd('\r').Split('\t');
                if (fields.Length != FieldNames.Length)
                {
                    throw new FormatException(String.Format("Line {0} of {1} has {2} fields instead of {3}.", 
                        lineIndex + 1, logFileName, fields.Length, FieldNames.Length));
                }

                var row = table.NewRow();
                for (int i = 0; i < fields.Length; ++i)
                {
                    var type = table.Columns[i].DataType;
                    row[i] = type == typeof(bool) ? bool.Parse(fields[i]) 
                        : type == typeof(DateTime) ? DateTime.ParseExact(fields[i], TimeFormat, CultureInfo.InvariantCulture) 
                        : (object)fields[i];
                }
                row["LineNr"] = lineIndex + 1;
                table.Rows.Add(row);
            }

            return new OleDbDataReader(table);
        }
    }
}
