using System.Data;
using MySqlConnector;

namespace AipDatabase.AIP.Service.Infrastructures
{
    /// <summary>
    /// Connections to the MariaDB database that the connection string "AipGateway" names.
    /// </summary>
    public class DatabaseFactory : IDatabaseFactory
    {
        private readonly string? _connectionString;

        public DatabaseFactory(IConfiguration configuration)
        {
            _connectionString = configuration.GetConnectionString("AipGateway");
        }

        public IDbConnection GetDbConnection()
        {
            return new MySqlConnection(_connectionString);
        }
    }
}
