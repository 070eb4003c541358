using System;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SelsaRen.UnitTest.Cli.Implementation;
using SelsaRen.UnitTest.Utility.Options;
using SqlServer;
using Xunit;

namespace SelsaRen.UnitTest.Tests
{
    /// <summary>
    /// Runs the CLI as Program.Main joins it, against the SQL Server stand-in started with Sample.sql.
    /// </summary>
    public class CliTests
    {
        private static readonly Engine s_engine = new Engine();

        /// <summary>
        /// Static initializers run in the order they are written, so s_engine exists before Start
        /// runs the seed script on it; declaring this field first would make Start throw on a null
        /// engine.
        /// </summary>
        private static readonly string s_server = Start();

        private static string Start()
        {
            s_engine.RunScript(File.ReadAllText("Sample.sql"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Serve never returns, so it gets a background thread that does not keep the test
            // process alive.
            new Thread(() => SqlServer.Program.Serve(s_engine, listener)) { IsBackground = true }.Start();
            return "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static string Run(int expectedCode, string args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console.SetOut is process-wide; the finally block puts the old writer back even when
            // the assert throws, and the assert message carries the printed output so a wrong exit
            // code shows why.
            Console.SetOut(output);
            try
            {
                var processor = new UnitTestCliProcessor();
                // Arguments are split on spaces with empty entries dropped, so no argument in
                // these tests can contain a space.
                var code = processor.Process(new OutputProvider(processor), args.Replace("{server}", s_server).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                Assert.True(expectedCode == code, output.ToString());
                return output.ToString();
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        private static string Run(int expectedCode, string database, string args)
        {
            // The doubled braces leave a literal {server} after Format, which the other Run then
            // replaces; database "Sample" with "/verbose" gives "/server:{server} /user:sa
            // /password:secret /database:Sample /verbose".
            return Run(expectedCode, string.Format("/server:{{server}} /user:sa /password:secret /database:{0} {1}", database, args));
        }

        [Theory]
        [InlineData("/?", 0, "/removeallclasses")]
        [InlineData("/database:Sample /bogus", 3, "Unknown switch '/bogus'")]
        [InlineData("/server:{server} /user:sa", 3, "Specify database value")]
        [InlineData("/server:127.0.0.1,1 /user:sa /database:Sample", 4, "Cannot connect to server '127.0.0.1,1'")]
        [InlineData("/server:{server} /database:Sample", 4, "Cannot connect to server")]
        public void CommandLine(string args, int code, string text)
        {
            Assert.Contains(text, Run(code, args));
        }

        [Theory]
        [InlineData("Sample", "", 1, "  [Failure] test subtracts two numbers Expected 1 but was 2")]
        [InlineData("Sample", "/verbose", 1, "Success ratio: 60%, fails ratio: 20%, threshold: 100%")]
        [InlineData("Sample", "/class:StringTests /verbose", 0, "Tests: 2, failures: 0, errors: 0")]
        [InlineData("Sample", "/tests:divides /tests:^test\\sadds", 1, "Tests: 2, failures: 0, errors: 1")]
        [InlineData("Sample", "/class:Nope", 111, "Test class 'Nope' not found")]
        [InlineData("Sample", "/class:StringTests /tests:adds", 7, "No tests match")]
        [InlineData("Nope", "", 5, "Cannot open database \"Nope\"")]
        [InlineData("Empty", "", 6, "tSQLt is not installed in database 'Empty'")]
        public void RunsTests(string database, string args, int code, string text)
        {
            var output = Run(code, database, args);
            Assert.Contains(text, output);
            // Equal checks both ways: with /verbose both connection lines must appear, and without
            // it at least one must be missing.
            Assert.Equal(args.Contains("/verbose"), output.Contains("Connecting to: " + s_server + "." + database + " using sql security with sa") && output.Contains("Load '" + database + "' database data"));
        }

        [Fact]
        public void ThresholdFromOptionsFile()
        {
            var settings = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(settings, "SelsaRen", "BriveRia"));
            File.WriteAllText(Path.Combine(settings, "SelsaRen", "BriveRia", UnitTestsOptions.FileName), "<UnitTestsOptions><Threshold>60</Threshold></UnitTestsOptions>");
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The original value is kept first so the finally block can put it back, null
            // included.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", settings);
            try
            {
                // Sample's success ratio is 60%, so with threshold 60 the run exits with 2 instead
                // of the 1 seen in RunsTests.
                Assert.Contains("threshold: 60%", Run(2, "Sample", ""));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                // Options are loaded again after the variable is restored, so the threshold of 60
                // does not carry into later tests.
                UnitTestsOptions.Load();
            }
        }

        [Theory]
        [InlineData("r.xml", 1, "Export to XML finished successfully", "<testsuites result=\"error\" tests=\"5\" failures=\"1\" errors=\"1\">")]
        [InlineData("r.txt", 1, "Export to TXT file finished successfully", "Success ratio: 60%")]
        [InlineData("r.doc", 8, "only supports exporting to xml, sql and txt", null)]
        [InlineData("none/r.txt", 3, "Given path to the /or switch doesn't exist", null)]
        public void SavesReport(string file, int code, string text, string report)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // "r.txt" stays relative, so it lands in the working directory and is given with the
            // short /or: switch; "none/r.txt" points into a folder that is never created, which
            // gives exit code 3.
            var path = file == "r.txt" ? file : Path.Combine(folder, file);
            Directory.CreateDirectory(folder);
            Assert.Contains(text, Run(code, "Sample", (file == "r.txt" ? "/or:" : "/outreport:") + path));
            Assert.Equal(report != null, File.Exists(path));
            // When no report is expected this compares two empty strings and always passes; only a
            // written report has its contents checked.
            Assert.Contains(report ?? string.Empty, report == null ? string.Empty : File.ReadAllText(path));
        }

        [Fact]
        public void ExportsToDatabaseAndScript()
        {
            var script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sql");
            // Both targets are created on the shared engine first; Nope is never created, so the
            // first export fails with code 8.
            s_engine.RunScript("CREATE DATABASE Export1\nGO\nCREATE DATABASE Export2");
            var export = "/todatabase /exportserver:{server} /exportuser:sa /exportpassword:secret /exportdatabase:";
            Assert.Contains("Export to output database Nope has failed", Run(8, "Sample", export + "Nope"));
            Assert.Contains("Export to output database Export1 is successfully finished", Run(1, "Sample", export + "Export1 /or:" + script));
            // The exported script is replayed into Export2 on the engine directly, so rows read
            // from both databases must match row for row.
            s_engine.RunScript("USE Export2\nGO\n" + File.ReadAllText(script));
            var rows = ReadResults("Export1");
            // Five rows, one per Sample test, matching tests="5" in the XML report.
            Assert.Equal(5, rows.Length);
            Assert.Contains("MathTests|test subtracts two numbers|Failure|Expected 1 but was 2", rows);
            Assert.Equal(rows, ReadResults("Export2"));
        }

        private static string[] ReadResults(string database)
        {
            using (var connection = new SqlConnection(string.Format("Server={0};Database={1};User ID=sa;Password=secret", s_server, database)))
            using (var command = new SqlCommand("SELECT TestClass, TestName, Result, Message FROM dbo.UnitTestResults", connection))
            {
                connection.Open();
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join("|", reader[0], reader[1], reader[2], reader[3]));
                    }
                }

                return rows.ToArray();
            }
        }

