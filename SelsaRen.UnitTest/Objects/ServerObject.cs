/*
 * A server's name, used in messages, with the connection string that every database connection
 * here starts from.
 */
namespace SelsaRen.UnitTest.Objects
{
    public class ServerObject
    {
        public string Name { get; private set; }

        public string ConnectionString { get; private set; }

        public ServerObject(string name, string connectionString)
        {
            this.Name = name;
            this.ConnectionString = connectionString;
        }
    }
}
