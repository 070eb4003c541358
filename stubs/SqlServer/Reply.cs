// Part of the SQL Server stand-in (see Program.cs): what one statement answers.
using System.Collections.Generic;

namespace SqlServer
{
    public class Reply
    {
        /// <summary>
        /// Null when the statement returns no result set.
        /// </summary>
        public string[] Columns;

        public List<string[]> Rows = new List<string[]>();

        public int Count;
    }
}
