// Part of the SQL Server stand-in (see Program.cs): the databases in memory and the statements
// that act on the server rather than on one database.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SqlServer
{
    public class Engine
    {
        private readonly Dictionary<string, Database> m_databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase) { { "master", new Database() } };

        public bool HasDatabase(string name)
        {
            return m_databases.ContainsKey(name);
        }

        /// <summary>
        /// Runs a script batch by batch (split on GO lines), starting in master; an error stops it.
        /// </summary>
        public void RunScript(string script)
        {
            var databaseName = "master";
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Execute(ref databaseName, batch, new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// Runs one statement; an error is thrown as an exception with SQL Server's kind of text.
        /// </summary>
        public Reply Execute(ref string databaseName, string sql, Dictionary<string, string> args)
        {
            // Comment lines go; white space outside string literals folds to one blank.
            sql = Regex.Replace(sql, @"^\s*--.*$", "", RegexOptions.Multiline);
            sql = Regex.Replace(sql, @"('(?:[^']|'')*')|\s+", m => m.Groups[1].Success ? m.Value : " ").Trim().TrimEnd(';');
            lock (m_databases)
            {
                var m = Regex.Match(sql, @"^(CREATE DATABASE|USE) \[?(\w+)\]?$", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    return sql.Length == 0 ? new Reply() : m_databases[databaseName].Execute(sql, args);
                }

                var name = m.Groups[2].Value;
                if (m.Groups[1].Value.ToUpperInvariant() == "USE")
                {
                    if (!HasDatabase(name))
                    {
                        throw new Exception(string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
                    }

                    databaseName = name;
                }
                else if (!HasDatabase(name))
                {
                    m_databases[name] = new Database();
                }
                else
                {
                    throw new Exception(string.Format("Database '{0}' already exists. Choose a different database name.", name));
                }

                return new Reply();
            }
        }
    }
}
