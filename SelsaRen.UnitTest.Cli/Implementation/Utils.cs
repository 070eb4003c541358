/*
 * Strips every leading and trailing double quote from a value, returning null or empty input
 * unchanged.
 */
namespace SelsaRen.UnitTest.Cli.Implementation
{
    class Utils
    {
        internal static string TrimQuotes(string stringValue)
        {
            if (string.IsNullOrEmpty(stringValue))
            {
                return stringValue;
            }

            return stringValue.Trim(new char[] { '"' });
        }
    }
}
