/*
 * Runs database unit tests for one Config and turns the outcome into a numeric exit code.
 * ExecuteWithCode checks the server, loads the database, and picks test classes and tests by name.
 * It then runs them through the IDatabaseTestsManager and reads counts from the XML report to
 * print a text summary. After that it can export results to a database and to a report file before
 * choosing the final ErrorCode, and each failing stage returns at once. When export or a .sql
 * report is requested the manager must be a DatabaseTestsManager, since those calls cast to it.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SelsaRen.UnitTest.Cli.Interfaces;
using SelsaRen.UnitTest.Data.Providers;
using SelsaRen.UnitTest.Interfaces;
using SelsaRen.UnitTest.Objects;
using SelsaRen.UnitTest.Properties;
using SelsaRen.UnitTest.Utility;
using SelsaRen.UnitTest.Utility.Options;
using SelsaRen.UnitTest.Utility.UnitTestsOutput;
using SelsaRen.UnitTest.Data.Generic;
using SelsaRen.UnitTest.Utility.Enums;
using System.Linq;
using System.Collections.Generic;
using SelsaRen.UnitTest.Data.Result;

namespace SelsaRen.UnitTest.Cli.Implementation
{
    public static class TestsExecutor
    {
        /// <summary>
        /// Collapses the exit code to true only for ErrorCode.Success.
        /// </summary>
        public static bool Execute(IOutputProvider outputProvider, Config config, IDatabaseTestsManager databaseTestsManager)
        {
            var errorCode = ExecuteWithCode(outputProvider, config, databaseTestsManager);

            return errorCode == (int)ErrorCode.Success;
        }

        /// <summary>
        /// Returns a numeric exit code, an ErrorCode value; TestClassNotFound when the requested
        /// test class is missing.
        /// </summary>
        public static int ExecuteWithCode(IOutputProvider outputProvider, Config config, IDatabaseTestsManager databaseTestsManager)
        {
            var connectionString = BuildServerConnectionString(config);

            var server = new ServerObject(config.Server, connectionString);

            outputProvider.Verbose(BuildConnectionMessage(config, connectionString));
            // A server problem ends the run with the code the manager supplies, printing its Data
            // as the message.
            var result = databaseTestsManager.CheckServer(server);
            if (!result.Success)
            {
                outputProvider.Error(result.Data);
                return (int)result.ErrorCode;
            }

            outputProvider.Verbose(string.Format("Load '{0}' database data ", config.Database));
            var loadResult = databaseTestsManager.LoadDatabase(server, config.Database);
            // A load that succeeds but carries a message is still treated as a failure and
            // reported as UnitTestsFailed rather than with the load's own code.
            if (!loadResult.Success || !string.IsNullOrEmpty(loadResult.Message))
            {
                outputProvider.Error(loadResult.Message);
                return loadResult.Success ? (int)ErrorCode.UnitTestsFailed : (int)loadResult.ErrorCode;
            }

            var databaseObject = loadResult.Data;

            IEnumerable<TestClassObject> testClassesToRun;
            if (string.IsNullOrEmpty(config.TestClass))
            {
                testClassesToRun = databaseObject.TestClasses;
            }
            else
            {
                // Matching is exact and case-sensitive, and the first class with that name is
                // used.
                var requiredTestClass = databaseObject.TestClasses.Where(c => c.Name.Equals(config.TestClass)).FirstOrDefault();
                if (requiredTestClass == null)
                {
                    outputProvider.Error(string.Format("Test class '{0}' not found", config.TestClass));
                    return (int)ErrorCode.TestClassNotFound;
                }

                testClassesToRun = new TestClassObject[] { requiredTestClass };
            }

            // Patterns are unanchored, so a mask of "Add" selects both "testAdd" and
            // "testAddress". With no masks, every test of the chosen classes runs.
            var testMasks = ConvertToTestMasks(config.Tests);

            var testsToRun = new List<TestObject>();
            foreach (var testClass in testClassesToRun)
            {
                foreach (var test in testClass.Tests)
                {
                    if (0 == testMasks.Length || IsMatches(test.Name, testMasks))
                    {
                        testsToRun.Add(test);
                    }
                }
            }

            if (0 == testsToRun.Count)
            {
                outputProvider.Error(Resources.Matching_tests_not_found);

                return (int)ErrorCode.MatchingTestsNotFound;
            }

            // The threshold from the saved options is set on the manager before the tests run and
            // is later copied to TestsOutputProcessor.
            UnitTestsOptions.Load();
            databaseTestsManager.Threshold = UnitTestsOptions.Instance.Threshold;
            var execResult = databaseTestsManager.ExecuteTests(testsToRun.ToArray());
            var reportData = execResult.Data;

            if (!execResult.Success)
            {
                outputProvider.Error(reportData);
                return (int)execResult.ErrorCode;
            }

            // The report is XML whose root holds a testsuites element with result, errors,
            // failures and tests attributes; those counts drive the ratios and the final code.
            using (var stringReader = new StringReader(execResult.Data))
            {
                var doc = XDocument.Load(stringReader);

                var testSuitesElement = doc.Root.Element("testsuites");

                var executionResult = testSuitesElement.Attribute("result").Value;
                var numberOfErrors = int.Parse(testSuitesElement.Attribute("errors").Value);
                var numberOfFailures = int.Parse(testSuitesElement.Attribute("failures").Value);
                var numberOfTests = int.Parse(testSuitesElement.Attribute("tests").Value);

                var successRatio = CalculatePercentageOfSuccessfulTests(numberOfFailures, numberOfErrors, numberOfTests);
                var failsRatio = CalculatePercentageOfFailedTests(numberOfFailures, numberOfTests);
                // TestsOutputProcessor keeps these values in static properties, so they must be
                // assigned before ConvertToText builds the text report.
                TestsOutputProcessor.Threshold = databaseTestsManager.Threshold;
                TestsOutputProcessor.SuccessRatio = successRatio;
                TestsOutputProcessor.FailsRatio = failsRatio;
                var stringReport = TestsOutputProcessor.ConvertToText(reportData);
                outputProvider.Debug(stringReport);

                // Export happens whatever the test outcome. A failed export returns ExportingError
                // and skips the report file.
                if (config.ToDatabase == true)
                {
                    var exportServer = Config.DEFAULT_SERVER_NAME;
                    if (!string.IsNullOrEmpty(config.ExportServer))
                    {
                        exportServer = config.ExportServer;
                    }
                    var exportDatabaseName = config.ExportDatabase;

                    // The same rule applies as for the tested server: a login name selects SQL
                    // authentication with a possibly empty password, and otherwise integrated
                    // security is used.
                    var exportBuilder = new SqlConnectionStringBuilder() { DataSource = exportServer };
                    if (!string.IsNullOrEmpty(config.ExportUser))
                    {
                        exportBuilder.UserID = config.ExportUser;
                        exportBuilder.Password = config.ExportPassword ?? string.Empty;
                    }
                    else
                    {
                        exportBuilder.IntegratedSecurity = true;
                    }
                    var exportConnectionString = exportBuilder.ToString();

                    if (((DatabaseTestsManager)databaseTestsManager).CreateInfoInOutputDatabase(exportDatabaseName, exportConnectionString, execResult.Data) == true)
                    {
                        outputProvider.Debug("Export to output database " + exportDatabaseName + " is successfully finished");
                    }
                    else
                    {
                        outputProvider.Debug("Export to output database " + exportDatabaseName + " has failed");
                        return (int)ErrorCode.ExportingError;
                    }
                }
                if (!string.IsNullOrEmpty(config.ReportFileName))
                {
                    // A bare file name is taken from the current folder.
                    if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(config.ReportFileName))))
                    {
                        outputProvider.Debug("Given path to the /or switch doesn't exist");
                        return (int)ErrorCode.CommandLineSyntaxError;
                    }
                    else
                    {
                        // The extension check is case-sensitive. For .sql, the XML is turned into
                        // a script using a connection to the tested server; .txt takes the text report.
                        if (".sql" == Path.GetExtension(config.ReportFileName))
                        {
                            SqlConnection oConn = new SqlConnection(connectionString);
                            reportData = ((DatabaseTestsManager)databaseTestsManager).CreateSQLScript(reportData, oConn);
                        }
                        else if (".txt" == Path.GetExtension(config.ReportFileName))
                        {
                            reportData = stringReport;
                        }

                        // Any other extension, such as .xml, saves the raw XML. SaveToFile rejects
                        // unsupported extensions, and that also yields ExportingError.
                        if (!outputProvider.SaveToFile(config.ReportFileName, reportData))
                            return (int)ErrorCode.ExportingError;
                    }
                }

                // Success needs both a passed result and a ratio of exactly 100. A passed result
                // with a lower ratio, or any other result text, falls through to
                // NotAllTestsWereSuccessful.
                if ("passed" == executionResult && 100 == successRatio)
                {
                    return (int)ErrorCode.Success;
                }
                else if ("error" == executionResult || "failed" == executionResult)
                {
                    return (int)ErrorCode.UnitTestsFailed;
                }

                return (int)ErrorCode.NotAllTestsWereSuccessful;
            }
        }

        /// <summary>
        /// Integer division happens before the conversion to double. For example, 1 failure and 1
        /// error in 3 tests gives 100 - 200 / 3 = 100 - 66 = 34, while 1 failure in 200 tests gives
        /// 100 - 0 = 100.
        /// </summary>
        public static double CalculatePercentageOfSuccessfulTests(int failures, int errors, int totalNumberOfTests)
        {
            return (100 - ((failures + errors) * 100) / totalNumberOfTests);
        }

        /// <summary>
        /// This is also integer arithmetic: 1 failure in 3 tests gives 100 / 3 = 33.
        /// </summary>
        public static double CalculatePercentageOfFailedTests(int failures, int totalNumberOfTests)
        {
            return (failures * 100) / totalNumberOfTests;
        }


        /// <summary>
        /// An empty User selects integrated security; otherwise the user and password go into the
        /// connection string. No initial catalog is set, so the database is chosen later by the
        /// manager.
        /// </summary>
        public static string BuildServerConnectionString(Config config)
        {
            var conBuilder = new SqlConnectionStringBuilder()
            {
                DataSource = config.Server
            };

            if (string.IsNullOrEmpty(config.User))
            {
                conBuilder.IntegratedSecurity = true;
            }
            else
            {
                conBuilder.UserID = config.User;
                conBuilder.Password = config.Password;
            }

            return conBuilder.ToString();
        }

        /// <summary>
        /// Each pattern is compiled as a .NET regular expression, so an invalid pattern throws
        /// ArgumentException here, before any test runs.
        /// </summary>
        private static Regex[] ConvertToTestMasks(string[] tests)
        {
            return tests.Select(pattern => new Regex(pattern, RegexOptions.Compiled)).ToArray();
        }

        private static bool IsMatches(string name, Regex[] masks)
        {
            return masks.Any(mask => mask.IsMatch(name));
        }

        /// <summary>
        /// Parses the connection string back to name the server and login, and the password is
        /// never put into the message. For example, it yields "Connecting to: (local).Db using
        /// integrated security".
        /// </summary>
        private static string BuildConnectionMessage(Config config, string connectionString)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            var connectionMessage = string.Format("Connecting to: {0}.{1}", connectionStringBuilder.DataSource, config.Database);

            var login = "";
            var securityType = connectionStringBuilder.IntegratedSecurity ? "integrated" : "sql";
            if (!connectionStringBuilder.IntegratedSecurity)
            {
                login = string.Format(" with {0}", connectionStringBuilder.UserID);
            }

            var securityMessage = string.Format(" using {0} security{1}", securityType, login);

            return connectionMessage + securityMessage;
        }
    }
}
