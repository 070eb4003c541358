/*
 * Carries out test-database jobs on SQL Server through TestsDataProvider and wraps each outcome in
 * an OperationResult instead of throwing. LoadDatabase builds the tree of classes and tests from
 * tSQLt's catalog. ExecuteTests runs the chosen tests on one connection and turns their
 * tSQLt.TestResult rows into result XML, which CreateInfoInOutputDatabase and CreateSQLScript read
 * back as rows for an export table. Install, uninstall and class removal share Maintain, which
 * opens the named database, runs one action and reports a fixed message. Failures are logged, and
 * their text goes into both Message and Data.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SelsaRen.UnitTest.Data.Generic;
using SelsaRen.UnitTest.Interfaces;
using SelsaRen.UnitTest.Objects;
using SelsaRen.UnitTest.Utility;
using SelsaRen.UnitTest.Utility.Enums;

namespace SelsaRen.UnitTest.Data.Providers
{
    public class DatabaseTestsManager : IDatabaseTestsManager
    {
        private readonly TestsDataProvider m_dataProvider;

        /// <summary>
        /// A percentage; with the default 100, a run is "passed" only when every test case
        /// succeeded.
        /// </summary>
        public int Threshold { get; set; } = 100;

        public DatabaseTestsManager(TestsDataProvider dataProvider)
        {
            m_dataProvider = dataProvider;
        }

        public OperationResult<string> CheckServer(ServerObject server)
        {
            try
            {
                // Opens with the connection string's own catalog (null database) and closes at
                // once; success only proves that a connection can be made.
                m_dataProvider.Open(server.ConnectionString, null).Dispose();
                return new OperationResult<string> { Success = true };
            }
            catch (Exception ex)
            {
                return Failure(ErrorCode.ConnectionError, string.Format("Cannot connect to server '{0}'", server.Name), ex);
            }
        }

        public OperationResult<DatabaseObject> LoadDatabase(ServerObject server, string databaseName)
        {
            // Preset so the catch below reports DatabaseError; the tSQLt check replaces it with
            // TSQLtNotInstalled.
            var result = new OperationResult<DatabaseObject> { ErrorCode = ErrorCode.DatabaseError };
            try
            {
                using (var connection = m_dataProvider.Open(server.ConnectionString, databaseName))
                {
                    if (!m_dataProvider.IstSQLtInstalled(connection))
                    {
                        result.ErrorCode = ErrorCode.TSQLtNotInstalled;
                        result.Message = string.Format("tSQLt is not installed in database '{0}'", databaseName);
                        return result;
                    }

                    var database = new DatabaseObject(server, databaseName);
                    // Each row is [class, test], one per test. A class with no tests comes once
                    // with a null test name and still gets a TestClassObject with an empty Tests
                    // list.
                    foreach (var row in m_dataProvider.GetTests(connection))
                    {
                        // Exact, case-sensitive name match, so rows of one class need not be
                        // adjacent.
                        var testClass = database.TestClasses.FirstOrDefault(c => c.Name == row[0]);
                        if (testClass == null)
                        {
                            testClass = new TestClassObject(database, row[0]);
                            database.TestClasses.Add(testClass);
                        }

                        if (row[1] != null)
                        {
                            testClass.Tests.Add(new TestObject(testClass, row[1]));
                        }
                    }

                    return new OperationResult<DatabaseObject> { Success = true, Data = database };
                }
            }
            catch (Exception ex)
            {
                // Failure logs the exception and builds the text; only its Message is kept,
                // because this result is an OperationResult<DatabaseObject>.
                result.Message = Failure(result.ErrorCode, string.Format("Cannot load database '{0}'", databaseName), ex).Message;
                return result;
            }
        }

        /// <summary>
        /// Runs the tests one by one with tSQLt.Run; the result is "passed" when the success ratio
        /// reaches Threshold, else "error" when a test errored, else "failed".
        /// </summary>
        public OperationResult<string> ExecuteTests(TestObject[] tests)
        {
            var testCases = new List<string[]>();
            // All tests are taken to share one database: only the first test's database opens the
            // connection. An empty array throws here, outside the try.
            var database = tests[0].TestClass.Database;
            try
            {
                using (var connection = m_dataProvider.Open(database.Server.ConnectionString, database.Name))
                {
                    foreach (var test in tests)
                    {
                        // Names are bracketed as [class].[test], and each call may add several
                        // rows of [class, test, result, message]. Any exception ends the whole run
                        // as DatabaseError, and no XML is made.
                        testCases.AddRange(m_dataProvider.RunTest(connection, string.Format("[{0}].[{1}]", test.TestClass.Name, test.Name)));
                    }
                }
            }
            catch (Exception ex)
            {
                return Failure(ErrorCode.DatabaseError, "Tests execution has failed", ex);
            }

            // Only the exact values "Failure" and "Error" count against the run; any other result
            // counts as success.
            var failures = testCases.Count(t => t[2] == "Failure");
            var errors = testCases.Count(t => t[2] == "Error");
            // Example: 10 cases with 1 failure and 1 error give 80.0. With Threshold 100 the
            // result is "error", since errors > 0; with Threshold 80 it is "passed". With no rows
            // the ratio is 0/0 = NaN, which never reaches the threshold, so the result is
            // "failed".
            var successRatio = 100.0 * (testCases.Count - failures - errors) / testCases.Count;
            var result = successRatio >= this.Threshold ? "passed" : errors > 0 ? "error" : "failed";

            // The shape is testresults/testsuites with the totals, one testsuite per class name
            // and one testcase per row. A null message leaves its attribute out, because LINQ to
            // XML skips null content. ReadTestCases and TestsOutputProcessor read this same shape.
            var xml = new XElement("testresults",
                new XElement("testsuites",
                    new XAttribute("result", result),
                    new XAttribute("tests", testCases.Count),
                    new XAttribute("failures", failures),
                    new XAttribute("errors", errors),
                    testCases.GroupBy(t => t[0]).Select(g => new XElement("testsuite",
                        new XAttribute("name", g.Key),
                        g.Select(t => new XElement("testcase",
                            new XAttribute("classname", t[0]),
                            new XAttribute("name", t[1]),
                            new XAttribute("result", t[2]),
                            t[3] == null ? null : new XAttribute("message", t[3])))))));
            return new OperationResult<string> { Success = true, Data = xml.ToString() };
        }

        /// <summary>
        /// Writes the test cases of the result XML into the results table of the export database.
        /// </summary>
        public bool CreateInfoInOutputDatabase(string databaseName, string connectionString, string xml)
        {
            try
            {
                using (var connection = m_dataProvider.Open(connectionString, databaseName))
                {
                    // Malformed XML also lands in the catch, so the caller gets false with only a
                    // log entry.
                    m_dataProvider.SaveTestResults(connection, ReadTestCases(xml));
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException("Export to output database failed. ", ex);
                return false;
            }
        }

        /// <summary>
        /// A script that makes the same rows as CreateInfoInOutputDatabase.
        /// </summary>
        public string CreateSQLScript(string xml, SqlConnection connection)
        {
            var script = new StringBuilder();
            // The connection serves only for its DataSource in this header line; nothing is run on
            // it.
            script.AppendLine("-- SelsaRen Unit Test results from " + connection.DataSource);
            // Each statement is followed by GO so the script runs batch by batch; the OBJECT_ID
            // guard lets the table creation be rerun.
            script.AppendLine(TestsDataProvider.CreateResultsTableSql).AppendLine("GO");
            foreach (var testCase in ReadTestCases(xml))
            {
                // Values become Unicode literals with quotes doubled (it's becomes N'it''s'), and
                // null becomes NULL. Unlike the export method, XML parse errors propagate from
                // here.
                var values = testCase.Select(v => v == null ? "NULL" : "N'" + v.Replace("'", "''") + "'").ToArray();
                script.AppendLine(string.Format(TestsDataProvider.InsertResultSql, values)).AppendLine("GO");
            }

            return script.ToString();
        }

        public OperationResult<string> InstallScript(ServerObject server, string databaseName, string fileName)
        {
            // RunScript resolves the file name beside the executable; the name is also used in the
            // done message.
            return Maintain(server, databaseName, c => m_dataProvider.RunScript(c, fileName), fileName + " installed");
        }

        public OperationResult<string> UninstalltSQLt(ServerObject server, string databaseName)
        {
            return Maintain(server, databaseName, m_dataProvider.UninstalltSQLt, "tSQLt uninstalled");
        }

        /// <summary>
        /// Drops the test class of that name, or every test class when the name is null.
        /// </summary>
        public OperationResult<string> RemoveClasses(ServerObject server, string databaseName, string className)
        {
            // Loading first requires tSQLt and supplies the names to drop. Its error code, such as
            // TSQLtNotInstalled, is passed on unchanged without logging again.
            var loadResult = LoadDatabase(server, databaseName);
            if (!loadResult.Success)
            {
                return Failure(loadResult.ErrorCode, loadResult.Message);
            }

            // Names compare case-sensitively. With a null name and no classes the list is empty,
            // and the call still succeeds with an empty list in its message.
            var names = loadResult.Data.TestClasses.Select(c => c.Name).Where(n => className == null || n == className).ToList();
            if (className != null && names.Count == 0)
            {
                return Failure(ErrorCode.TestClassNotFound, string.Format("Test class '{0}' not found", className));
            }

            // Classes are dropped one by one on one connection. If a drop fails, the earlier drops
            // stay done and the result is DatabaseError.
            return Maintain(server, databaseName, c => names.ForEach(n => m_dataProvider.DropClass(c, n)), "Removed test classes: " + string.Join(", ", names));
        }

        private OperationResult<string> Maintain(ServerObject server, string databaseName, Action<SqlConnection> action, string doneMessage)
        {
            try
            {
                using (var connection = m_dataProvider.Open(server.ConnectionString, databaseName))
                {
                    action(connection);
                }

                // ErrorCode stays at its default, ErrorCode.Success.
                return new OperationResult<string> { Success = true, Message = doneMessage, Data = doneMessage };
            }
            catch (Exception ex)
            {
                return Failure(ErrorCode.DatabaseError, "Failed in database '" + databaseName + "'", ex);
            }
        }

        /// <summary>
        /// The message, with the logged exception's text when there is one, in Message and in Data.
        /// </summary>
        private static OperationResult<string> Failure(ErrorCode errorCode, string message, Exception ex = null)
        {
            if (ex != null)
            {
                LogHelper.LogException(message + ". ", ex);
                var sqlException = ex as SqlException;
                // For a SqlException only the first SQL error's text is added, e.g. "Failed in
                // database 'db'. <first error text>"; the full exception goes only to the log.
                message = string.Format("{0}. {1}", message, sqlException != null && sqlException.Errors.Count > 0 ? sqlException.Errors[0].Message : ex.Message);
            }

            return new OperationResult<string> { ErrorCode = errorCode, Message = message, Data = message };
        }

        private static IEnumerable<string[]> ReadTestCases(string xml)
        {
            // The classname, name and result attributes must exist, or .Value throws. Message is
            // read by cast, so a missing one gives null. Parsing happens at the call, while the
            // Select runs only when enumerated.
            return XDocument.Parse(xml).Descendants("testcase").Select(t => new[] { t.Attribute("classname").Value, t.Attribute("name").Value, t.Attribute("result").Value, (string)t.Attribute("message") });
        }
    }
}
