/*
 * Routes the command-line tool's output and writes report files. Verbose text goes through the
 * UnitTestCliProcessor given to the constructor, which decides whether to print it, while Debug
 * and Error both write straight to standard output. SaveToFile accepts only xml, sql and txt
 * extensions through CheckExtension, replaces any existing file, and turns any exception into a
 * logged message and a false result.
 */
using System;
using System.IO;
using SelsaRen.UnitTest.Cli.Interfaces;
using SelsaRen.UnitTest.Data.Generic;
using SelsaRen.UnitTest.Properties;
using SelsaRen.UnitTest.Utility;

namespace SelsaRen.UnitTest.Cli.Implementation
{
    public class OutputProvider : IOutputProvider
    {
        #region Fields
        private readonly UnitTestCliProcessor m_cliProcessor;
        #endregion
        #region Properties
        /// <summary>
        /// This is always the process console output, whatever processor was passed in.
        /// </summary>
        public TextWriter Writer { get { return Console.Out; } }
        #endregion

        public OutputProvider(UnitTestCliProcessor cliProcessor)
        {
            m_cliProcessor = cliProcessor;
        }
        public void Verbose(string message)
        {
            m_cliProcessor.WriteVerboseLine(message);
        }

        public void Debug(string message)
        {
            Console.WriteLine(message);
        }

        public void Error(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Returns false rather than throwing when saving fails. An existing file is deleted only
        /// after the extension check, so an unsupported extension leaves any old file at that path.
        /// </summary>
        public bool SaveToFile(string reportFileName, string data)
        {
            try
            {
                if (!this.CheckExtension(Path.GetExtension(reportFileName)))
                {
                    this.Debug("Failed to save report file");
                    this.Debug("Invalid argument for /outreport switch. SelsaRen Unit Test only supports exporting to xml, sql and txt file format");
                    return false;
                }

                if (File.Exists(reportFileName))
                {
                    File.Delete(reportFileName);
                }

                File.WriteAllText(reportFileName, data);

                // Only .sql, .xml or .txt can reach this point, so the default branch covers .txt.
                var ext = Path.GetExtension(reportFileName);

                switch (ext)
                {
                    case ".sql":
                        this.Debug("Export to SQL script finished successfully");
                        break;
                    case ".xml":
                        this.Debug("Export to XML finished successfully");
                        break;
                    default:
                        this.Debug("Export to TXT file finished successfully");
                        break;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception is both logged and echoed to the console, and the caller sees only
                // false.
                LogHelper.LogException("Failed to save report. ", ex);
                Debug(string.Format("Failed to save report file. {0}", ex.Message));
                return false;
            }

        }

        /// <summary>
        /// Strips every dot and compares the rest case-sensitively: ".xml" passes, while ".XML",
        /// null, or the empty extension of a name without one all give false.
        /// </summary>
        public bool CheckExtension(string extension)
        {
            if (extension != null)
            {
                extension = extension.Replace(".", "");
                if (extension == "xml" || extension == "sql" || extension == "txt")
                {
                   return true;                 
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
