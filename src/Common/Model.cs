/*
 * Plain models that pass documents from the database layer to invoice building. ServerConfigModel
 * holds the seller, DocumentsModel holds a document with its customer and its ordered lines, and a
 * DocumentLinesModel can point at another document. DbDocuments.GetDocument fills DocumentsModel
 * and its lines from the database, but it leaves Customer and DocumentRef unset.
 */
using Common.Enum;

namespace Common.Model
{
    /// <summary>
    /// The society's settings.
    /// </summary>
    public class ServerConfigModel
    {
        public string SocietyVatCode { get; set; }
        public string SocietyCountry { get; set; }
        public string SocietyName { get; set; }
        /// <summary>
        /// Left unset, this is Ordinario, RF01.
        /// </summary>
        public SdiFiscalFormat SocietySdiFiscalFormat { get; set; }
        public string SocietyProvince { get; set; }
        public string SocietyCity { get; set; }
        public string SocietyPostalCode { get; set; }
        public string SocietyAddress { get; set; }
        public string SocietyAddressNo { get; set; }
        public string SocietyIBAN { get; set; }

        /// <summary>
        /// Whether invoice lines refer to the tickets named in their Info.
        /// </summary>
        public bool FattElettRefTicketInLine { get; set; }
    }

    /// <summary>
    /// A document with its customer and lines.
    /// </summary>
    public class DocumentsModel
    {
        public int ID { get; set; }
        public string DocumentCode { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Gross total. In the example it is 13.42, which is 12.20 plus the 1.22 of the referenced
        /// ticket.
        /// </summary>
        public double Total { get; set; }
        public string Info { get; set; }
        public int PaymentTypeId { get; set; }
        public CustomersModel Customer { get; set; }
        /// <summary>
        /// Starts as an empty list, so collection initializers such as the example's add to it
        /// directly; GetDocument replaces it when it reads lines.
        /// </summary>
        public List<DocumentLinesModel> DocLinesModel { get; set; } = new List<DocumentLinesModel>();
    }

    /// <summary>
    /// A document line; VatValue is a fraction (0.22).
    /// </summary>
    public class DocumentLinesModel
    {
        public DocumentLineType DocLineType { get; set; }

        /// <summary>
        /// The source document of a ticket line.
        /// </summary>
        public DocumentsModel DocumentRef { get; set; }
        public string Description { get; set; }
        public string ItemCode { get; set; }
        public double Quantity { get; set; }
        public string UM { get; set; }
        public double VatValue { get; set; }
        /// <summary>
        /// Includes VAT. For example, the seeded line has TotalLineNoVat 1 and VatValue 0.22, which
        /// gives 1.22 here.
        /// </summary>
        public double TotalLineVat { get; set; }
        public double TotalLineNoVat { get; set; }
        public string Info { get; set; }
    }

    /// <summary>
    /// A customer.
    /// </summary>
    public class CustomersModel
    {
        public string Customer { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// Defaults to Private, which is 0.
        /// </summary>
        public JuridicalEntity JuridicalEntity { get; set; }
        public string CodeSdi { get; set; }
        public string Pec { get; set; }
        public string FiscalCode { get; set; }
        public string VatNumber { get; set; }
        public string Province { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string Address { get; set; }
    }
}
