/*
 * Exercises the SSMS registrator under Mono inside a throwaway HOME folder. The constructor
 * creates that folder with a copy of ssms.pkgdef and runs register.sh on it, and each test then
 * runs the registrator and reads back the files it wrote. Every process must exit with 0, or the
 * test fails in Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SelsaRen.UnitTest.Tests
{
    /// <summary>
    /// Runs the registrator under Mono with HOME in a temporary folder that holds the SSMS stand-in.
    /// </summary>
    public class RegistratorTests
    {
        private readonly string m_home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// The trailing slash is trimmed so the folder can be joined with a backslash and searched
        /// for as text in the written files.
        /// </summary>
        private readonly string m_folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');

        public RegistratorTests()
        {
            Directory.CreateDirectory(Path.Combine(m_home, "ssms"));
            File.Copy("ssms.pkgdef", Path.Combine(m_home, "ssms", "ssms.pkgdef"));
            Start("bash", "register.sh " + Path.Combine(m_home, "ssms"));
        }

        private void Start(string program, string args)
        {
            var start = new ProcessStartInfo(program, args) { UseShellExecute = false };
            // Only HOME is replaced; the child process inherits the rest of the environment.
            start.EnvironmentVariables["HOME"] = m_home;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private string SearchPath()
        {
            return File.ReadAllText(Path.Combine(m_home, "ssms", "ssms.pkgdef"));
        }

        [Fact]
        public void Installs()
        {
            var location = Path.Combine(m_home, "addin");
            Start("mono", "SelsaRen.UnitTest.Ssms2012Registrator.exe " + location + " tf");
            Assert.Contains("<Assembly>" + m_folder + "\\SelsaRen.UnitTest.SsmsLoader.dll</Assembly>", File.ReadAllText(Path.Combine(location, "SelsaRen.UnitTest.SsmsLoader.Addin")));
            Assert.Contains("\"" + location + "\"=\"\"", File.ReadAllText(Path.Combine(location, "SelsaRenUnitTest.pkgdef")));
            Assert.Contains("\"PkgDefSearchPath\"=\"$ApplicationExtensionsFolder$;$RootFolder$\\Extensions;" + m_folder + "\"", SearchPath());
        }

        [Fact]
        public void Uninstalls()
        {
            // The value is read so the test keeps it, but only presence of m_folder is asserted
            // after each step.
            var original = SearchPath();
            Start("mono", "SelsaRen.UnitTest.Ssms2012Registrator.exe " + Path.Combine(m_home, "addin") + " tt");
            Assert.Contains(m_folder, SearchPath());
            Start("mono", "SelsaRen.UnitTest.Ssms2012Registrator.exe uninstall");
            // After uninstall the registrator's folder must be gone from PkgDefSearchPath again.
            Assert.DoesNotContain(m_folder, SearchPath());
        }
    }
}
