/*
 * Formats the result XML of DatabaseTestsManager.ExecuteTests as console text: a header per class
 * with one line per test case, then the totals and the overall result. The three static values are
 * printed as the caller set them; nothing here computes them from the XML.
 */
using System.Text;
using System.Xml.Linq;

namespace SelsaRen.UnitTest.Utility.UnitTestsOutput
{
    public static class TestsOutputProcessor
    {
        public static int Threshold { get; set; }

        public static double SuccessRatio { get; set; }

        public static double FailsRatio { get; set; }

        /// <summary>
        /// Turns the result XML of DatabaseTestsManager.ExecuteTests into the console report.
        /// </summary>
        public static string ConvertToText(string xml)
        {
            var testSuites = XDocument.Parse(xml).Root.Element("testsuites");
            var text = new StringBuilder();
            foreach (var testSuite in testSuites.Elements("testsuite"))
            {
                text.AppendLine("Test class " + testSuite.Attribute("name").Value);
                foreach (var testCase in testSuite.Elements("testcase"))
                {
                    // Example line: "  [Failure] testAdds expected 2"; a missing message leaves
                    // the line ending in a space.
                    text.AppendLine(string.Format("  [{0}] {1} {2}", testCase.Attribute("result").Value, testCase.Attribute("name").Value, (string)testCase.Attribute("message")));
                }
            }

            text.AppendLine(string.Format("Tests: {0}, failures: {1}, errors: {2}", testSuites.Attribute("tests").Value, testSuites.Attribute("failures").Value, testSuites.Attribute("errors").Value));
            text.AppendLine(string.Format("Success ratio: {0}%, fails ratio: {1}%, threshold: {2}%", SuccessRatio, FailsRatio, Threshold));
            text.Append("Result: " + testSuites.Attribute("result").Value);
            return text.ToString();
        }
    }
}
