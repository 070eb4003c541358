/*
 * A loaded database with its server, name and test classes, filled by LoadDatabase. A test reaches
 * its connection string through the chain test, class, database, server.
 */
using System.Collections.Generic;

namespace SelsaRen.UnitTest.Objects
{
    public class DatabaseObject
    {
        public ServerObject Server { get; private set; }

        public string Name { get; private set; }

        public List<TestClassObject> TestClasses { get; private set; }

        public DatabaseObject(ServerObject server, string name)
        {
            this.Server = server;
            this.Name = name;
            this.TestClasses = new List<TestClassObject>();
        }
    }
}
