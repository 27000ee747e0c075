/*
 * Provides helpers that build log lines and query the database named in the service's config.
 * Tests the transfer class against a fresh temporary log folder: it must list only .log files,
 * copy each new line of a growing file exactly once with its recipients, and report an unreachable
 * folder or database as a connection error. Each test overrides the shared Settings.Default in its
 * constructor, then restores it and removes its rows and folder in Dispose.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using MySqlConnector;
using ORFLogToDBService.Properties;
using Xunit;

namespace ORFLogToDBService.Tests
{
    /// <summary>
    /// Writes log lines and reads back what the service stored, in the database that the service's config names.
    /// </summary>
    internal static class TestLog
    {
        /// <summary>
        /// Reads a setting from the service's config, which Mono's Settings.Default does not find for a test.
        /// </summary>
        public static string Setting(string name)
        {
            var section = (ClientSettingsSection)ConfigurationManager.GetSection(
                "applicationSettings/ORFLogToDBService.Properties.Settings");
            // ValueXml holds the value as an XML element, and InnerText is its plain text.
            return section.Settings.Get(name).Value.ValueXml.InnerText;
        }

        /// <summary>
        /// Gives the 21 fields of a log line in the provider's order. Recipients is index 18 and
        /// subject is 19; all the rest are fixed.
        /// </summary>
        public static string[] Fields(string subject, string recipients)
        {
            return new[] { "5.0", "True", "Info", "mail.example.com", "SMTP", "2026-12-13 10:11:12", "True", "False", 
                "True", "False", "False", "False", "False", "Low", "Before", "local", "<id@example.com>", 
                "sender@example.com", recipients, subject, "Blocked" };
        }

        public static string Line(string subject, string recipients)
        {
            // The closing line break matters, because the provider skips text after the last one
            // as a line still being written.
            return String.Join("\t", Fields(subject, recipients)) + "\n";
        }

        public static DataTable Query(string sql, params object[] values)
        {
            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = Setting("ConnectionString");
            // MySqlConnection does not take the OLE DB Provider key, so it is removed, as the stub
            // connection does.
            builder.Remove("Provider");
            using (var connection = new MySqlConnection(builder.ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                foreach (var value in values)
                {
                    command.Parameters.Add(new MySqlParameter { Value = value });
                }

                var table = new DataTable();
                table.Load(command.ExecuteReader());
                return table;
            }
        }

        public static void Delete(string logFileName)
        {
            // Recipients go first, because once the entries are gone the subquery would find no
            // IDs by FileName.
            Query("DELETE FROM Recipient WHERE LogEntry_ID IN (SELECT ID FROM LogEntry WHERE FileName = ?)", logFileName);
            Query("DELETE FROM LogEntry WHERE FileName = ?", logFileName);
        }
    }

    public class ORFLogToDbTransferTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _logFileName = Guid.NewGuid().ToString("N") + ".log";

        public ORFLogToDbTransferTests()
        {
            Directory.CreateDirectory(_folder);
            // Settings.Default is shared by every test. ConnectionString is copied in because
            // Settings.Default does not find the config under Mono.
            Settings.Default["ORFLogFolder"] = _folder;
            Settings.Default["ConnectionString"] = TestLog.Setting("ConnectionString");
        }

        public void Dispose()
        {
            Settings.Default.Reload();
            TestLog.Delete(_logFileName);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void GetValidORFLogFilesListsOnlyLogFiles()
        {
            File.WriteAllText(Path.Combine(_folder, _logFileName), TestLog.Line("one", ""));
            File.WriteAllText(Path.Combine(_folder, "notes.txt"), TestLog.Line("two", ""));

            // Only bare file names are returned, and notes.txt is left out even though its line is
            // valid.
            Assert.Equal(new[] { _logFileName }, ORFLogToDbTransfer.GetValidORFLogFiles());
        }

        [Fact]
        public void TransferLogFileCopiesEachNewLineOnceWithItsRecipients()
        {
            var path = Path.Combine(_folder, _logFileName);
            // Line one names two recipients separated by a semicolon, and line two names none.
            File.WriteAllText(path, TestLog.Line("first", "a@example.com;b@example.com") + TestLog.Line("second", ""));
            ORFLogToDbTransfer.TransferLogFile(_logFileName);
            File.AppendAllText(path, TestLog.Line("third", "c@example.com"));
            // The second pass must add only line three, without copying lines one and two again.
            ORFLogToDbTransfer.TransferLogFile(_logFileName);

            var entries = TestLog.Query("SELECT LineNr, Subject FROM LogEntry WHERE FileName = ? ORDER BY LineNr", 
                _logFileName);
            Assert.Equal(new[] { "1 first", "2 second", "3 third" }, 
                entries.Rows.Cast<DataRow>().Select(row => row[0] + " " + row[1]));
            var first = TestLog.Query(@"SELECT Version, Verbose, Class, Server, Source, Time, Action_Reject, 
  Action_TagSubject, Action_TagHeader, Action_Redirect, Action_ReplaceAtt, Action_RemoveRcpt, Action_WhitelistRcpt, 
  Severity, FilteringPoint, RelatedIP, MessageID, Sender, Subject, Message 
FROM LogEntry WHERE FileName = ? AND LineNr = 1", _logFileName);
            // Index 18, the recipients, is not a LogEntry column. Time is formatted back to the
            // log's pattern so each value compares as its text.
            Assert.Equal(TestLog.Fields("first", "").Where((field, index) => index != 18), 
                first.Rows[0].ItemArray.Select(value => value is DateTime ? 
                    ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString()));
            var recipients = TestLog.Query(@"SELECT LogEntry.LineNr, Recipient.Email FROM Recipient 
  JOIN LogEntry ON LogEntry.ID = Recipient.LogEntry_ID WHERE LogEntry.FileName = ? ORDER BY Recipient.Email", 
                _logFileName);
            // Line two's empty recipient field yields no Recipient rows.
            Assert.Equal(new[] { "1 a@example.com", "1 b@example.com", "3 c@example.com" }, 
                recipients.Rows.Cast<DataRow>().Select(row => row[0] + " " + row[1]));
        }

        [Fact]
        public void UnreachableSourcesRaiseConnectionErrors()
        {
            Settings.Default["ORFLogFolder"] = Path.Combine(_folder, "missing");
            // A folder that does not exist must surface with this message.
            var folderError = Assert.Throws<ORFLogToDbConnectionError>(() => ORFLogToDbTransfer.GetValidORFLogFiles());
            Assert.Equal("Failed to connect to log file provider.", folderError.Message);

            // Nothing is expected to listen on port 1, so opening the database fails.
            Settings.Default["ConnectionString"] = 
                "Provider=SQLOLEDB.1;Data Source=localhost;Port=1;Initial Catalog=ORFLog;User ID=orflog";
            var databaseError = Assert.Throws<ORFLogToDbConnectionError>(
                () => ORFLogToDbTransfer.TransferLogFile(_logFileName));
            Assert.Equal("Failed to connect to target database.", databaseError.Message);
        }
    }
}
