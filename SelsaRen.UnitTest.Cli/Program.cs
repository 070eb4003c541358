/*
 * Entry point for the command-line test runner: it sets up logging, wires an OutputProvider to a
 * UnitTestCliProcessor, and returns that processor's result as the process exit code. The two
 * static fields let the unhandled-exception handler report through the same output provider before
 * it ends the process with exit code 1.
 */
using SelsaRen.UnitTest.Cli.Implementation;
using SelsaRen.UnitTest.Cli.Interfaces;
using SelsaRen.UnitTest.Data.Providers;
using SelsaRen.UnitTest.Utility;

namespace SelsaRen.UnitTest.Cli
{
    class Program
    {
        private static UnitTestCliProcessor s_cliProcessor = null;

        private static IOutputProvider s_outputProvider = null;

        private static int Main(string[] args)
        {
            // Registered before anything else runs so that any later unhandled exception reaches
            // the handler below.
            System.AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            InitializeLogging();

            s_cliProcessor = new UnitTestCliProcessor();
            s_outputProvider = new OutputProvider(s_cliProcessor);

            return s_cliProcessor.Process(s_outputProvider, args);
        }

        private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // The exception object need not be an Exception, so the cast can yield null, and the
            // message then carries no detail.
            System.Exception exception = e.ExceptionObject as System.Exception;

            LogHelper.LogException("Unexpected error: ", exception);
            s_outputProvider.Error("Unexpected error. " + (exception == null ? string.Empty : exception.ToString()));
            System.Environment.Exit(1);
        }

        internal static DatabaseTestsManager CreateDefaultTestsManager()
        {
            return new DatabaseTestsManager(new TestsDataProvider());
        }

        private static void InitializeLogging()
        {
            // Each run writes to its own file, named by its start time down to the second, under
            // LocalApplicationData\SelsaRen\BriveRia\Log.
            SelsaRen.Common.Logging.Logger.LogFolder = string.Format("{0}\\SelsaRen\\{1}",
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "BriveRia\\Log");

            SelsaRen.Common.Logging.Logger.LogFileName = string.Format("BriveRia.{0}.log",
                System.DateTime.Now.ToString("yyyyMMddHHmmss"));

            SelsaRen.Common.Logging.Logger.Level = Common.Logging.LoggingLevel.Verbose;
            // This caps the log at 10 * 1024 * 1024 = 10,485,760 bytes.
            SelsaRen.Common.Logging.Logger.MaxLogSize = 10 * 1024 * 1024;
        }
    }
}
