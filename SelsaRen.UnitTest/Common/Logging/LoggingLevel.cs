/*
 * Values for Logger.Level; Logger.Error writes whatever the level is.
 */
namespace SelsaRen.Common.Logging
{
    public enum LoggingLevel
    {
        None,
        Verbose
    }
}
