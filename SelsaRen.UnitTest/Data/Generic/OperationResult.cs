/*
 * Adds a typed payload, such as text or a loaded database.
 */
namespace SelsaRen.UnitTest.Data.Generic
{
    public class OperationResult<T> : Result.OperationResult
    {
        public T Data { get; set; }
    }
}