        [Fact]
        public void InstallsTSQLtAndSQLCop()
        {
            s_engine.RunScript("CREATE DATABASE Install");
            // The order of these steps matters: SQLCop fails before tSQLt is installed, a bare run
            // then finds no tests, and only after /installsqlcop does the SQLCop class have tests
            // to run.
            Assert.Contains("tSQLt is not installed", Run(5, "Install", "/installsqlcop"));
            Assert.Contains("tSQLt.class.sql installed", Run(0, "Install", "/installtsqlt"));
            Assert.Contains("No tests match", Run(7, "Install", ""));
            Assert.Contains("SQLCop.sql installed", Run(0, "Install", "/installsqlcop"));
            Assert.Contains("[Success] test Procedures named SP_", Run(0, "Install", "/class:SQLCop"));
        }

        [Fact]
        public void RemovesClassesAndUninstallsTSQLt()
        {
            // Builds database Remove holding a tSQLt schema, test classes A and B, and one test
            // procedure in A, so removing A, then all classes, then tSQLt can each be checked in
            // turn.
            s_engine.RunScript("CREATE DATABASE Remove\nGO\nUSE Remove\nGO\nCREATE SCHEMA tSQLt\nGO\nEXEC tSQLt.NewTestClass 'A'\nGO\nEXEC tSQLt.NewTestClass 'B'\nGO\nCREATE PROCEDURE A.[test one] AS SELECT 1");
            Assert.Contains("Tests: 1", Run(0, "Remove", "/class:A"));
            Assert.Contains("Test class 'Nope' not found", Run(111, "Remove", "/removeclass /class:Nope"));
            Assert.Contains("Removed test classes: A", Run(0, "Remove", "/removeclass /class:A"));
            Assert.Contains("Test class 'A' not found", Run(111, "Remove", "/class:A"));
            Assert.Contains("Removed test classes: B", Run(0, "Remove", "/removeallclasses"));
            Assert.Contains("Test class 'B' not found", Run(111, "Remove", "/class:B"));
            Assert.Contains("tSQLt uninstalled", Run(0, "Remove", "/uninstalltsqlt"));
            Assert.Contains("tSQLt is not installed", Run(6, "Remove", ""));
        }
    }
}
