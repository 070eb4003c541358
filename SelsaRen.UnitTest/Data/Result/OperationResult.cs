/*
 * Outcome flag, message and code; an unset ErrorCode is 0, ErrorCode.Success.
 */
using SelsaRen.UnitTest.Utility.Enums;

namespace SelsaRen.UnitTest.Data.Result
{
    public class OperationResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public ErrorCode ErrorCode { get; set; }
    }
}
