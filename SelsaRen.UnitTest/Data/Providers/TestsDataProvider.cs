using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace SelsaRen.UnitTest.Data.Providers
{
    /// <summary>
    /// The SQL that the manager sends, through tSQLt's own API.
    /// </summary>
    public class TestsDataProvider
    {
        /// <summary>
        /// The table that both the export to a database and the .sql report fill.
        /// </summary>
        public const string CreateResultsTableSql = "IF OBJECT_ID('dbo.UnitTestResults') IS NULL CREATE TABLE dbo.UnitTestResults (TestClass nvarchar(256), TestName nvarchar(256), Result nvarchar(32), Message nvarchar(max))";

        public const string InsertResultSql = "INSERT INTO dbo.UnitTestResults (TestClass, TestName, Result, Message) VALUES ({0}, {1}, {2}, {3})";

        /// <summary>
        /// Opens a connection; with a database name, in that database.
        /// </summary>
        public SqlConnection Open(string connectionString, string databaseName)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            if (databaseName != null)
            {
                builder.InitialCatalog = databaseName;
            }

            var connection = new SqlConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        public bool IstSQLtInstalled(SqlConnection connection)
        {
            return Query(connection, "SELECT name FROM sys.schemas WHERE name = @name", new SqlParameter("@name", "tSQLt")).Count > 0;
        }

        /// <summary>
        /// One row a test: class name and test name; a class without tests gives a null test name.
        /// </summary>
        public List<string[]> GetTests(SqlConnection connection)
        {
            return Query(connection, "SELECT c.Name, t.TestName FROM tSQLt.TestClasses c LEFT JOIN tSQLt.Tests t ON t.SchemaId = c.SchemaId");
        }

        /// <summary>
        /// Runs one test and returns its TestResult rows: class, test, result and message.
        /// </summary>
        public List<string[]> RunTest(SqlConnection connection, string testName)
        {
            try
            {
                Execute(connection, "EXEC tSQLt.Run @TestName", new SqlParameter("@TestName", testName));
            }
            catch (SqlException)
            {
                // tSQLt.Run raises an error when the test fails or errors; TestResult tells which.
            }

            return Query(connection, "SELECT Class, TestCase, Result, Msg FROM tSQLt.TestResult");
        }

        public void DropClass(SqlConnection connection, string className)
        {
            Execute(connection, "EXEC tSQLt.DropClass @ClassName", new SqlParameter("@ClassName", className));
        }

        public void UninstalltSQLt(SqlConnection connection)
        {
            Execute(connection, "EXEC tSQLt.Uninstall");
        }

        /// <summary>
        /// Runs a script that lies beside the executable, batch by batch (split on GO lines).
        /// </summary>
        public void RunScript(SqlConnection connection, string fileName)
        {
            var script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName));
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    Execute(connection, batch);
                }
            }
        }

        /// <summary>
        /// Writes one row a test case (class, test, result, message), creating the table when missing.
        /// </summary>
        public void SaveTestResults(SqlConnection connection, IEnumerable<string[]> testCases)
        {
            Execute(connection, CreateResultsTableSql);
            foreach (var testCase in testCases)
            {
                Execute(connection, string.Format(InsertResultSql, "@TestClass", "@TestName", "@Result", "@Message"),
                    new SqlParameter("@TestClass", testCase[0]),
                    new SqlParameter("@TestName", testCase[1]),
                    new SqlParameter("@Result", testCase[2]),
                    new SqlParameter("@Message", (object)testCase[3] ?? DBNull.Value));
            }
        }

        private static void Execute(SqlConnection connection, string sql, params SqlParameter[] parameters)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }

        private static List<string[]> Query(SqlConnection connection, string sql, params SqlParameter[] parameters)
        {
            var rows = new List<string[]>();
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new string[reader.FieldCount];
                        for (var i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i).ToString();
                        }

                        rows.Add(row);
                    }
                }
            }

            return rows;
        }
    }
}
