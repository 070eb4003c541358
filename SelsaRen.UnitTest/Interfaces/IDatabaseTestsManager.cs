using SelsaRen.UnitTest.Data.Generic;
using SelsaRen.UnitTest.Objects;

namespace SelsaRen.UnitTest.Interfaces
{
    public interface IDatabaseTestsManager
    {
        /// <summary>
        /// The success ratio, in percent, from which ExecuteTests reports "passed".
        /// </summary>
        int Threshold { get; set; }

        /// <summary>
        /// On failure Data holds the error text.
        /// </summary>
        OperationResult<string> CheckServer(ServerObject server);

        OperationResult<DatabaseObject> LoadDatabase(ServerObject server, string databaseName);

        /// <summary>
        /// Data holds the result XML, or the error text on failure.
        /// </summary>
        OperationResult<string> ExecuteTests(TestObject[] tests);
    }
}
