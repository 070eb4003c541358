/*
 * Gives the folder where settings live and writes exceptions to Logger's error log.
 */
using System;
using System.IO;
using SelsaRen.Common.Logging;

namespace SelsaRen.UnitTest.Utility
{
    public static class LogHelper
    {
        public const string LogFilename = "SelsaRen.UnitTest.log";

        /// <summary>
        /// LocalApplicationData\SelsaRen\BriveRia: the options file and the registrator's log.
        /// </summary>
        public static string GetSettingsFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelsaRen", "BriveRia");
        }

        public static void LogException(string message, Exception ex)
        {
            // The exception is formatted by its ToString, so its type, message and stack trace
            // follow the message; callers end the message with ". ".
            Logger.Error("{0}{1}", message, ex);
        }
    }
}
