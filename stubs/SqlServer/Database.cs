// Part of the SQL Server stand-in (see Program.cs): one database in memory with its schemas,
// tSQLt (installed while the tSQLt schema exists, its API then built in), the test classes and
// their procedures, the last tSQLt.TestResult rows, and plain tables with their rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer
{
    public class Database
    {
        /// <summary>
        /// One part of a name, bracketed or not.
        /// </summary>
        private const string NAME = @"\[?([^\].]+?)\]?";

        private readonly HashSet<string> m_schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "dbo" };

        private readonly SortedSet<string> m_testClasses = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Schema, name and body of each procedure.
        /// </summary>
        private readonly List<string[]> m_procedures = new List<string[]>();

        /// <summary>
        /// The first row of a table holds its column names.
        /// </summary>
        private readonly Dictionary<string, List<string[]>> m_tables = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);

        private List<string[]> m_testResults = new List<string[]>();

        public Reply Execute(string sql, Dictionary<string, string> args)
        {
            var reply = new Reply();
            Match m;
            if ((m = Match(sql, "^CREATE SCHEMA " + NAME + "$")).Success)
            {
                // An existing name is accepted silently here, unlike SQL Server, where CREATE
                // SCHEMA for an existing schema raises an error.
                m_schemas.Add(m.Groups[1].Value);
            }
            else if ((m = Match(sql, "^CREATE PROC(?:EDURE)? " + NAME + @"\." + NAME + " AS (.*)$")).Success)
            {
                var schema = m.Groups[1].Value;
                if (!m_schemas.Contains(schema))
                {
                    throw new Exception(string.Format("The specified schema name \"{0}\" either does not exist or you do not have permission to use it.", schema));
                }

                // An existing procedure of the same name is replaced here, unlike SQL Server,
                // where CREATE PROCEDURE on an existing name raises an error.
                m_procedures.RemoveAll(p => Same(p[0], schema) && Same(p[1], m.Groups[2].Value));
                m_procedures.Add(new[] { schema, m.Groups[2].Value, m.Groups[3].Value });
            }
            else if (!m_schemas.Contains("tSQLt") && Regex.IsMatch(sql, @"\btSQLt\.", RegexOptions.IgnoreCase))
            {
                throw new Exception("Could not find the tSQLt object: tSQLt is not installed in this database.");
            }
            else if ((m = Match(sql, @"^EXEC tSQLt\.NewTestClass (.+)$")).Success)
            {
                var name = Value(m.Groups[1].Value, args);
                m_schemas.Add(name);
                m_testClasses.Add(name);
            }
            else if ((m = Match(sql, @"^EXEC tSQLt\.DropClass (.+)$")).Success)
            {
                var name = Value(m.Groups[1].Value, args).Trim('[', ']');
                m_schemas.Remove(name);
                m_testClasses.Remove(name);
                m_procedures.RemoveAll(p => Same(p[0], name));
            }
            else if (Match(sql, @"^EXEC tSQLt\.Uninstall$").Success)
            {
                m_schemas.Remove("tSQLt");
            }
            else if ((m = Match(sql, @"^EXEC tSQLt\.Run (.+)$")).Success)
            {
                Run(Value(m.Groups[1].Value, args));
            }
            else if ((m = Match(sql, @"^SELECT name FROM sys\.schemas WHERE name = (.+)$")).Success)
            {
                reply.Columns = new[] { "name" };
                reply.Rows.AddRange(m_schemas.Where(s => Same(s, Value(m.Groups[1].Value, args))).Select(s => new[] { s }));
            }
            else if (Match(sql, @"^SELECT c\.Name, t\.TestName FROM tSQLt\.TestClasses c LEFT JOIN tSQLt\.Tests t ON t\.SchemaId = c\.SchemaId$").Success)
            {
                reply.Columns = new[] { "Name", "TestName" };
                foreach (var testClass in m_testClasses)
                {
                    var tests = m_procedures.Where(p => Same(p[0], testClass) && p[1].StartsWith("test", StringComparison.OrdinalIgnoreCase)).Select(p => p[1]).OrderBy(n => n).ToList();
                    reply.Rows.AddRange(tests.Count == 0 ? new[] { new[] { testClass, null } } : tests.Select(t => new[] { testClass, t }));
                }
            }
            else if (Match(sql, @"^SELECT Class, TestCase, Result, Msg FROM tSQLt\.TestResult$").Success)
            {
                reply.Columns = new[] { "Class", "TestCase", "Result", "Msg" };
                reply.Rows = m_testResults;
            }
            else if ((m = Match(sql, @"^IF OBJECT_ID\('([^']+)'\) IS NULL (CREATE TABLE .+)$")).Success)
            {
                return m_tables.ContainsKey(m.Groups[1].Value) ? reply : Execute(m.Groups[2].Value, args);
            }
            else if ((m = Match(sql, @"^CREATE TABLE (\S+) \((.+)\)$")).Success)
            {
                if (m_tables.ContainsKey(m.Groups[1].Value))
                {
                    throw new Exception(string.Format("There is already an object named '{0}' in the database.", m.Groups[1].Value));
                }

                // Only column names are kept; types and lengths are ignored, so no value is
                // rejected for its type or truncated, unlike SQL Server.
                m_tables[m.Groups[1].Value] = new List<string[]> { m.Groups[2].Value.Split(',').Select(c => c.Trim().Split(' ')[0]).ToArray() };
            }
            else if ((m = Match(sql, @"^INSERT INTO (\S+) \(([^)]+)\) VALUES \((.+)\)$")).Success)
            {
                var table = Table(m.Groups[1].Value);
                var columns = Columns(table, m.Groups[2].Value);
                var values = Regex.Matches(m.Groups[3].Value, @"@\w+|N?'(?:[^']|'')*'|NULL", RegexOptions.IgnoreCase).Cast<Match>().Select(v => Value(v.Value, args)).ToArray();
                if (values.Length != columns.Length)
                {
                    throw new Exception("There are fewer or more values in the VALUES clause than columns in the INSERT statement.");
                }

                var row = new string[table[0].Length];
                for (var i = 0; i < columns.Length; i++)
                {
                    row[columns[i]] = values[i];
                }

                table.Add(row);
                reply.Count = 1;
            }
            else if ((m = Match(sql, @"^SELECT (.+) FROM (\S+)$")).Success)
            {
                var table = Table(m.Groups[2].Value);
                var columns = Columns(table, m.Groups[1].Value == "*" ? string.Join(",", table[0]) : m.Groups[1].Value);
                reply.Columns = columns.Select(i => table[0][i]).ToArray();
                reply.Rows = table.Skip(1).Select(r => columns.Select(i => r[i]).ToArray()).ToList();
            }
            else
            {
                // Only the exact statement shapes matched above are understood; any other valid
                // T-SQL throws here, unlike SQL Server.
                throw new Exception("Incorrect syntax, or a statement that the SQL Server stand-in does not know: " + sql);
            }

            return reply;
        }

        /// <summary>
        /// Runs a test as tSQLt does: its outcome goes to TestResult, and a failure or error is raised.
        /// The body decides: EXEC tSQLt.Fail 'm' fails with m, RAISERROR('m' errors with m.
        /// </summary>
        private void Run(string testName)
        {
            var m = Regex.Match(testName, "^" + NAME + @"\." + NAME + "$");
            var procedure = m_procedures.FirstOrDefault(p => m.Success && m_testClasses.Contains(p[0]) && Same(p[0], m.Groups[1].Value) && Same(p[1], m.Groups[2].Value));
            if (procedure == null)
            {
                throw new Exception(string.Format("'{0}' is not a test of a test class in this database.", testName));
            }

            var outcome = Regex.Match(procedure[2], @"(EXEC tSQLt\.Fail|RAISERROR ?\() ?N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            var result = !outcome.Success ? "Success" : outcome.Groups[1].Value.StartsWith("EXEC", StringComparison.OrdinalIgnoreCase) ? "Failure" : "Error";
            m_testResults = new List<string[]> { new[] { procedure[0], procedure[1], result, outcome.Success ? outcome.Groups[2].Value.Replace("''", "'") : null } };
            if (outcome.Success)
            {
                throw new Exception(string.Format("Test Case Summary: 1 test case(s) executed, 0 succeeded, {0} failed, {1} errored.", result == "Failure" ? 1 : 0, result == "Error" ? 1 : 0));
            }
        }

        private List<string[]> Table(string name)
        {
            List<string[]> table;
            if (!m_tables.TryGetValue(name, out table))
            {
                throw new Exception(string.Format("Invalid object name '{0}'.", name));
            }

            return table;
        }

        private static int[] Columns(List<string[]> table, string names)
        {
            return names.Split(',').Select(n =>
            {
                var index = Array.FindIndex(table[0], c => Same(c, n.Trim()));
                return index >= 0 ? index : throw new Exception(string.Format("Invalid column name '{0}'.", n.Trim()));
            }).ToArray();
        }

        private static string Value(string token, Dictionary<string, string> args)
        {
            string value;
            if (token.StartsWith("@"))
            {
                return args.TryGetValue(token, out value) ? value : throw new Exception(string.Format("Must declare the scalar variable \"{0}\".", token));
            }

            var m = Regex.Match(token, "^N?'((?:[^']|'')*)'$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return token.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : m.Success ? m.Groups[1].Value.Replace("''", "'") : throw new Exception(string.Format("Incorrect syntax near '{0}'.", token));
        }

        private static Match Match(string sql, string pattern)
        {
            return Regex.Match(sql, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
