/*
 * Registers or unregisters an SQL Server Management Studio add-in, with everything keyed to the
 * folder holding this executable. Main reads args[0] as a target folder or the word "uninstall".
 * For an install it reads args[1] as a two-character flag string for SSMS 11 and SSMS 12. It then
 * writes the .Addin XML into the folder, adds the executable's folder to PkgDefSearchPath in each
 * flagged version's ssms.pkgdef, writes a SelsaRenUnitTest.pkgdef into the folder and deletes any
 * .Addin copy from the roaming AppData add-ins folder. Uninstall strips that folder from
 * PkgDefSearchPath for both versions, and most failures are logged through LogException and
 * swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SelsaRen.Common.Logging;
using SelsaRen.UnitTest.Utility;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace SelsaRen.UnitTest.Ssms2012Registrator
{
    internal class Program
    {
        private static readonly int s_major = Assembly.GetExecutingAssembly().GetName().Version.Major;
        /// <summary>
        /// Captured once; InitializeLogging compares the logger's current file name with it to
        /// decide whether the static Logger still needs configuring.
        /// </summary>
        private static readonly string s_logFilename = LogHelper.LogFilename;

        /// <summary>
        /// Written verbatim by DeployAddin. The {0} is filled when the type initializes with the
        /// executable's directory, so C:\Tools\SelsaRen yields
        /// C:\Tools\SelsaRen\SelsaRen.UnitTest.SsmsLoader.dll in the Assembly element.
        /// </summary>
        private static readonly string s_xmlContents = String.Format(CultureInfo.InvariantCulture, @"<?xml version=""1.0"" encoding=""utf-8"" standalone=""no""?>
<Extensibility xmlns=""http://schemas.microsoft.com/AutomationExtensibility"">
  <HostApplication>
    <Name>Microsoft SQL Server Management Studio</Name>
    <Version>*</Version>
  </HostApplication>
  <Addin>
    <FriendlyName>SelsaRen Unit Test</FriendlyName>
    <Description>SelsaRen Unit Test</Description>
    <Assembly>{0}\SelsaRen.UnitTest.SsmsLoader.dll</Assembly>
    <FullClassName>SelsaRen.UnitTest.Ssms.SsmsCommandTarget</FullClassName>
    <LoadBehavior>1</LoadBehavior>
    <CommandPreload>0</CommandPreload>
    <CommandLineSafe>0</CommandLineSafe>
  </Addin>
</Extensibility>",
    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

        /// <summary>
        /// Relative to the roaming ApplicationData folder; Main combines it with XML_FILE_NAME to
        /// find the copy it deletes.
        /// </summary>
        private const string XML_FILE_PATH = @"Microsoft\MSEnvShared\Addins";
        private const string XML_FILE_NAME = "SelsaRen.UnitTest.SsmsLoader.Addin";
        private const string XML_TEMPLATE = @"<?xml version=""1.0"" encoding=""utf-8"" standalone=""no""?>
<Extensibility xmlns=""http://schemas.microsoft.com/AutomationExtensibility"">
  <HostApplication>
    <Name>Microsoft SQL Server Management Studio</Name>
    <Version>*</Version>
  </HostApplication>
  <Addin>
    <FriendlyName>SelsaRen Unit Test</FriendlyName>
    <Description>SelsaRen Unit Test</Description>
    <Assembly>{0}\SelsaRen.UnitTest.SsmsLoader.dll</Assembly>
    <FullClassName>SelsaRen.UnitTest.Ssms.SsmsCommandTarget</FullClassName>
    <LoadBehavior>1</LoadBehavior>
    <CommandPreload>0</CommandPreload>
    <CommandLineSafe>0</CommandLineSafe>
  </Addin>
</Extensibility>";
        /// <summary>
        /// Holds the executable's directory; it is the exact entry added to or removed from
        /// PkgDefSearchPath and the text searched for there.
        /// </summary>
        private static readonly string s_xmlFilePathPkgdef = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Creates the folder when it is missing, then creates or overwrites the .Addin file. A
        /// failed directory creation is only logged, so the file write is still attempted and logs
        /// its own error.
        /// </summary>
        private static void DeployAddin(string location)
        {
            var addinFile = Path.Combine(location, XML_FILE_NAME);
            if (!Directory.Exists(location))
            {
                try
                {
                    Directory.CreateDirectory(location);
                }
                catch (Exception ex)
                {
                    LogException($"Directory '{location}' creation error: ", ex);
                }
            }

            try
            {
                using (var sw = File.CreateText(addinFile))
                {
                    sw.Write(s_xmlContents);
                }
            }
            catch (Exception ex)
            {
                LogException($"File '{addinFile}' creation error: ", ex);
            }
        }

        private static void Main(string[] args)
        {
            // The comparison is exact and case-sensitive; with no arguments the indexing throws
            // before anything is changed.
            string location = args[0];

            if (location.Equals("uninstall"))
            {
                RemovePkgDefLocationFromSsms();
                return;
            }

            // Each position is checked for 't' independently, e.g. "tf" registers only version 11,
            // "ft" only 12, "tt" both; any other character skips that version. A string shorter
            // than two characters throws at the second check, after the add-in file has already
            // been deployed.
            string versions = args[1];
            DeployAddin(location);
            if (versions[0] == 't')
            {
                RegisterPkgDefFile(11);
            }

            if (versions[1] == 't')
            {
                RegisterPkgDefFile(12);
            }

            // Runs whatever the flags were, writing into the same folder DeployAddin prepared.
            CreatePkgdefFile(location);

            // Resolves to
            // %APPDATA%\Microsoft\MSEnvShared\Addins\SelsaRen.UnitTest.SsmsLoader.Addin; the
            // attributes are reset first because File.Delete refuses read-only files.
            string xmlFullPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), XML_FILE_PATH), XML_FILE_NAME);
            if (File.Exists(xmlFullPath))
            {
                try
                {
                    File.SetAttributes(xmlFullPath, FileAttributes.Normal);
                    File.Delete(xmlFullPath);
                }
                catch (Exception ex)
                {
                    LogException($"File '{XML_FILE_NAME}' deletion error: ", ex);
                }
            }
        }

        /// <summary>
        /// For path C:\Tools\SelsaRen the content is the header line followed by
        /// "C:\Tools\SelsaRen"="". Only the write is inside the try, so a failure in File.Create
        /// propagates out of Main.
        /// </summary>
        private static void CreatePkgdefFile(string path)
        {
            var sb = new StringBuilder("[$RootKey$\\AutomationOptions\\LookInFolders]");
            sb.AppendLine();
            sb.AppendLine($"\"{path}\"=\"\"");

            using (var fs = File.Create(Path.Combine(path, "SelsaRenUnitTest.pkgdef")))
            {
                byte[] text = new UTF8Encoding(true).GetBytes(sb.ToString());
                try
                {
                    fs.Write(text, 0, text.Length);
                }
                catch (Exception ex)
                {
                    LogException("File 'SelsaRenUnitTest.pkgdef' creation error: ", ex);
                }
            }
        }

        /// <summary>
        /// Finds ssms.pkgdef under the registry InstallDir; when that lookup returns null,
        /// Path.Combine throws and the catch logs it, leaving nothing changed. StreamReader detects
        /// the encoding from a byte order mark.
        /// </summary>
        private static void RegisterPkgDefFile(int ssmsVersion)
        {
            try
            {
                string registerLocation = Path.Combine(GetSSMSInstallLocation(ssmsVersion), "ssms.pkgdef");
                var sr = new StreamReader(registerLocation, true);
                string textFile = sr.ReadToEnd();
                sr.Close();
                // Matches the first "PkgDefSearchPath" assignment, allowing spaces around '=',
                // with a quoted value that holds no quotes.
                Regex regex = new Regex("\"PkgDefSearchPath\" *= *\"[^\"]*\"");
                Match match = regex.Match(textFile);
                // The current executable folder is already in the search path. Rebuild the list so
                // SelsaRen entries are de-duplicated by folder name and sorted. Otherwise fall
                // through and append this folder.
                if (match.Value.Contains(s_xmlFilePathPkgdef))
                {
                    // Strips the key name, '=' and quotes before splitting, e.g.
                    // "PkgDefSearchPath"="a;C:\x\SelsaRen;" gives ["a", "C:\x\SelsaRen"], with
                    // empty entries dropped.
                    string[] values = match.Value.Replace("\"PkgDefSearchPath\"", "")
                        .Replace("=", string.Empty)
                        .Replace("\"", string.Empty)
                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    var packageDefList = new List<string>();
                    var packageDefDictionary = new Dictionary<string, string>();

                    for (int i = 0; i < values.Length; i++)
                    {
                        // Case-insensitive substring test, so any path containing "selsaren"
                        // anywhere counts as a SelsaRen entry.
                        if (values[i].ToLower().Contains("selsaren"))
                        {
                            string[] path = values[i].Split('\\');
                            // The key is the text after the last backslash. Two SelsaRen paths
                            // ending in the same folder name make Add throw, so the error is
                            // logged and nothing is rewritten.
                            packageDefDictionary.Add(path[path.Length - 1], values[i]);
                        }
                        else
                        {
                            packageDefList.Add(values[i]);
                        }
                    }

                    // add current package path to search pkg path if not already in list
                    string[] valuesFilename = s_xmlFilePathPkgdef.Split('\\');
                    // An existing SelsaRen entry with the same last folder name is kept as it is,
                    // not replaced by the current path.
                    if (!packageDefDictionary.Keys.Contains(valuesFilename[valuesFilename.Length - 1]))
                    {
                        packageDefDictionary.Add(valuesFilename[valuesFilename.Length - 1], s_xmlFilePathPkgdef);
                    }

                    // Sorted with the default string comparer, which fixes the order of the
                    // SelsaRen part of the rebuilt list.
                    List<string> packageDefKeys = packageDefDictionary.Keys.ToList();
                    packageDefKeys.Sort();

                    string packageDefSearchPath = "\"PkgDefSearchPath\"=\"";
                    // Non-SelsaRen entries come first in their original order, then SelsaRen
                    // entries ordered by folder name. Every entry gets a trailing ';'.
                    for (int j = 0; j < packageDefList.Count + packageDefKeys.Count; j++)
                    {
                        if (j < packageDefList.Count)
                        {
                            packageDefSearchPath += packageDefList[j] + ";";
                        }
                        else
                        {
                            packageDefSearchPath += packageDefDictionary[packageDefKeys[j - packageDefList.Count]] + ";";
                        }
                    }
                    packageDefSearchPath += "\"";

                    // File.Create truncates the file; Replace swaps every occurrence of the
                    // matched assignment for the rebuilt one.
                    using (FileStream fs = File.Create(registerLocation))
                    {
                        byte[] text = new UTF8Encoding(true).GetBytes(textFile.Replace(match.Value, packageDefSearchPath));
                        fs.Write(text, 0, text.Length);
                    }
                    return;
                }

                // add to pkgdef file location
                string appendedSearchPath = match.Value.Substring(0, match.Length - 1) + ";" + s_xmlFilePathPkgdef + "\"";
                // The appended value drops the closing quote and adds ';' plus the folder, e.g.
                // "PkgDefSearchPath"="a;b" becomes "PkgDefSearchPath"="a;b;C:\Tools\SelsaRen".
                // When the regex found nothing, the Substring call throws and the catch logs it
                // without writing.
                using (FileStream fs = File.Create(registerLocation))
                {
                    byte[] text = new UTF8Encoding(true).GetBytes(textFile.Replace(match.Value, appendedSearchPath));
                    fs.Write(text, 0, text.Length);
                }
            }
            catch (Exception ex)
            {
                LogException("RegisterPkgDefFile", ex);
            }
        }

        /// <summary>
        /// Reads InstallDir from HKCU\Software\Microsoft\SQL Server Management Studio\{n}.0_Config,
        /// e.g. 12 becomes "12.0_Config". It returns null when the key or value is absent; registry
        /// errors are logged and rethrown for the caller's catch.
        /// </summary>
        private static string GetSSMSInstallLocation(int ssmsVersionNumber)
        {
            try
            {
                var baseRegKeyPath = $"Software\\Microsoft\\SQL Server Management Studio\\{ssmsVersionNumber}.0_Config";
                var currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                var configKey = currentUserKey.OpenSubKey(baseRegKeyPath);

                if (configKey != null)
                {
                    object ssmsPath = configKey.GetValue("InstallDir");

                    if (ssmsPath != null)
                    {
                        return ssmsPath.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                LogException($"GetSSMSInstallLocation - SSMS version {ssmsVersionNumber}", ex);
                throw;
            }
            return null;
        }

        /// <summary>
        /// Versions with no InstallDir or no ssms.pkgdef are skipped. The try surrounds the whole
        /// loop, so an exception for version 11 also stops the pass for version 12.
        /// </summary>
        private static void RemovePkgDefLocationFromSsms()
        {
            try
            {
                foreach (var item in new[] { 11, 12 })
                {
                    string ssmsLocation = GetSSMSInstallLocation(item);
                    if (!string.IsNullOrEmpty(ssmsLocation))
                    {
                        string registerLocation = Path.Combine(ssmsLocation, "ssms.pkgdef");
                        if (File.Exists(registerLocation))
                        {
                            var sr = new StreamReader(registerLocation, true);
                            string textFile = sr.ReadToEnd();
                            sr.Close();
                            Regex regex = new Regex("\"PkgDefSearchPath\" *= *\"[^\"]*\"");
                            Match match = regex.Match(textFile);
                            // With no regex match the value is empty, so the file is left alone.
                            if (match.Value.Contains(s_xmlFilePathPkgdef))
                            {
                                //remove pkg def
                                string packageDefSearchPath = Regex.Replace(match.Value, ";" + Regex.Escape(s_xmlFilePathPkgdef) + "(?=[;\"])", string.Empty);

                                // The regex removes each ";folder" that is followed by ';' or the
                                // closing quote, e.g. "a;C:\Tools\SelsaRen;b" becomes "a;b". An
                                // occurrence with no ';' before it stays.
                                var sw = new StreamWriter(registerLocation, false);
                                sw.Write(textFile.Replace(match.Value, packageDefSearchPath));
                                sw.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("RemovePkgDefLocationFromSsms", ex);
            }
        }

        private static string GetSettingsFolder()
        {
            return LogHelper.GetSettingsFolder();
        }

        /// <summary>
        /// Configures the static Logger only while its file name differs from s_logFilename, so
        /// later calls leave the folder, the 50 MB size cap and the level as set.
        /// </summary>
        private static void InitializeLogging()
        {
            if (Logger.LogFileName != s_logFilename)
            {
                Logger.LogFolder = GetSettingsFolder();
                Logger.LogFileName = s_logFilename;
                Logger.MaxLogSize = 50 * 1024 * 1024; // 50 mb
                Logger.Level = LoggingLevel.None;
            }
        }

        /// <summary>
        /// Logs the message, exception text and stack trace, then recurses into InnerException so
        /// each nested exception is logged under the same message. Any error while logging is
        /// swallowed, so callers never see an exception from here.
        /// </summary>
        private static void LogException(string message, Exception ex)
        {
            try
            {
                InitializeLogging();

                Logger.Error("*SSMSReg2012: Exception: {0}: {1}\r\n{2}",
                    message, ex.Message, ex.StackTrace);

                if (ex.InnerException != null)
                {
                    LogException(message, ex.InnerException);
                }
            }
            catch { }
        }
    }
}
