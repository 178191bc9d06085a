/*
 * Creates tests.db from Schema.sql, installs its SqliteConfiguration as the Entity Framework
 * configuration, and inserts the payment rows and the ticket source documents that InvoiceTests
 * expects.
 */
using Database;
using System.Data.Entity;

namespace Tests
{
    /// <summary>
    /// A database file made from Schema.sql, reached by DatabaseEntities through the stand-in; made
    /// once, for the tests that read it.
    /// </summary>
    public class TestDatabase
    {
        public TestDatabase()
        {
            // File.Delete does nothing when the file is missing, so each run starts from an empty
            // database.
            File.Delete("tests.db");
            SqliteConfiguration database = new SqliteConfiguration(Path.GetFullPath("tests.db"));
            // The configuration is set before any statement runs, so later database contexts reach
            // this file.
            DbConfiguration.SetConfiguration(database);
            database.Execute(File.ReadAllText("Schema.sql"));
            // $0, $1, and so on are bound to the arguments in order: method 1 gets
            // FattElettPaymentType 5 and method 2 gets 1.
            database.Execute("INSERT INTO PaymentMethods (ID, FattElettPaymentType) VALUES ($0, $1), ($2, $3)", 1, 5, 2, 1);
            database.Execute("INSERT INTO PaymentTypes (ID, NumberRates, PaymentMethods) VALUES ($0, $1, $2), ($3, $4, $5)", 1, 1, 1, 2, 3, 2);
            database.Execute("INSERT INTO Documents (ID, DocumentCode, Date, Total, PaymentTypeId) VALUES ($0, $1, $2, $3, $4), ($5, $6, $7, $8, $9)",
                10, "R-10", new DateTime(2026, 1, 5), 3.42, 1, 11, "R-11", new DateTime(2026, 1, 6), 5.5, 1);
            string lines = "INSERT INTO DocumentLines (DocumentId, DocLineType, Description, ItemCode, Quantity, UM, VatValue, TotalLineVat, TotalLineNoVat, Info) VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9)";
            // The 1 in DocLineType marks these rows as product lines. Only Caffè has an Info,
            // which becomes the ticket reference of its invoice line.
            database.Execute(lines, 10, 1, "Caffè", "C1", 1, "PZ", 0.22, 1.22, 1, "~T~|2026-01-05|002-190301H000444-000442|7-0");
            database.Execute(lines, 10, 1, "Acqua", "C1", 2, "PZ", 0.10, 2.20, 2, DBNull.Value);
            database.Execute(lines, 11, 1, "Pane", "C1", 1, "PZ", 0.10, 5.50, 5, DBNull.Value);
        }
    }
}
