using System.IO;
using System.Xml.Serialization;

namespace SelsaRen.UnitTest.Utility.Options
{
    public class UnitTestsOptions
    {
        public const string FileName = "UnitTestsOptions.xml";

        public static UnitTestsOptions Instance { get; private set; } = new UnitTestsOptions();

        /// <summary>
        /// The success ratio, in percent, from which a run counts as passed.
        /// </summary>
        public int Threshold { get; set; } = 100;

        /// <summary>
        /// Reads the options from the settings folder; without a file the current values stay.
        /// </summary>
        public static void Load()
        {
            var path = Path.Combine(LogHelper.GetSettingsFolder(), FileName);
            if (File.Exists(path))
            {
                using (var stream = File.OpenRead(path))
                {
                    Instance = (UnitTestsOptions)new XmlSerializer(typeof(UnitTestsOptions)).Deserialize(stream);
                }
            }
        }
    }
}
