// Every invoice job of Aruba from start to end, on the database stand-in and against Aruba's
// services at ARUBA_HOSTAUTH and ARUBA_HOST. Usage: Aruba <username> <password>
using Common.Enum;
using Common.Model;
using Database;
using FatturaElettronica.Ordinaria;
using Server.ObraTra.InvoiceManagers;
using StandardHelper.Models.InvoiceManager.Aruba;
using System.Data.Entity;
using System.Xml;

// Starting from a new file on each run keeps the rows inserted below, all with ID 1, as the only
// rows.
File.Delete("example.db");
SqliteConfiguration database = new SqliteConfiguration(Path.GetFullPath("example.db"));
DbConfiguration.SetConfiguration(database);
database.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
// Seeds the chain that a ticket line relies on: document 1 (R-1) uses payment type 1, whose
// payment method 1 stores Bonifico as 5.
database.Execute("INSERT INTO PaymentMethods (ID, FattElettPaymentType) VALUES ($0, $1)", 1, (int)FattElettPaymentType.Bonifico);
database.Execute("INSERT INTO PaymentTypes (ID, NumberRates, PaymentMethods) VALUES ($0, $1, $2)", 1, 1, 1);
database.Execute("INSERT INTO Documents (ID, DocumentCode, Date, Total, PaymentTypeId) VALUES ($0, $1, $2, $3, $4)", 1, "R-1", DateTime.Today, 1.22, 1);
// One line of R-1: 1 net at 22% VAT gives 1.22, the document's total.
database.Execute("INSERT INTO DocumentLines (DocumentId, DocLineType, Description, ItemCode, Quantity, UM, VatValue, TotalLineVat, TotalLineNoVat) VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8)",
    1, (int)DocumentLineType.Prodotto, "Caffè", "C1", 1, "PZ", 0.22, 1.22, 1);

Aruba aruba = Aruba.Instance();
// Both messages are built before step checks the result. A failed call exits with code 1, so the
// later calls run only after a successful sign-in.
step(aruba.Authenticate(args[0], args[1]), "Signed in as " + args[0], "Sign-in failed");
// The null-conditional reads keep the message from throwing while it is built when UserInfo fails
// and leaves account null.
step(aruba.UserInfo(out ArubaUserInfoModel account), $"Account: {account?.Username}, VAT {account?.VatCode}, fiscal code {account?.FiscalCode}, PEC {account?.Pec}", "UserInfo failed");

// SocietySdiFiscalFormat stays at its default Ordinario (RF01), and FattElettRefTicketInLine stays
// false.
ServerConfigModel serverConfig = new ServerConfigModel { SocietyVatCode = account.VatCode, SocietyCountry = "IT", SocietyName = "Bar Roma", SocietyProvince = "RM", SocietyCity = "Roma", SocietyPostalCode = "00184", SocietyAddress = "Via Cavour", SocietyAddressNo = "1", SocietyIBAN = "IT60X0542811101000000123456" };
// The ticket line names R-1 only by ID 1, the document seeded above; its 1.22 plus the cake's
// 12.20 gives the 13.42 total.
DocumentsModel document = new DocumentsModel
{
    DocumentCode = "F-1",
    Date = DateTime.Today,
    Total = 13.42,
    PaymentTypeId = 1,
    Customer = new CustomersModel { Customer = "Rossi Srl", Country = "IT", VatNumber = "09876543210", CodeSdi = "0000000", Province = "MI", City = "Milano", PostalCode = "20121", Address = "Via Dante 2" },
    DocLinesModel =
    {
        new DocumentLinesModel { DocLineType = DocumentLineType.Prodotto, Description = "Torta", ItemCode = "T1", Quantity = 1, UM = "PZ", VatValue = 0.22, TotalLineVat = 12.20 },
        new DocumentLinesModel { DocLineType = DocumentLineType.Ticket, DocumentRef = new DocumentsModel { ID = 1 } }
    }
};
// Disposing the writer flushes and closes invoice.xml before the upload reads it back.
using (XmlWriter writer = XmlWriter.Create("invoice.xml", new XmlWriterSettings { Indent = true }))
{
    Aruba.CreateInvoice(serverConfig, document).WriteXml(writer);
}
Console.WriteLine("Invoice written to invoice.xml");

step(aruba.UploadInvoice(File.ReadAllText("invoice.xml"), out ArubaLoadResModel result), "Uploaded as " + result?.UploadFileName, "Upload failed: " + result?.ErrorDescription);
FatturaOrdinaria loaded = Aruba.LoadFromXml("invoice.xml");
Console.WriteLine($"Read back: number {loaded.FatturaElettronicaBody[0].DatiGenerali.DatiGeneraliDocumento.Numero}, total {loaded.FatturaElettronicaBody[0].DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento}");
step(aruba.RefreshToken(), "Token refreshed", "Token refresh failed");

static void step(bool done, string success, string failure)
{
    if (!done)
    {
        Console.Error.WriteLine(failure);
        Environment.Exit(1);
    }
    Console.WriteLine(success);
}
