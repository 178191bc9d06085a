// Stand-in for the database server. No registry here serves an Entity Framework 6 provider for a
// database that runs on both x86 and Arm, so this provider lets Entity Framework's own SQL Server
// provider write the SQL and runs it on an SQLite file through Microsoft.Data.Sqlite, rewriting
// only what SQLite reads otherwise: TOP (n) and the [dbo]. prefix.
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;
using System.Text.RegularExpressions;

namespace Database
{
    /// <summary>
    /// Registers the provider, and a default connection factory that opens the given SQLite file
    /// whatever the connection's name. Set it with DbConfiguration.SetConfiguration before the
    /// first context is used.
    /// </summary>
    public class SqliteConfiguration : DbConfiguration
    {
        public const string InvariantName = "Microsoft.Data.Sqlite";

        private readonly SqliteConnectionFactory _connectionFactory;

        public SqliteConfiguration(string path)
        {
            _connectionFactory = new SqliteConnectionFactory(path);
            SetProviderFactory(InvariantName, SqliteFactory.Instance);
            SetProviderServices(InvariantName, new SqliteProviderServices());
            SetDefaultConnectionFactory(_connectionFactory);
        }

        /// <summary>
        /// Runs SQL on the file, such as the schema or INSERTs with their values as $0, $1 ...
        /// </summary>
        public void Execute(string sql, params object[] values)
        {
            using (DbConnection connection = _connectionFactory.CreateConnection(null))
            using (SqliteCommand command = new SqliteCommand(sql, (SqliteConnection)connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("$" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }
    }

    public class SqliteConnectionFactory : IDbConnectionFactory
    {
        private readonly string _path;

        public SqliteConnectionFactory(string path)
        {
            _path = path;
        }

        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            return new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path }.ToString());
        }
    }

    /// <summary>
    /// The SQL Server provider's manifest and SQL, run as SQLite commands.
    /// </summary>
    public class SqliteProviderServices : DbProviderServices
    {
        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(manifestToken);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "2008";
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            DbCommand sqlCommand = SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            return new SqliteCommandDefinition(sqlCommand);
        }
    }

    /// <summary>
    /// Makes SQLite commands of a SQL Server command.
    /// </summary>
    public class SqliteCommandDefinition : DbCommandDefinition
    {
        private readonly DbCommand _sqlCommand;

        public SqliteCommandDefinition(DbCommand sqlCommand)
        {
            _sqlCommand = sqlCommand;
        }

        public override DbCommand CreateCommand()
        {
            string text = _sqlCommand.CommandText.Replace("[dbo].", "");
            // TOP (n) becomes LIMIT n at the end of its own SELECT, before the parenthesis that
            // closes it when it is a subquery.
            for (Match top = Regex.Match(text, @"SELECT TOP \((\d+)\)"); top.Success; top = Regex.Match(text, @"SELECT TOP \((\d+)\)"))
            {
                int start = top.Index + top.Length;
                int end = start;
                for (int depth = 0; end < text.Length && (depth += text[end] == '(' ? 1 : text[end] == ')' ? -1 : 0) >= 0; end++)
                {
                }
                text = text.Substring(0, top.Index) + "SELECT" + text.Substring(start, end - start) + " LIMIT " + top.Groups[1].Value + text.Substring(end);
            }
            SqliteCommand command = new SqliteCommand(text);
            foreach (DbParameter parameter in _sqlCommand.Parameters)
            {
                command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value));
            }
            return command;
        }
    }
}
