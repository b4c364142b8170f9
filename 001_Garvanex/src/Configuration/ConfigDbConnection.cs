/*
 * Describes a named database connection and a collection that finds it by that name or by
 * position. DatabaseConnection holds an id, a token, the connection string settings and a timeout.
 * DatabaseConnectionCollection.Add files each item under its Id.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Garvanex.Configuration
{
    public class DatabaseConnection
    {
        public string  Id;
        public string Token;
        public string ConnectionString { get { return Connection.ConnectionString ; } }
        public ConnectionStringSettings Connection;
        public int TimeOut;

        public DatabaseConnection(string id, ConnectionStringSettings connection, int timeout)
        {
            this.Id = id;
            this.Connection = connection;
            this.TimeOut = timeout;
            // The three-argument form always leaves the token as an empty string, never null.
            this.Token = "";
        }

        public DatabaseConnection(string id, string token, ConnectionStringSettings connection, int timeout)
        {
            this.Id = id;
            this.Token = token;
            this.Connection = connection;
            this.TimeOut = timeout;
        }
    }

    
    public class DatabaseConnectionCollection : NameObjectCollectionBase
    {

        public void Add(DatabaseConnection item) { BaseAdd(item.Id, item); }

        public DatabaseConnection this[int index] { get { return (DatabaseConnection)BaseGet(index); } }

        public DatabaseConnection this[string key] { get { return (DatabaseConnection)BaseGet(key); } }

    }
    
    
}
