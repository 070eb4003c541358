/*
 * Holds the settings for one command-line run, starting from defaults that mean the local default
 * instance, all tests of all classes, no report file and no export. TestsExecutor reads these
 * values to build connection strings, filter tests and decide where results go. Verify is the only
 * check made here, and it looks at the database name alone.
 */
using SelsaRen.UnitTest.Cli.Interfaces;
using SelsaRen.UnitTest.Objects;
using SelsaRen.UnitTest.Properties;

namespace SelsaRen.UnitTest.Cli.Implementation
{
    public class Config
    {
        /// <summary>
        /// TestsExecutor also uses this as the export server when ExportServer is empty.
        /// </summary>
        public const string DEFAULT_SERVER_NAME = "(local)";

        public bool ShowHelp { get; set; }

        public string Server { get; set; }

        public string Database { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string TestClass { get; set; }

        /// <summary>
        /// Each entry is a regular expression matched against test names; an empty array selects
        /// every test.
        /// </summary>
        public string[] Tests { get; set; }

        public string ReportFileName { get; set; }

        public bool ToDatabase { get; set; }

        public string ExportServer { get; set; }

        public string ExportDatabase { get; set; }

        public string ExportUser { get; set; }

        public string ExportPassword { get; set; }

        public bool InstalltSQLt { get; set; }

        public bool InstallSQLCop { get; set; }

        public bool UninstalltSQLt { get; set; }

        public bool RemoveAllClasses { get; set; }

        public bool RemoveClassByName { get; set; }

        public Config()
        {
            this.Server = DEFAULT_SERVER_NAME;  // Name of the default instance 
            this.Database = string.Empty;
            this.User = string.Empty;
            this.Password = string.Empty;
            this.TestClass = string.Empty;
            this.Tests = new string[0];  // Run all tests
            this.ReportFileName = string.Empty;  // No report file requested
            this.InstalltSQLt = false;
            this.InstallSQLCop = false;
            this.UninstalltSQLt = false;
            this.RemoveAllClasses = false;
            this.ToDatabase = false;
            this.ExportServer = string.Empty;
            this.ExportDatabase = string.Empty;
            this.ExportUser = string.Empty;
            this.ExportPassword = string.Empty;
            this.RemoveClassByName = false;
        }


        /// <summary>
        /// Reports each problem through outputProvider.Error and returns true only when none was
        /// found, so a null or empty Database makes it return false.
        /// </summary>
        public bool Verify(IOutputProvider outputProvider)
        {
            bool errorsFound = false;

            if (string.IsNullOrEmpty(this.Database))
            {
                outputProvider.Error("Specify database value");
                errorsFound = true;
            }

            return !errorsFound;
        }

    }
}
