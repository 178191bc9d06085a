/*
 * The Entity Framework 6 context, with four entity classes mapped to tables of the same names. The
 * static constructor turns off database initialization, so the schema must already exist; the
 * example builds it from Schema.sql. Each caller creates its own context, picks lazy loading and a
 * timeout, and disposes it, as DbDocuments.GetDocument does.
 */
using Common.Enum;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace DbManager
{
    /// <summary>
    /// The server's database, reached through the connection named DatabaseEntities.
    /// </summary>
    public class DatabaseEntities : DbContext
    {
        #region [ Constructors ]

        static DatabaseEntities()
        {
            // A null initializer means the schema is neither created nor checked, so a missing
            // table only fails at the first query that uses it.
            Database.SetInitializer<DatabaseEntities>(null);
        }

        /// <param name="lazyLoading">Whether navigation properties load lazily.</param>
        /// <param name="commandTimeout">Command timeout in seconds.</param>
        public DatabaseEntities(bool lazyLoading, int commandTimeout) : base("DatabaseEntities")
        {
            Configuration.LazyLoadingEnabled = lazyLoading;
            // GetDocument passes 600, which is ten minutes.
            Database.CommandTimeout = commandTimeout;
        }

        #endregion [ Constructors ]

        #region [ Sets ]

        public virtual DbSet<PaymentTypes> PaymentTypes { get; set; }
        public virtual DbSet<PaymentMethods> PaymentMethods { get; set; }
        public virtual DbSet<Documents> Documents { get; set; }
        public virtual DbSet<DocumentLines> DocumentLines { get; set; }

        #endregion [ Sets ]
    }

    #region [ Entities ]

    public class PaymentTypes
    {
        public int ID { get; set; }
        public int NumberRates { get; set; }
        /// <summary>
        /// This nullable column is the key of PaymentMethods1; when it is null, that navigation
        /// stays null.
        /// </summary>
        public int? PaymentMethods { get; set; }

        /// <summary>
        /// Names the int column as the foreign key, because the navigation property cannot share
        /// the name PaymentMethods.
        /// </summary>
        [ForeignKey("PaymentMethods")]
        public virtual PaymentMethods PaymentMethods1 { get; set; }
    }

    public class PaymentMethods
    {
        public int ID { get; set; }

        /// <summary>
        /// A value of FattElettPaymentType.
        /// </summary>
        public int? FattElettPaymentType { get; set; }
    }

    public class Documents
    {
        public int ID { get; set; }
        public string DocumentCode { get; set; }
        public DateTime Date { get; set; }
        public double Total { get; set; }
        public string Info { get; set; }
        public int PaymentTypeId { get; set; }
    }

    public class DocumentLines
    {
        public int ID { get; set; }
        /// <summary>
        /// Plain key with no navigation; GetDocument finds a document's lines by this value.
        /// </summary>
        public int DocumentId { get; set; }
        /// <summary>
        /// Stored as its DocumentLineType number.
        /// </summary>
        public DocumentLineType DocLineType { get; set; }
        public string Description { get; set; }
        public string ItemCode { get; set; }
        public double Quantity { get; set; }
        public string UM { get; set; }
        public double VatValue { get; set; }
        public double TotalLineVat { get; set; }
        public double TotalLineNoVat { get; set; }
        public string Info { get; set; }
    }

    #endregion [ Entities ]
}
