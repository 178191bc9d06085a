/*
 * Tests how Aruba.CreateInvoice builds FatturaPA invoices, either blank for a kind or from a
 * DocumentsModel together with a ServerConfigModel, and the round trip through WriteXml and
 * Aruba.LoadFromXml. The TestDatabase fixture inserts the payment rows and the ticket source
 * documents 10 and 11 once for the class. The payment and ticket tests expect values that come
 * from those rows. The helpers build one Italian customer document and lines that default to 22%
 * VAT, quantity 1 and item code C1, so each test states only what it varies.
 */
using Common.Enum;
using Common.Model;
using FatturaElettronica.Defaults;
using FatturaElettronica.Ordinaria;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi;
using Server.ObraTra.InvoiceManagers;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// With IClassFixture, xUnit builds TestDatabase once before the first test of this class and
    /// shares it with every test here.
    /// </summary>
    public class InvoiceTests : IClassFixture<TestDatabase>
    {
        /// <summary>
        /// A blank public administration invoice with one line.
        /// </summary>
        public static FatturaOrdinaria BlankInvoice()
        {
            // ArubaTests also uploads this invoice and expects a file name built from the
            // IdTrasmittente values set below.
            FatturaOrdinaria invoice = Aruba.CreateInvoice(Instance.PubblicaAmministrazione);
            invoice.FatturaElettronicaHeader.DatiTrasmissione.IdTrasmittente.IdPaese = "IT";
            invoice.FatturaElettronicaHeader.DatiTrasmissione.IdTrasmittente.IdCodice = "01234567890";
            // PrezzoTotale 2.2 is Quantita 2 times PrezzoUnitario 1.1; all five values are checked
            // again after the XML round trip.
            invoice.FatturaElettronicaBody[0].DatiBeniServizi.DettaglioLinee.Add(new DettaglioLinee { NumeroLinea = 1, Descrizione = "Caffè", Quantita = 2, PrezzoUnitario = 1.1m, PrezzoTotale = 2.2m, AliquotaIVA = 22 });
            return invoice;
        }

        private static ServerConfigModel config(bool refTicketInLine = false)
        {
            // Forfettario is expected to come out as RegimeFiscale RF19, and this IBAN is expected
            // only for payment type 1. Only the TD24 ticket test passes true.
            return new ServerConfigModel { SocietyVatCode = "01234567890", SocietyCountry = "IT", SocietyName = "Bar Roma", SocietySdiFiscalFormat = SdiFiscalFormat.Forfettario, SocietyIBAN = "IT60X0542811101000000123456", FattElettRefTicketInLine = refTicketInLine };
        }

        private static DocumentsModel makeDocument(double total, params DocumentLinesModel[] lines)
        {
            CustomersModel customer = new CustomersModel { Customer = "Rossi Srl", Country = "IT", VatNumber = "09876543210", CodeSdi = "0000000", Pec = "rossi@pec.it" };
            // Total is given apart from the lines, so a test can set it to the line sum (17.70) or
            // to something else, such as 10.00 for a 12.20 line with a 2.20 discount.
            return new DocumentsModel { DocumentCode = "F-1", Date = new DateTime(2026, 1, 31), Total = total, PaymentTypeId = 1, Customer = customer, DocLinesModel = lines.ToList() };
        }

        private static DocumentLinesModel makeLine(DocumentLineType type, double totalLineVat, double vatValue = 0.22, double quantity = 1)
        {
            // TotalLineVat includes VAT and VatValue is a fraction. For 12.20 at 0.22 with
            // quantity 2, the invoice line gets PrezzoTotale 12.20 / 1.22 = 10, PrezzoUnitario 5
            // and AliquotaIVA 22.
            return new DocumentLinesModel { DocLineType = type, TotalLineVat = totalLineVat, VatValue = vatValue, Quantity = quantity, Description = "Caffè", ItemCode = "C1", UM = "PZ" };
        }

        private static FatturaElettronicaBody bodyOf(FatturaOrdinaria invoice)
        {
            // Assert.Single also fails when the invoice does not have exactly one body.
            return Assert.Single(invoice.FatturaElettronicaBody);
        }

        [Fact]
        public void Instance_IsSharedByEachManager()
        {
            // Each manager's Instance() gives back the same object on every call.
            Assert.Same(Aruba.Instance(), Aruba.Instance());
            Assert.Same(FattureInCloud.Instance(), FattureInCloud.Instance());
        }

        [Fact]
        public void BlankInvoice_WrittenWithWriteXml_LoadsFromXml()
        {
            // GetTempFileName creates an empty file, which XmlWriter.Create then overwrites.
            string path = Path.GetTempFileName();
            using (XmlWriter writer = XmlWriter.Create(path))
            {
                BlankInvoice().WriteXml(writer);
            }

            FatturaOrdinaria loaded = Aruba.LoadFromXml(path);
            File.Delete(path);

            Assert.Equal("FPA12", loaded.FatturaElettronicaHeader.DatiTrasmissione.FormatoTrasmissione);
            Assert.Equal("01234567890", loaded.FatturaElettronicaHeader.DatiTrasmissione.IdTrasmittente.IdCodice);
            DettaglioLinee line = Assert.Single(bodyOf(loaded).DatiBeniServizi.DettaglioLinee);
            Assert.Equal(("Caffè", 2m, 1.1m, 2.2m, 22m), (line.Descrizione, line.Quantita.Value, line.PrezzoUnitario, line.PrezzoTotale, line.AliquotaIVA));
        }

        [Fact]
        public void CreateInvoice_Document_GivesLinesVatSummaryTotalAndCausale()
        {
            // Traced: 12.20 at 22% with quantity 2 gives 10 taxable, unit price 5 and 2.2 tax;
            // 5.50 at 10% gives 5 and 0.5. The TextInfo line makes no detail line, but its
            // description follows Info in Causale. The total of 17.70 is 12.20 + 5.50.
            DocumentsModel document = makeDocument(17.70, makeLine(DocumentLineType.Prodotto, 12.20, quantity: 2), makeLine(DocumentLineType.Prodotto, 5.50, 0.10), makeLine(DocumentLineType.TextInfo, 0));
            document.Info = "Tavolo 4";

            FatturaOrdinaria invoice = Aruba.CreateInvoice(config(), document);

            // A private customer gives FPR12 and fills PECDestinatario from the customer's Pec.
            Assert.Equal(("FPR12", "rossi@pec.it", "RF19"), (invoice.FatturaElettronicaHeader.DatiTrasmissione.FormatoTrasmissione, invoice.FatturaElettronicaHeader.DatiTrasmissione.PECDestinatario, invoice.FatturaElettronicaHeader.CedentePrestatore.DatiAnagrafici.RegimeFiscale));
            var general = bodyOf(invoice).DatiGenerali.DatiGeneraliDocumento;
            Assert.Equal(("TD01", "F-1", 17.70m), (general.TipoDocumento, general.Numero, general.ImportoTotaleDocumento.Value));
            Assert.Equal(new[] { "Tavolo 4", "Caffè" }, general.Causale);
            Assert.Empty(general.ScontoMaggiorazione);
            Assert.Equal(new[] { (1, 5m, 10m, 22m, "C1"), (2, 5m, 5m, 10m, "C1") }, bodyOf(invoice).DatiBeniServizi.DettaglioLinee.Select(l => (l.NumeroLinea, l.PrezzoUnitario, l.PrezzoTotale, l.AliquotaIVA, l.CodiceArticolo[0].CodiceValore)));
            // Here there is one summary row for each rate, 22% and then 10%, in the same order as
            // the lines.
            Assert.Equal(new[] { (22m, 10m, 2.2m), (10m, 5m, 0.5m) }, bodyOf(invoice).DatiBeniServizi.DatiRiepilogo.Select(r => (r.AliquotaIVA, r.ImponibileImporto, r.Imposta)));
        }

        /// <summary>
        /// Type 1 points to method 1 (FattElettPaymentType 5, one rate) and gives TP02 and MP05
        /// with the society IBAN. Type 2 points to method 2 (type 1, three rates) and gives TP01
        /// and MP01 with no IBAN. Type 99 has no row, which gives TP02 and no method.
        /// </summary>
        [Theory]
        [InlineData(1, "TP02", "MP05", "IT60X0542811101000000123456")]
        [InlineData(2, "TP01", "MP01", null)]
        [InlineData(99, "TP02", null, null)]
        public void CreateInvoice_Payment_FromPaymentTypeAndMethod(int paymentTypeId, string condizioni, string modalita, string iban)
        {
            DocumentsModel document = makeDocument(12.20, makeLine(DocumentLineType.Prodotto, 12.20));
            document.PaymentTypeId = paymentTypeId;

            var payment = Assert.Single(bodyOf(Aruba.CreateInvoice(config(), document)).DatiPagamento);

            Assert.Equal(condizioni, payment.CondizioniPagamento);
            Assert.Equal((modalita, iban, 12.20m), (payment.DettaglioPagamento[0].ModalitaPagamento, payment.DettaglioPagamento[0].IBAN, payment.DettaglioPagamento[0].ImportoPagamento));
        }

        [Theory]
        [InlineData("09876543210", "TD04")]
        [InlineData("01234567890", "TD27")]
        public void CreateInvoice_NegativeTotalOrSocietyVatNumber_GivesItsKind(string vatNumber, string tipoDocumento)
        {
            // A negative total with another customer's VAT number gives TD04, and the customer VAT
            // equal to the society's 01234567890 gives TD27. ImportoTotaleDocumento becomes the
            // positive 12.20, while the payment amount keeps the minus sign.
            DocumentsModel document = makeDocument(-12.20, makeLine(DocumentLineType.Prodotto, -12.20));
            document.Customer.VatNumber = vatNumber;

            FatturaElettronicaBody body = bodyOf(Aruba.CreateInvoice(config(), document));

            Assert.Equal((tipoDocumento, 12.20m), (body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento, body.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento.Value));
            Assert.Equal(-12.20m, body.DatiPagamento[0].DettaglioPagamento[0].ImportoPagamento);
        }

        [Fact]
        public void CreateInvoice_TicketLines_GiveTD24WithSourceDocumentsAndTicketReferences()
        {
            // The ticket amounts 3.42 and 5.50 equal the Total of documents 10 and 11 inserted by
            // TestDatabase.
            DocumentLinesModel ticket10 = makeLine(DocumentLineType.Ticket, 3.42), ticket11 = makeLine(DocumentLineType.Ticket, 5.50);
            ticket10.DocumentRef = new DocumentsModel { ID = 10 };
            ticket11.DocumentRef = new DocumentsModel { ID = 11 };

            FatturaElettronicaBody body = bodyOf(Aruba.CreateInvoice(config(true), makeDocument(8.92, ticket10, ticket11)));

            Assert.Equal("TD24", body.DatiGenerali.DatiGeneraliDocumento.TipoDocumento);
            Assert.Equal(new[] { ("R-10", new DateTime(2026, 1, 5), "1,2"), ("R-11", new DateTime(2026, 1, 6), "3") }, body.DatiGenerali.DatiDDT.Select(d => (d.NumeroDDT, d.DataDDT.Value, string.Join(",", d.RiferimentoNumeroLinea))));
            Assert.Equal(new[] { "Caffè", "Acqua", "Pane" }, body.DatiBeniServizi.DettaglioLinee.Select(l => l.Descrizione));
            var reference = Assert.Single(body.DatiBeniServizi.DettaglioLinee[0].AltriDatiGestionali);
            // These come from the Info of the Caffè row in TestDatabase, whose '|'-separated parts
            // give TipoDato, the date and the text. The text is followed by the last part "7-0",
            // and its leading 7 is RiferimentoNumero.
            Assert.Equal(("~T~", "002-190301H000444-000442-7-0", 7m, new DateTime(2026, 1, 5)), (reference.TipoDato, reference.RiferimentoTesto, reference.RiferimentoNumero.Value, reference.RiferimentoData.Value));
            // Acqua's row has a null Info, so its line gets no reference.
            Assert.Empty(body.DatiBeniServizi.DettaglioLinee[1].AltriDatiGestionali);
        }

        [Fact]
        public void CreateInvoice_PACustomer_GivesFPA12WithoutPec()
        {
            DocumentsModel document = makeDocument(12.20, makeLine(DocumentLineType.Prodotto, 12.20));
            // A six-character CodeSdi is used as CodiceDestinatario.
            document.Customer.JuridicalEntity = JuridicalEntity.PA;
            document.Customer.CodeSdi = "UFABCD";

            var transmission = Aruba.CreateInvoice(config(), document).FatturaElettronicaHeader.DatiTrasmissione;

            // The customer keeps a Pec from makeDocument, yet a PA customer gets FPA12 with
            // PECDestinatario left null.
            Assert.Equal(("FPA12", "UFABCD", null), (transmission.FormatoTrasmissione, transmission.CodiceDestinatario, transmission.PECDestinatario));
        }

        [Fact]
        public void CreateInvoice_ExportCustomer_GivesN32AtZeroRate()
        {
            // The lines of a ticket's source document (Pane, 5.50 at 10%) are exported too.
            DocumentLinesModel ticket = makeLine(DocumentLineType.Ticket, 5.50);
            ticket.DocumentRef = new DocumentsModel { ID = 11 };
            DocumentsModel document = makeDocument(17.70, makeLine(DocumentLineType.Prodotto, 12.20), ticket);
            // This Country value is expected to give "DE" both for Nazione and for the VAT
            // IdPaese.
            document.Customer.Country = "0vat_de";

            FatturaOrdinaria invoice = Aruba.CreateInvoice(config(), document);

            Assert.Equal(("DE", "DE"), (invoice.FatturaElettronicaHeader.CessionarioCommittente.Sede.Nazione, invoice.FatturaElettronicaHeader.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdPaese));
            // At nature N3.2 the rate is 0, and the whole VAT-inclusive amount becomes
            // PrezzoTotale: 12.20, not the 10 of the domestic case.
            Assert.Equal(new[] { ("N3.2", 0m, 12.20m), ("N3.2", 0m, 5.50m) }, bodyOf(invoice).DatiBeniServizi.DettaglioLinee.Select(l => (l.Natura, l.AliquotaIVA, l.PrezzoTotale)));
            DatiRiepilogo summary = Assert.Single(bodyOf(invoice).DatiBeniServizi.DatiRiepilogo);
            // The two lines merge into one 0% summary row: 12.20 + 5.50 = 17.70 taxable, with no
            // tax.
            Assert.Equal(("N3.2", 0m, 17.70m, 0m), (summary.Natura, summary.AliquotaIVA, summary.ImponibileImporto, summary.Imposta));
        }

        [Theory]
        [InlineData(10.00, DocumentLineType.Sconto, 2.20, "SC", 2.20)]
        [InlineData(12.20, DocumentLineType.Arrotondamento, 0.02, "MG", 0.02)]
        public void CreateInvoice_RoundingAndDiscountLines_GiveScontoMaggiorazione(double total, DocumentLineType type, double amount, string tipo, double importo)
        {
            // A Sconto line of 2.20 on a total of 10.00 gives SC 2.20, and an Arrotondamento of
            // 0.02 on a total of 12.20 gives MG 0.02. Neither becomes a detail line.
            FatturaElettronicaBody body = bodyOf(Aruba.CreateInvoice(config(), makeDocument(total, makeLine(DocumentLineType.Prodotto, 12.20), makeLine(type, amount))));

            Assert.Single(body.DatiBeniServizi.DettaglioLinee);
            var adjustment = Assert.Single(body.DatiGenerali.DatiGeneraliDocumento.ScontoMaggiorazione);
            Assert.Equal((tipo, (decimal)importo), (adjustment.Tipo, adjustment.Importo.Value));
        }
    }
}
