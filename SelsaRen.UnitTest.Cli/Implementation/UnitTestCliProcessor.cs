/*
 * Parses /switch:value arguments into a Config. It then prints the help, runs one maintenance job
 * through the tests manager, or hands the test run to TestsExecutor. The method returns a process
 * exit code taken from ErrorCode. Every argument is parsed before any action, so an unknown switch
 * anywhere aborts with CommandLineSyntaxError, even when /? is also given. A maintenance result is
 * printed through the output provider: its Data goes to Debug on success and to Error on failure.
 */
using System;
using System.Collections.Generic;
using SelsaRen.UnitTest.Cli.Interfaces;
using SelsaRen.UnitTest.Data.Generic;
using SelsaRen.UnitTest.Objects;
using SelsaRen.UnitTest.Utility.Enums;

namespace SelsaRen.UnitTest.Cli.Implementation
{
    /// <summary>
    /// Turns the /switch:value arguments into a Config and runs the job they ask for.
    /// </summary>
    public class UnitTestCliProcessor
    {
        /// <summary>
        /// Printed as is for /?; the switch names it lists must match the cases in Process, which
        /// is where they are actually recognised.
        /// </summary>
        private const string HELP = @"SelsaRen Unit Test: runs the tSQLt unit tests of a SQL Server database.

SelsaRen.UnitTest.Cli.exe /database:NAME [/switch:value ...]
  /?                      show this help
  /server:NAME            SQL Server instance, default (local)
  /database:NAME          database with the tests (required)
  /user:NAME              SQL login; without it integrated security is used
  /password:TEXT          password of the SQL login
  /class:NAME             run only this test class
  /tests:REGEX            run only the tests whose names match (may be given more than once)
  /outreport:PATH, /or:PATH   save the report as .xml, .txt or .sql
  /todatabase             export the results to the database below
  /exportserver:NAME      /exportdatabase:NAME  /exportuser:NAME  /exportpassword:TEXT
  /installtsqlt           install tSQLt into the database
  /installsqlcop          install SQLCop into the database
  /uninstalltsqlt         uninstall tSQLt from the database
  /removeallclasses       remove all test classes
  /removeclass            remove the test class given by /class
  /verbose                show progress messages";

        /// <summary>
        /// Set by /verbose inside Process and read by WriteVerboseLine; it is per-instance, so both
        /// calls must go to the same processor, with Process first.
        /// </summary>
        private bool m_verbose;

        public int Process(IOutputProvider outputProvider, string[] args)
        {
            var config = new Config();
            var tests = new List<string>();
            foreach (var arg in args)
            {
                // Only the first colon splits name from value, so "/server:host:1" gives name
                // "/server" and value "host:1". A switch without a colon gets an empty value, and
                // flag switches ignore any value.
                var separator = arg.IndexOf(':');
                var value = separator < 0 ? string.Empty : Utils.TrimQuotes(arg.Substring(separator + 1));
                // Switch names match case-insensitively; values keep their case.
                switch ((separator < 0 ? arg : arg.Substring(0, separator)).ToLowerInvariant())
                {
                    case "/?": config.ShowHelp = true; break;
                    case "/server": config.Server = value; break;
                    case "/database": config.Database = value; break;
                    case "/user": config.User = value; break;
                    case "/password": config.Password = value; break;
                    case "/class": config.TestClass = value; break;
                    // /tests may repeat; the patterns gather here and are copied into Config.Tests
                    // after the loop.
                    case "/tests": tests.Add(value); break;
                    case "/outreport":
                    case "/or": config.ReportFileName = value; break;
                    case "/todatabase": config.ToDatabase = true; break;
                    case "/exportserver": config.ExportServer = value; break;
                    case "/exportdatabase": config.ExportDatabase = value; break;
                    case "/exportuser": config.ExportUser = value; break;
                    case "/exportpassword": config.ExportPassword = value; break;
                    case "/installtsqlt": config.InstalltSQLt = true; break;
                    case "/installsqlcop": config.InstallSQLCop = true; break;
                    case "/uninstalltsqlt": config.UninstalltSQLt = true; break;
                    case "/removeallclasses": config.RemoveAllClasses = true; break;
                    case "/removeclass": config.RemoveClassByName = true; break;
                    case "/verbose": m_verbose = true; break;
                    // Parsing stops at the first unknown switch, before help or verification.
                    default:
                        outputProvider.Error(string.Format("Unknown switch '{0}'. Use /? for help.", arg));
                        return (int)ErrorCode.CommandLineSyntaxError;
                }
            }

            config.Tests = tests.ToArray();
            // /? wins over every other switch, but only once all arguments parsed cleanly; it
            // skips Verify, so no /database is needed.
            if (config.ShowHelp)
            {
                outputProvider.Debug(HELP);
                return (int)ErrorCode.Success;
            }

            // Verify reports its own messages through the provider; false only maps to exit code 3
            // here.
            if (!config.Verify(outputProvider))
            {
                return (int)ErrorCode.CommandLineSyntaxError;
            }

            var testsManager = Program.CreateDefaultTestsManager();
            var server = new ServerObject(config.Server, TestsExecutor.BuildServerConnectionString(config));
            OperationResult<string> result;
            // Only one job runs per call. The first flag set in this order wins: install tSQLt,
            // install SQLCop, uninstall, remove all, remove one. With none of them set, the tests
            // run.
            if (config.InstalltSQLt)
            {
                result = testsManager.InstallScript(server, config.Database, "tSQLt.class.sql");
            }
            else if (config.InstallSQLCop)
            {
                result = testsManager.InstallScript(server, config.Database, "SQLCop.sql");
            }
            else if (config.UninstalltSQLt)
            {
                result = testsManager.UninstalltSQLt(server, config.Database);
            }
            else if (config.RemoveAllClasses)
            {
                // A null class name makes RemoveClasses drop every test class.
                result = testsManager.RemoveClasses(server, config.Database, null);
            }
            else if (config.RemoveClassByName)
            {
                result = testsManager.RemoveClasses(server, config.Database, config.TestClass);
            }
            else
            {
                // The test run produces its own output and exit code, so it skips the reporting
                // below.
                return TestsExecutor.ExecuteWithCode(outputProvider, config, testsManager);
            }

            if (result.Success)
            {
                outputProvider.Debug(result.Data);
            }
            else
            {
                outputProvider.Error(result.Data);
            }

            // A successful job leaves ErrorCode unset, which is 0, ErrorCode.Success.
            return (int)result.ErrorCode;
        }

        /// <summary>
        /// Writes straight to the console, not through the output provider.
        /// </summary>
        public void WriteVerboseLine(string message)
        {
            if (m_verbose)
            {
                Console.WriteLine(message);
            }
        }
    }
}
