using Database;
using Microsoft.Data.Sqlite;
using System.Data.Entity;

namespace Tests
{
    /// <summary>
    /// A database file made from Schema.sql, reached by DatabaseEntities through the stand-in.
    /// </summary>
    public static class TestDatabase
    {
        private static readonly string _file = Path.GetFullPath("tests.db");

        static TestDatabase()
        {
            File.Delete(_file);
            DbConfiguration.SetConfiguration(new SqliteConfiguration(_file));
            Execute(File.ReadAllText("Schema.sql"));
            Execute("INSERT INTO PaymentMethods (ID, FattElettPaymentType) VALUES ($0, $1), ($2, $3)", 1, 5, 2, 1);
            Execute("INSERT INTO PaymentTypes (ID, NumberRates, PaymentMethods) VALUES ($0, $1, $2), ($3, $4, $5)", 1, 1, 1, 2, 3, 2);
            Execute("INSERT INTO Documents (ID, DocumentCode, Date, Total, PaymentTypeId) VALUES ($0, $1, $2, $3, $4), ($5, $6, $7, $8, $9)",
                10, "R-10", new DateTime(2026, 1, 5), 3.42, 1, 11, "R-11", new DateTime(2026, 1, 6), 5.5, 1);
            string lines = "INSERT INTO DocumentLines (DocumentId, DocLineType, Description, ItemCode, Quantity, UM, VatValue, TotalLineVat, TotalLineNoVat, Info) VALUES ($0, 1, $1, 'C1', $2, 'PZ', $3, $4, 0, $5)";
            Execute(lines, 10, "Caffè", 1, 0.22, 1.22, "~T~|2026-01-05|002-190301H000444-000442|7-0");
            Execute(lines, 10, "Acqua", 2, 0.10, 2.20, DBNull.Value);
            Execute(lines, 11, "Pane", 1, 0.10, 5.50, DBNull.Value);
        }

        /// <summary>
        /// Makes sure that the database is ready.
        /// </summary>
        public static void Open()
        {
        }

        private static void Execute(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection($"Data Source={_file}"))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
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
}
