/*
 * A tSQLt test class of one database with its tests; the back-reference lets ExecuteTests find
 * where to connect.
 */
using System.Collections.Generic;

namespace SelsaRen.UnitTest.Objects
{
    public class TestClassObject
    {
        public DatabaseObject Database { get; private set; }

        public string Name { get; private set; }

        public List<TestObject> Tests { get; private set; }

        public TestClassObject(DatabaseObject database, string name)
        {
            this.Database = database;
            this.Name = name;
            this.Tests = new List<TestObject>();
        }
    }
}
