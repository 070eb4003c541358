/*
 * Exit codes of the command-line tool and error codes of OperationResult; Success is 0, the value
 * of an unset ErrorCode.
 */
namespace SelsaRen.UnitTest.Utility.Enums
{
    public enum ErrorCode
    {
        Success = 0,
        UnitTestsFailed = 1,
        NotAllTestsWereSuccessful = 2,
        CommandLineSyntaxError = 3,
        ConnectionError = 4,
        DatabaseError = 5,
        TSQLtNotInstalled = 6,
        MatchingTestsNotFound = 7,
        ExportingError = 8,
        TestClassNotFound = 111
    }
}
