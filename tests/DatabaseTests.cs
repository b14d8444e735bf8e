/*
 * Tests the database trigger and the text-to-record-set action against a MariaDB table that each
 * test instance creates under its own name. Poll drives the trigger one pass at a time: it builds
 * the setup data through the trigger's own method and opens a SeagullDataRecordSet with the
 * trigger's detection method. It then runs the actions on any rows found and updates the records
 * only when the action group completed. Private trigger members are reached through Call by
 * reflection. Sql runs statements with {0} replaced by the table name, and Dispose drops the table
 * and its _done copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MySqlConnector;
using Seagull.Data.Core;
using Seagull.Data.XmlSerialization;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Integrations;
using Seagull.Integrations.Properties;
using Xunit;

namespace Seagull.Integrations.Tests
{
    /// <summary>
    /// Database trigger against the MariaDB of .ci/setup-database.sh (SEAGULL_DB_*), and Transform
    /// Text to Record Set. Actions run with validate: false; the trigger's poll is the body of
    /// DatabaseIntegration.OnRun's loop, whose KeepRunning stops at the licence check.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// Each setting falls back to a default when its environment variable is unset.
        /// </summary>
        private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        private static readonly string ConnectionString = string.Format("Server={0};Port={1};Database={2};User ID={3};Password={4}",
            Env("SEAGULL_DB_HOST", "127.0.0.1"), Env("SEAGULL_DB_PORT", "33306"), Env("SEAGULL_DB_NAME", "seagull_test"),
            Env("SEAGULL_DB_USER", "seagull"), Env("SEAGULL_DB_PASSWORD", "seagull"));

        /// <summary>
        /// Twelve hex characters of a new GUID give each test instance its own table, so tests
        /// never see each other's rows.
        /// </summary>
        private readonly string _table = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public void Dispose()
        {
            // Also drops the _done table used as the copy target; IF EXISTS keeps this from
            // failing for tests that never created one.
            Sql("DROP TABLE IF EXISTS {0}; DROP TABLE IF EXISTS {0}_done");
        }

        private long Sql(string format, params object[] args)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // {0} is swapped for the table name before string.Format runs, so callers never
                // pass the table. One call may hold several statements, as the create-and-insert
                // calls do.
                command.CommandText = string.Format(format.Replace("{0}", _table), args);
                // ExecuteScalar gives the first column of the first row, or null when nothing is
                // returned; null becomes 0, so DDL and inserts return 0 while COUNT queries return
                // their count.
                return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
            }
        }

        private static string Setup(ConnectionType type, string connectionString, string select)
        {
            // Builds the XML that the trigger's ConnectionInfo and the transform action read: one
            // connection named db and one record set rs on it. The select is XML-escaped so quotes
            // and angle brackets in the SQL stay valid inside the attribute.
            return string.Format("<DatabaseSetupData><DatabaseConnections><DatabaseConnection Name=\"db\" Type=\"{0}\" ConnectionString=\"{1}\" /></DatabaseConnections>"
                + "<RecordSets><RecordSet Name=\"rs\" Connection=\"db\"><SelectCommand Command=\"{2}\" /></RecordSet></RecordSets></DatabaseSetupData>",
                type, connectionString, System.Security.SecurityElement.Escape(select));
        }

        private static object Call(object target, string name, params object[] args)
        {
            // Matching is by name and argument count only, which also reaches non-public methods
            // and property getters such as get_PersistLastFieldValueNeeded.
            var method = target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the inner exception, so tests assert on what the method itself threw
                // and not on the reflection wrapper.
                throw e.InnerException;
            }
        }

        private DatabaseIntegration Trigger(DbDetectionMethod method, string select = "SELECT * FROM {0}")
        {
            // The select's {0} becomes the test table before it goes into the setup XML.
            var trigger = new DatabaseIntegration { ConnectionInfo = Setup(ConnectionType.MySQL, ConnectionString, select.Replace("{0}", _table)), PollInterval = 100, DetectionMethod = method };
            // The single action's Text is %EventData%, and Poll reads the result back from the
            // Seen variable.
            trigger.Actions.Add(new CountingAction { Name = "Show", Text = "%EventData%" });
            return trigger;
        }

        /// <summary>
        /// One pass of the loop in DatabaseIntegration.OnRun: the %EventData% text the actions saw,
        /// or null when no row was found.
        /// </summary>
        private static string Poll(DatabaseIntegration trigger)
        {
            var context = new ActionContext();
            // The setup data comes from the trigger's own preparation, so a bad ConnectionInfo
            // fails here the way it would in a real pass.
            var setupData = (DatabaseSetupData)Call(trigger, "PrepareDatabaseSetupData", context);
            using (var recordSet = new SeagullDataRecordSet(setupData) { DetectionMethod = trigger.DetectionMethod })
            {
                recordSet.UpdateSelectStatementAsync();
                if (recordSet.PrimaryRecordSet.HasError)
                {
                    string msg = string.Format(Resources.Msg_DatabaseIntegration_RecordsetError, trigger.DisplayName, recordSet.SelectCommandText, recordSet.PrimaryRecordSet.ErrorMessage);
                    var code = recordSet.PrimaryRecordSet.ErrorCode;
                    // Connection errors and missing tables or fields return the message with a
                    // Warning prefix, as the loop goes on polling; every other error code throws
                    // and ends the run.
                    return code == DatabaseErrorCode.ConnectionError || code == DatabaseErrorCode.MissingTableOrField ? "Warning: " + msg : throw new InvalidIntegrationActionException(msg);
                }
                var rows = recordSet.GetDataSet();
                // No rows means nothing fired: Poll returns null and no action runs.
                if (rows.Tables[0].Rows.Count == 0)
                {
                    return null;
                }
                // Only detection methods that track a last value need it saved. The file is
                // written before the actions run, and the assertion fails the test if the save
                // fails.
                if ((bool)Call(trigger, "get_PersistLastFieldValueNeeded"))
                {
                    Assert.True(trigger.SavePropertiesToFile());
                }
                // The DataSet goes into EventData, and the actions run on a clone of the context;
                // Seen is read from that clone.
                context.Variables["EventData"] = rows;
                var actionContext = context.Clone();
                Call(trigger, "RunActions", actionContext);
                // Records are updated only when the action group ran to completion.
                if (trigger.Actions.Status == IntegrationActionStatus.RanToCompletion)
                {
                    recordSet.UpdateRecords();
                }
                // Line ends are normalised to \n, so the expected CSV strings hold on any
                // platform.
                return ((string)actionContext.Variables["Seen"]).Replace(Environment.NewLine, "\n");
            }
        }

        [Fact]
        public void AllRecords_FireWithCsvEventData_ThenAreCopiedAndDeleted()
        {
            // The second name contains a comma, which the CSV event data must quote.
            Sql("CREATE TABLE {0} (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20)); INSERT INTO {0} (name) VALUES ('a'), ('b, c')");
            var trigger = Trigger(new AllRecordsDbDetectionMethod { CopyToTable = true, Table = _table + "_done" });

            // Rows (1, a) and (2, 'b, c') come out as a header line followed by 1,a and 2,"b, c".
            // After the update the source table is empty and both rows are in the _done table, so
            // a second poll finds nothing.
            Assert.Equal("id,name\n1,a\n2,\"b, c\"\n", Poll(trigger));
            Assert.Equal(0, Sql("SELECT COUNT(*) FROM {0}"));
            Assert.Equal(2, Sql("SELECT COUNT(*) FROM {0}_done WHERE (id = 1 AND name = 'a') OR (id = 2 AND name = 'b, c')"));
            Assert.Null(Poll(trigger));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FieldIncreasingAndTimestamp_FireOnlyRowsPastTheLastValue_AlsoAfterARestart(bool timestamp)
        {
            // DATETIME(3) keeps the milliseconds, so the three timestamps differ and the timestamp
            // method can order the rows.
            Sql("CREATE TABLE {0} (id INT PRIMARY KEY, ts DATETIME(3)); INSERT INTO {0} VALUES (1, '2024-01-01 10:00:00.001'), (2, '2024-01-01 10:00:00.002')");
            // A factory, so the restarted trigger below gets a fresh detection method of the same
            // kind.
            Func<DbDetectionMethod> method = () => timestamp ? new FieldTimestampDbDetectionMethod { FieldName = "ts" } : (DbDetectionMethod)new FieldIncreasingDbDetectionMethod { FieldName = "id" };
            var trigger = Trigger(method(), "SELECT id, ts FROM {0} WHERE ts > '2000-01-01' ORDER BY id");
            // Deletes any saved property file first, so the first poll sees every row.
            trigger.DeletePropertyFile();
            // Skips the header and keeps each row's first field, for example "id,ts\n1,…\n2,…"
            // gives "1 2".
            Func<string, string> firstColumn = text => string.Join(" ", text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Split(',')[0]));

            Assert.Equal("1 2", firstColumn(Poll(trigger)));
            // The last value is now 2, so rows 1 and 2 do not fire again; after id 3 is inserted,
            // only that row fires.
            Assert.Null(Poll(trigger));
            Sql("INSERT INTO {0} VALUES (3, '2024-01-01 10:00:00.003')");
            Assert.Equal("3", firstColumn(Poll(trigger)));

            // A new trigger with the same GUID reads the last value back at the start of OnRun;
            // the loop itself then stops at the licence check.
            var restarted = Trigger(method());
            restarted.GUID = trigger.GUID;
            // ConnectionInfo is copied so the restarted trigger uses the same select, with its
            // WHERE and ORDER BY.
            restarted.ConnectionInfo = trigger.ConnectionInfo;
            // Any exception is accepted; the poll after it shows what OnRun read back, because
            // only row 4 fires, not rows 1 to 3.
            Assert.ThrowsAny<Exception>(() => Call(restarted, "OnRun", new ActionContext(), restarted));
            Sql("INSERT INTO {0} VALUES (4, '2024-01-01 10:00:00.004')");
            Assert.Equal("4", firstColumn(Poll(restarted)));
            // Removes the property file this test wrote.
            restarted.DeletePropertyFile();
        }

        [Fact]
        public void FieldValueChanged_FiresRowsWithTheValue_AndSetsNewValue()
        {
            // Rows 1 and 3 hold the value with an apostrophe, doubled here for SQL, and share a
            // timestamp; row 2 differs in both.
            Sql("CREATE TABLE {0} (id INT PRIMARY KEY, state VARCHAR(20), ts DATETIME); INSERT INTO {0} VALUES (1, 'it''s new', '2025-03-01 08:00:00'), (2, 'old', '2025-03-02 08:00:00'), (3, 'it''s new', '2025-03-01 08:00:00')");
            // UpdateFieldAfterProcessing with NewValue "done" rewrites the matched rows, so the
            // next poll finds no row that still holds the value.
            var trigger = Trigger(new FieldValueChangeDbDetectionMethod { FieldName = "state", Value = "it's new", UpdateFieldAfterProcessing = true, NewValue = "done" }, "SELECT id, state FROM {0}");

            Assert.Equal("id,state\n1,it's new\n3,it's new\n", Poll(trigger));
            Assert.Equal(2, Sql("SELECT COUNT(*) FROM {0} WHERE state = 'done'"));
            Assert.Null(Poll(trigger));

            // A date value matches the column's dates, whatever their text form.
            var dates = Trigger(new FieldValueChangeDbDetectionMethod { FieldName = "ts", Value = "2025-03-01 08:00:00" }, "SELECT id, ts FROM {0}");
            // StartsWith checks that row 1 fired without fixing how the date is printed in the
            // CSV.
            Assert.StartsWith("id,ts\n1,", Poll(dates));
        }

        [Fact]
        public void QueryErrors_AreReportedWithTheRecordSetMessage()
        {
            Sql("CREATE TABLE {0} (id INT PRIMARY KEY)");
            // A missing table or field only warns, so the trigger keeps polling.
            Assert.StartsWith("Warning: Integration 'Database Integration': error while reading records with 'SELECT * FROM nowhere'", Poll(Trigger(new AllRecordsDbDetectionMethod(), "SELECT * FROM nowhere")));
            // The same warning also carries the server's own error text.
            Assert.Contains("nowhere' doesn't exist", Poll(Trigger(new AllRecordsDbDetectionMethod(), "SELECT * FROM nowhere")));
            // An unknown column also counts as MissingTableOrField, so it warns even under the
            // field-increasing method.
            Assert.Contains("Unknown column 'nothing'", Poll(Trigger(new FieldIncreasingDbDetectionMethod { FieldName = "id" }, "SELECT nothing FROM {0}")));
            // Any other error ends the run.
            var error = Assert.Throws<InvalidIntegrationActionException>(() => Poll(Trigger(new AllRecordsDbDetectionMethod(), "SELEC * FROM {0}")));
            // The misspelt SELEC is a syntax error, which is neither a connection error nor a
            // missing object, so Poll throws.
            Assert.Contains("error in your SQL syntax", error.Message);
            // Connection kinds that cannot be had here, and connection info that is no setup.
            var oleDb = Trigger(new AllRecordsDbDetectionMethod());
            oleDb.ConnectionInfo = Setup(ConnectionType.OLEDB, "Provider=x", "SELECT * FROM t");
            // Whichever step refuses the OLE DB setup, the failure reaches the test as
            // InvalidIntegrationActionException rather than as a warning.
            Assert.Throws<InvalidIntegrationActionException>(() => Poll(oleDb));
            oleDb.ConnectionInfo = "not xml";
            // The message quotes the connection info that could not be read.
            Assert.Contains("'not xml' is invalid", Assert.Throws<InvalidIntegrationActionException>(() => Poll(oleDb)).Message);
        }

        [Theory]
        [InlineData("Delimitation=Comma", "id,name\n1,\"a, \"\"b\"\"\"\n2,c\n", "id,name\r\n1,\"a, \"\"b\"\"\"\r\n2,c\r\n")]
        [InlineData("Delimitation=CsvQuotes", "\"id\",\"name\"\r\n\"1\",\"x\"\r\n", "\"id\",\"name\"\r\n\"1\",\"x\"\r\n")]
        [InlineData("Delimitation=Tab;FirstRecordIsHeader=False", "1\ta b\n2\tc\n", "1\ta b\r\n2\tc\r\n")]
        [InlineData("Delimitation=Custom;Delimiter=|", "id|name\n1|a\n", "id|name\r\n1|a\r\n")]
        [InlineData("Delimitation=FixedWidth;FieldWidth=4,3", "id  nam\n1   abc\n22  d\n", "id  nam\r\n1   abc\r\n22  d  \r\n")]
        public void TransformText_MakesARecordSetVariableThatALaterActionReads(string layout, string text, string expected)
        {
            // Both actions run in one group, so the second action sees the Rows variable that the
            // first one set.
            var group = new ActionGroup();
            // For a text connection, the layout string takes the place of a connection string, and
            // the select is empty.
            group.Add(new TransformTextToRecordSetAction { ConnectionInfo = Setup(ConnectionType.Text, layout, ""), Text = new DataTarget { Value = text }, RecordSetVariableName = "Rows" });
            group.Add(new CountingAction { Name = "Show", Text = "%Rows%" });
            group.Run(new ActionContext(), validate: false);
            group.Wait();

            Assert.Equal(IntegrationActionStatus.RanToCompletion, group.Status);
            // Rows holds a DbRecordSet object, not text; %Rows% in the next action renders it as
            // delimited text.
            Assert.IsType<DbRecordSet>(group.Result.Variables["Rows"]);
            // Expected texts use \r\n and both sides are normalised to \n. With FixedWidth 4,3,
            // the short value d is padded to three characters; with Comma, a value holding a comma
            // and quotes stays quoted with its quotes doubled.
            Assert.Equal(expected.Replace("\r\n", "\n"), ((string)group.Result.Variables["Seen"]).Replace(Environment.NewLine, "\n"));
        }

        [Fact]
        public void TransformText_ReportsEmptyTextAndUnreadableFiles()
        {
            // A text of a single space counts as empty, and the action ends Faulted instead of
            // producing an empty record set.
            var empty = new TransformTextToRecordSetAction { ConnectionInfo = Setup(ConnectionType.Text, "", ""), Text = new DataTarget { Value = " " } };
            empty.Run(new ActionContext(), validate: false);
            empty.Wait();
            Assert.Equal(IntegrationActionStatus.Faulted, empty.Status);
            Assert.Contains("the text source is empty", empty.LastErrorMessage);

            var missing = new TransformTextToRecordSetAction { ConnectionInfo = Setup(ConnectionType.Text, "", ""), Text = new DataTarget { DataSystem = new FileDataSystem("/nonexistent/in.csv") } };
            missing.Run(new ActionContext(), validate: false);
            missing.Wait();
            // The error for a file that does not exist puts the action's own prefix before the
            // file message, which includes the path.
            Assert.Contains("unable to turn the text into a record set: The text file '/nonexistent/in.csv' does not exist", missing.LastErrorMessage);
        }
    }
}
