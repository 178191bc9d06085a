/*
 * Builds FatturaPA invoices from the program's documents and exchanges data with Aruba's
 * e-invoicing web services. One object holds the access token and the credentials. Authenticate
 * fills them, and RefreshToken renews the token or signs in again. UserInfo and UploadInvoice send
 * the token as a bearer header, so Authenticate must succeed before either is called. The static
 * CreateInvoice overload that takes a server configuration turns a DocumentsModel into a
 * FatturaOrdinaria. It fills the header, runs each document line through createLineInvoice (which
 * adds net and gross amounts per VAT rate into two shared dictionaries), then builds the per-rate
 * summary, a rounding adjustment and payment data taken from the PaymentTypes table.
 */
using Common.Enum;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using DbManager;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using FatturaElettronica.Common;
using FatturaElettronica.Defaults;
using FatturaElettronica.Ordinaria;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiGenerali;
using FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiPagamento;
using FatturaElettronica.Ordinaria.FatturaElettronicaHeader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandardHelper.Models.InvoiceManager.Aruba;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace Server.ObraTra.InvoiceManagers
{
    /// <summary>
    /// Implements IInvoiceManager over HttpWebRequest. The token and the stored credentials are
    /// plain instance fields with no locking, so one object's calls share one token.
    /// </summary>
    public class Aruba : IInvoiceManager
    {
        #region [ properties ]

        /// <summary>
        /// Both host properties read their environment variable on every access and fall back to
        /// the fixed default when it is unset, so changing the variable affects the next request
        /// without a restart.
        /// </summary>
        private static string HOSTAUTH => Environment.GetEnvironmentVariable("ARUBA_HOSTAUTH") ?? "https://auth.fatturazioneelettronica.aruba.it";
        private static string HOST => Environment.GetEnvironmentVariable("ARUBA_HOST") ?? "https://ws.fatturazioneelettronica.aruba.it";
        /// <summary>
        /// Lock object guarding only the lazy creation inside Instance().
        /// </summary>
        private static readonly object _syncRoot = new object();
        private static Aruba _instance = null;
        /// <summary>
        /// Kept by Authenticate so RefreshToken can sign in again once the token has expired.
        /// </summary>
        private string _username;
        private string _password;

        #endregion [ properties ]

        #region [ Gets ]

        /// <summary>
        /// Double-checked lazy creation: the outer null test avoids taking the lock once the object
        /// exists, and the inner test stops two threads that both saw null from each creating one.
        /// </summary>
        public static Aruba Instance()
        {
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new Aruba();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Set only by Authenticate or RefreshToken. Until one of them succeeds it is null, and
        /// UserInfo and UploadInvoice then fail inside their try and return false.
        /// </summary>
        public ArubaAuthModel AuthToken { get; private set; }

        #endregion [ Gets ]

        #region [ Constructors ]

        /// <summary>
        /// Public, so objects created here are separate from the one returned by Instance() and
        /// carry their own token.
        /// </summary>
        public Aruba()
        {
        }

        #endregion [ Constructors ]

        #region [ Methods ]

        /// <summary>
        /// Authenticates with Aruba Business services.
        /// </summary>
        /// <param name="username">Username.</param>
        /// <param name="password">Password.</param>
        /// <returns>True if the authentication is successfully done. False otherwise.</returns>
        public bool Authenticate(string username, string password)
        {
            try
            {
                // The credentials are stored before the request is sent, so they are kept even
                // when sign-in fails. A later RefreshToken can reuse them only after some sign-in
                // has set AuthToken.
                _username = username;
                _password = password;

                // Password-grant sign-in sent as a form-encoded POST.
                HttpWebRequest httpWebRequest = WebRequest.CreateHttp($"{HOSTAUTH}/auth/signin");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
                Stream requestStream = httpWebRequest.GetRequestStream();

                // Each value is URL-encoded so that characters such as '&' or '=' in the password
                // cannot split or add form fields.
                string postData = $"username={WebUtility.UrlEncode(_username)}&password={WebUtility.UrlEncode(_password)}&grant_type=password";
                byte[] postBytes = Encoding.UTF8.GetBytes(postData);
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();

                // HttpWebRequest raises WebException for error HTTP statuses, so such failures are
                // usually logged by the catch below and turn into false.
                HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        // Replaces the whole token model, including the refresh token and expiry
                        // that RefreshToken reads.
                        AuthToken = JsonConvert.DeserializeObject<ArubaAuthModel>(streamReader.ReadToEnd());
                    }
                    else
                    {
                        ArubaAuthErrorModel arubaAuthErrorModel = JsonConvert.DeserializeObject<ArubaAuthErrorModel>(streamReader.ReadToEnd());
                        Logger.Error(arubaAuthErrorModel.Error + " => " + arubaAuthErrorModel.ErrorDescription);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Refresh Aruba token.
        /// </summary>
        /// <returns>True if the token is successfully refreshed. False otherwise.</returns>
        public bool RefreshToken()
        {
            try
            {
                // Without a prior successful sign-in there is no refresh token and no stored
                // credentials to fall back on.
                if (AuthToken == null)
                {
                    return false;
                }

                // Expires is converted to local time so it can be compared with DateTime.Now. An
                // expired token is not refreshed; a full sign-in with the stored credentials
                // replaces it.
                if (DateTime.Now >= AuthToken.Expires.ToLocalTime())
                {
                    return Authenticate(_username, _password);
                }

                // The refresh uses the same sign-in endpoint, with only the grant type changed.
                HttpWebRequest httpWebRequest = WebRequest.CreateHttp($"{HOSTAUTH}/auth/signin");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
                Stream requestStream = httpWebRequest.GetRequestStream();

                // A successful response replaces AuthToken, so the next refresh uses the newly
                // issued refresh token.
                string postData = $"grant_type=refresh_token&refresh_token={WebUtility.UrlEncode(AuthToken.RefreshToken)}";
                byte[] postBytes = Encoding.UTF8.GetBytes(postData);
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();

                HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        AuthToken = JsonConvert.DeserializeObject<ArubaAuthModel>(streamReader.ReadToEnd());
                    }
                    else
                    {
                        ArubaAuthErrorModel arubaAuthErrorModel = JsonConvert.DeserializeObject<ArubaAuthErrorModel>(streamReader.ReadToEnd());
                        Logger.Error(arubaAuthErrorModel.Error + " => " + arubaAuthErrorModel.ErrorDescription);

                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Retrieves information about the account.
        /// </summary>
        /// <param name="arubaUserInfo">Aruba user info result.</param>
        /// <returns>True if the user information is successfully retrieved. False otherwise.</returns>
        public bool UserInfo(out ArubaUserInfoModel arubaUserInfo)
        {
            // Set to null first so every failure path, including exceptions, returns a null result
            // with false.
            arubaUserInfo = null;
            try
            {
                HttpWebRequest httpWebRequest = WebRequest.CreateHttp($"{HOSTAUTH}/auth/userInfo");
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
                // Needs a prior successful Authenticate. A null AuthToken throws here and is
                // caught, logged and turned into false.
                httpWebRequest.Headers.Add("Authorization", "Bearer " + AuthToken.AccessToken);
                HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        arubaUserInfo = JsonConvert.DeserializeObject<ArubaUserInfoModel>(streamReader.ReadToEnd());
                    }
                    else
                    {
                        ArubaAuthErrorModel arubaAuthErrorModel = JsonConvert.DeserializeObject<ArubaAuthErrorModel>(streamReader.ReadToEnd());
                        Logger.Error(arubaAuthErrorModel.Error + " => " + arubaAuthErrorModel.ErrorDescription);

                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Sends the invoice according to FatturaPA specifications.
        /// </summary>
        /// <param name="xmlContent">Xml Content.</param>
        /// <param name="resModel">Application model.</param>
        /// <returns>True if the invoice is successfully sent. False otherwise.</returns>
        public bool UploadInvoice(string xmlContent, out ArubaLoadResModel resModel)
        {
            // Stays null on exceptions. When a response is parsed but reports an error, resModel
            // is still returned so the caller can read the error fields.
            resModel = null;
            try
            {
                HttpWebRequest httpWebRequest = WebRequest.CreateHttp($"{HOST}/services/invoice/upload");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json;charset=UTF-8";
                httpWebRequest.Accept = "application/json";
                httpWebRequest.Headers.Add("Authorization", "Bearer " + AuthToken.AccessToken);
                Stream requestStream = httpWebRequest.GetRequestStream();

                dynamic uploadRequest = new JObject();
                // The XML text is turned into UTF-8 bytes and then base64, so the invoice travels
                // as a single JSON string field.
                uploadRequest.dataFile = Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlContent));
                // The credential, domain and sender VAT fields are sent empty, and skipExtraSchema
                // is sent as false.
                uploadRequest.credential = "";
                uploadRequest.domain = "";
                uploadRequest.senderPIVA = "";
                uploadRequest.skipExtraSchema = false;

                byte[] postBytes = Encoding.UTF8.GetBytes(uploadRequest.ToString());
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();

                HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    resModel = JsonConvert.DeserializeObject<ArubaLoadResModel>(streamReader.ReadToEnd());
                    // Success needs both a parsed body and an empty ErrorCode. A response without
                    // an error code counts as accepted whatever else it contains.
                    return resModel != null && string.IsNullOrEmpty(resModel.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates an invoice.
        /// </summary>
        /// <param name="instance">Instance kind.</param>
        /// <returns>An instance of Fattura Ordinaria.</returns>
        public static FatturaOrdinaria CreateInvoice(Instance instance = FatturaElettronica.Defaults.Instance.Privati)
        {
            // Creates an empty invoice of the given kind, private by default, with no header or
            // body data filled in.
            return FatturaOrdinaria.CreateInstance(instance);
        }

        /// <summary>
        /// Loads a FatturaOrdinaria from a xml file.
        /// </summary>
        /// <param name="filePath">Path to file.</param>
        /// <returns>FatturaOrdinaria</returns>
        public static FatturaOrdinaria LoadFromXml(string filePath)
        {
            // Whitespace, comments and processing instructions are skipped by the reader. Parse or
            // I/O errors are not caught and reach the caller.
            FatturaOrdinaria fatturaOrdinaria = new FatturaOrdinaria();
            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };

            using (XmlReader xmlReader = XmlReader.Create(filePath, xmlReaderSettings))
            {
                fatturaOrdinaria.ReadXml(xmlReader);
            }

            return fatturaOrdinaria;
        }

        /// <summary>
        /// Create an invoice according to given parameters.
        /// </summary>
        /// <param name="serverConfig">Server configuration.</param>
        /// <param name="documentsModel">The documents.</param>
        /// <param name="instance">Instance kind.</param>
        /// <returns>An instance of Fattura Ordinaria.</returns>
        public static FatturaOrdinaria CreateInvoice(ServerConfigModel serverConfig, DocumentsModel documentsModel, Instance instance = FatturaElettronica.Defaults.Instance.Privati)
        {
            Logger.Info("S");
            IDbDocuments dbDocuments;
            // The document repository is fetched once and used only to load the source documents
            // of ticket lines.
            DbManager.DbManager.Instance<IDbDocuments>(out dbDocuments);

            // The customer country may carry a "0VAT_" prefix marking an export customer. For
            // example "0vat_de" is upper-cased to "0VAT_DE", extraIT becomes true and country
            // becomes "DE". That value is used for both the VAT id country and the customer
            // address.
            bool extraIT = false;
            string country = documentsModel.Customer.Country.ToUpper();
            if (country.StartsWith("0VAT_"))
            {
                extraIT = true;
                country = country.Replace("0VAT_", "");
            }
            // Invoices for the public administration use the public administration instance.
            if (documentsModel.Customer.JuridicalEntity == JuridicalEntity.PA)
            {
                instance = FatturaElettronica.Defaults.Instance.PubblicaAmministrazione;
            }
            // The instance kind is chosen before creation. A PA customer overrides whatever the
            // caller passed.
            var invoice = FatturaOrdinaria.CreateInstance(instance);
            FatturaElettronicaHeader header = new FatturaElettronicaHeader();

            #region [ Dati Trasmissione ]

            // The transmitter id is the company's own VAT code and country from the server
            // configuration.
            header.DatiTrasmissione.IdTrasmittente.IdCodice = serverConfig.SocietyVatCode;
            header.DatiTrasmissione.IdTrasmittente.IdPaese = serverConfig.SocietyCountry;

            // Both branches send the customer's SDI code. Only non-PA customers also get the PEC
            // address, and the transmission format differs between the two.
            if (documentsModel.Customer.JuridicalEntity == JuridicalEntity.PA)
            {
                header.DatiTrasmissione.CodiceDestinatario = documentsModel.Customer.CodeSdi;
                header.DatiTrasmissione.FormatoTrasmissione = "FPA12";
            }
            else
            {
                header.DatiTrasmissione.CodiceDestinatario = documentsModel.Customer.CodeSdi;
                header.DatiTrasmissione.FormatoTrasmissione = "FPR12";
                header.DatiTrasmissione.PECDestinatario = documentsModel.Customer.Pec;
            }

            // The sending sequence number is always "0".
            header.DatiTrasmissione.ProgressivoInvio = "0";

            #endregion [ Dati Trasmissione END]

            #region [ Cedente Prestatore ]

            header.CedentePrestatore.DatiAnagrafici.IdFiscaleIVA.IdCodice = serverConfig.SocietyVatCode;
            header.CedentePrestatore.DatiAnagrafici.IdFiscaleIVA.IdPaese = serverConfig.SocietyCountry;
            header.CedentePrestatore.DatiAnagrafici.Anagrafica.Denominazione = serverConfig.SocietyName;
            // The fiscal regime code comes from an attribute on the configured enum value. If the
            // value has no such attribute, the ?. leaves RegimeFiscale null.
            header.CedentePrestatore.DatiAnagrafici.RegimeFiscale = EnumHelper.GetAttribute<RegimeFiscaleDescriptorAttribute>(serverConfig.SocietySdiFiscalFormat)?.CodiceRegimeFiscale;
            header.CedentePrestatore.Sede.Nazione = serverConfig.SocietyCountry;
            header.CedentePrestatore.Sede.Provincia = serverConfig.SocietyProvince;
            header.CedentePrestatore.Sede.Comune = serverConfig.SocietyCity;
            header.CedentePrestatore.Sede.CAP = serverConfig.SocietyPostalCode;
            header.CedentePrestatore.Sede.Indirizzo = serverConfig.SocietyAddress;
            header.CedentePrestatore.Sede.NumeroCivico = serverConfig.SocietyAddressNo;

            #endregion [ Cedente Prestatore END ]

            #region [ Cessionario Committente ]

            header.CessionarioCommittente.DatiAnagrafici.CodiceFiscale = documentsModel.Customer.FiscalCode;

            // VatNumber must not be null because Trim is called on it. The fiscal VAT id block is
            // filled only when a VAT number is present; otherwise only the fiscal code identifies
            // the customer.
            if (!documentsModel.Customer.VatNumber.Trim().IsNullOrEmpties())
            {
                header.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdCodice = documentsModel.Customer.VatNumber;
                header.CessionarioCommittente.DatiAnagrafici.IdFiscaleIVA.IdPaese = country;
            }
            header.CessionarioCommittente.DatiAnagrafici.Anagrafica.Denominazione = documentsModel.Customer.Customer;

            header.CessionarioCommittente.Sede.Nazione = country;
            header.CessionarioCommittente.Sede.Provincia = documentsModel.Customer.Province;
            header.CessionarioCommittente.Sede.Comune = documentsModel.Customer.City;
            header.CessionarioCommittente.Sede.CAP = documentsModel.Customer.PostalCode;
            header.CessionarioCommittente.Sede.Indirizzo = documentsModel.Customer.Address;

            #endregion [ Cessionario Committente END ]

            invoice.FatturaElettronicaHeader = header;
            invoice.FatturaElettronicaBody = new List<FatturaElettronicaBody>();
            FatturaElettronicaBody fatturaElettronicaBody = new FatturaElettronicaBody();

            #region [ Dati Generali ]

            // The document number is the DocumentCode converted to text.
            fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.Numero = documentsModel.DocumentCode.ToString();
            fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.Data = documentsModel.Date;

            // The order of these checks matters. A customer whose VAT number equals the company's
            // own gets its code even with a negative total. A negative total wins over an
            // all-ticket document. Because All is true on an empty list, a non-negative document
            // with no lines takes the ticket branch.
            if (documentsModel.Customer.VatNumber == serverConfig.SocietyVatCode)
            {
                fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.TipoDocumento = "TD27";
            }
            else if (documentsModel.Total < 0)
            {
                fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.TipoDocumento = "TD04";
            }
            else if (documentsModel.DocLinesModel.All(w => w.DocLineType == DocumentLineType.Ticket))
            {
                fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.TipoDocumento = "TD24";
                // The DDT list is created only in this branch, and ticket lines below add one
                // entry per referenced document to it.
                fatturaElettronicaBody.DatiGenerali.DatiDDT = new List<DatiDDT>();
            }
            else
            {
                fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.TipoDocumento = "TD01";
            }

            fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.Divisa = "EUR";
            // Collects the document Info first and then each TextInfo line's description, in line
            // order. It is assigned to Causale only if it ends up non-empty.
            List<string> causali = new List<string>();

            if (!documentsModel.Info.IsNullOrEmpties())
            {
                causali.Add(documentsModel.Info);
            }

            List<DettaglioLinee> dettaglioLinee = new List<DettaglioLinee>();
            // Advances only when a line is actually produced, so NumeroLinea values run 1, 2, 3
            // with no gaps even when lines are skipped or expanded.
            int lineCounter = 1;
            DettaglioLinee dettaglioLinea = null;

            // Keyed by VAT rate as a fraction rounded to 2 places (0.22 for 22%). vatSummary
            // accumulates net amounts and totalVatSummary gross amounts. createLineInvoice always
            // adds a key to both together.
            Dictionary<decimal, decimal> vatSummary = new Dictionary<decimal, decimal>();
            Dictionary<decimal, decimal> totalVatSummary = new Dictionary<decimal, decimal>();
            // Sum of rounding and discount lines. It is used only if the computed totals already
            // match the document total; otherwise it is replaced below.
            double roundingLine = 0;

            foreach (var docLine in documentsModel.DocLinesModel)
            {
                // Reset per document line so a value from the previous iteration is never reused.
                dettaglioLinea = null;

                if (extraIT)
                {
                    // Export customers: the gross amount becomes the net amount and the VAT rate
                    // is zeroed, so every line falls under key 0; the source lines of tickets below
                    // get the same. This changes the caller's line objects in place.
                    docLine.TotalLineNoVat = docLine.TotalLineVat;
                    docLine.VatValue = 0;
                }

                if (docLine.DocLineType == DocumentLineType.Ticket)
                {
                    // A ticket line is replaced by the lines of the document it references. Each
                    // produced line's number goes into that document's DDT entry, so the invoice
                    // lists the source lines rather than the ticket line itself.
                    DocumentsModel sourceDocument = dbDocuments.GetDocument(docLine.DocumentRef.ID, true);
                    DatiDDT datiDDT = new DatiDDT()
                    {
                        DataDDT = sourceDocument.Date,
                        NumeroDDT = sourceDocument.DocumentCode,
                        RiferimentoNumeroLinea = new List<int>()
                    };

                    foreach (var sourceDocLine in sourceDocument.DocLinesModel)
                    {
                        // Source lines are loaded fresh from the database, so the export
                        // conversion has to be applied to them as well.
                        if (extraIT)
                        {
                            sourceDocLine.TotalLineNoVat = sourceDocLine.TotalLineVat;
                            sourceDocLine.VatValue = 0;
                        }

                        // The current lineCounter is passed in and incremented here only when a
                        // line comes back, keeping numbering shared between ticket and ordinary
                        // lines.
                        dettaglioLinea = createLineInvoice(lineCounter, sourceDocLine, vatSummary, totalVatSummary, serverConfig.FattElettRefTicketInLine, extraIT);
                        if (dettaglioLinea != null)
                        {
                            dettaglioLinee.Add(dettaglioLinea);
                            datiDDT.RiferimentoNumeroLinea.Add(dettaglioLinea.NumeroLinea);
                            lineCounter++;
                        }
                    }
                    fatturaElettronicaBody.DatiGenerali.DatiDDT.Add(datiDDT);
                }
                else if (docLine.DocLineType == DocumentLineType.TextInfo)
                {
                    // TextInfo lines produce no invoice line and only add their description to the
                    // reason texts.
                    causali.Add(docLine.Description);
                }
                else if (docLine.DocLineType == DocumentLineType.Arrotondamento || (docLine.DocLineType == DocumentLineType.Sconto && documentsModel.Total > 0))
                {
                    // Rounding lines, and discount lines on a positive document, are kept out of
                    // the line details and the VAT summary; their gross amount only feeds the
                    // document-level adjustment.
                    roundingLine += docLine.TotalLineVat;
                }
                else
                {
                    // Every other line type goes through createLineInvoice, which may return null
                    // for types it does not map.
                    dettaglioLinea = createLineInvoice(lineCounter, docLine, vatSummary, totalVatSummary, serverConfig.FattElettRefTicketInLine, extraIT);

                    if (dettaglioLinea != null)
                    {
                        dettaglioLinee.Add(dettaglioLinea);
                        lineCounter++;
                    }
                }
            }
            if (causali.Count > 0)
            {
                fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.Causale = causali;
            }

            #endregion [ Dati Generali END ]

            #region [ Dati Beni Servizi ]

            // The line list is assigned before the body is added to the invoice. Both are
            // references, so the summary and payment data set afterwards still end up in the
            // invoice.
            fatturaElettronicaBody.DatiBeniServizi.DettaglioLinee = dettaglioLinee;
            invoice.FatturaElettronicaBody.Add(fatturaElettronicaBody);

            #region [ Dati Riepilogo ]

            var datiRiepilogo = new List<DatiRiepilogo>();

            // One summary row per VAT key. Keys come from the lines in first-seen order of the
            // dictionary.
            foreach (var kvp in vatSummary)
            {
                // Always present, because createLineInvoice adds each key to both dictionaries
                // together.
                decimal totalVat = totalVatSummary[kvp.Key];
                // The net amount is rounded once, to 2 places: rounding to 3 first would turn
                // 10.0051 into 10.005 and then 10.00 under decimal's to-even rounding.
                decimal total = System.Math.Round(kvp.Value, 2);

                DatiRiepilogo rateSummary = new DatiRiepilogo()
                {
                    AliquotaIVA = System.Math.Round(kvp.Key * 100, 2),
                    ImponibileImporto = total,
                    Imposta = System.Math.Round(totalVat - total, 2),
                    Natura = kvp.Key == 0 ? "N2.2" : null,
                    RiferimentoNormativo = kvp.Key == 0 ? "Non soggette - altri casi" : null
                };
                // For export documents every row carries the export nature code, replacing the
                // zero-rate code set above.
                if (extraIT)
                {
                    rateSummary.Natura = "N3.2";
                }

                datiRiepilogo.Add(rateSummary);
            }
            fatturaElettronicaBody.DatiBeniServizi.DatiRiepilogo = datiRiepilogo;

            // The document total is the sum of gross amounts across all rates, stored as an
            // absolute value so credit documents still show a positive total.
            decimal totalVatSums = totalVatSummary.Select(s => s.Value).Sum();
            fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.ImportoTotaleDocumento = System.Math.Abs(System.Math.Round(totalVatSums, 2));

            // When the rounded document total and the rounded gross sum differ, the difference
            // replaces the accumulated rounding. Example: Total 100.00 and gross sum 99.98 give
            // roundingLine 0.02.
            if (System.Math.Abs(System.Math.Round((decimal)documentsModel.Total, 2)) != System.Math.Abs(System.Math.Round(totalVatSums, 2)))
            {
                roundingLine = System.Math.Round(System.Math.Abs(documentsModel.Total) - (double)System.Math.Abs(totalVatSums), 2);
            }

            // A positive difference is added as an "MG" entry and a negative one as "SC", always
            // with the absolute amount. For 0.02 this is MG 0.02.
            if (roundingLine != 0)
            {
                fatturaElettronicaBody.DatiGenerali.DatiGeneraliDocumento.ScontoMaggiorazione.Add(new ScontoMaggiorazione()
                {
                    Importo = (decimal)System.Math.Abs(roundingLine),
                    Tipo = roundingLine < 0 ? "SC" : "MG"
                });
            }

            #endregion [ Dati Riepilogo END ]

            #endregion [ Dati Beni Servizi END ]

            #region [ Dati Pagamento ]

            // The payment type is read first because it decides both the payment method code and
            // whether the company IBAN is attached.
            FattElettPaymentType fattElettPaymentType = getFattElettPaymentType(documentsModel);
            string modalitaPagamento = getModalitaPagamento(fattElettPaymentType);

            // A single payment block with one detail is always added, covering the whole document.
            fatturaElettronicaBody.DatiPagamento.Add(new DatiPagamento()
            {
                CondizioniPagamento = getCondizioniPagamento(documentsModel),
                DettaglioPagamento = new List<DettaglioPagamento>{
                            new DettaglioPagamento{
                                // Unlike ImportoTotaleDocumento, this keeps the sign of the
                                // document total.
                                ImportoPagamento = System.Math.Round((decimal)documentsModel.Total, 2),
                                ModalitaPagamento = modalitaPagamento,
                                IBAN = EnumHelper.HasIban(fattElettPaymentType) ? serverConfig.SocietyIBAN : null,
                            }
                        }
            });

            #endregion [ Dati Pagamento END ]

            return invoice;
        }

        /// <summary>
        /// Retrieve condizioni pagamento.
        /// </summary>
        /// <param name="documentsModel">Documents model.</param>
        /// <returns>A valid string for CondizioniPagamento.</returns>
        private static string getCondizioniPagamento(DocumentsModel documentsModel)
        {
            // Looks up how many instalments the document's payment type has. A missing row gives
            // FirstOrDefault's 0, which is treated like a single instalment.
            int numberRates = 1;
            using (var dbContext = new DatabaseEntities(true, 600))
            {
                numberRates = dbContext.PaymentTypes
                    .AsNoTracking()
                    .Where(w => w.ID == documentsModel.PaymentTypeId)
                    .Select(s => s.NumberRates)
                    .FirstOrDefault();
            }

            // One instalment or fewer gives "TP02"; more than one gives "TP01".
            if (numberRates <= 1)
            {
                return "TP02";
            }

            return "TP01";
        }

        /// <summary>
        /// Retrieves modalita pagamento.
        /// </summary>
        /// <param name="fattElettPaymentType">The fattElettPaymentType.</param>
        /// <returns>A valid string for ModalitaPagamento.</returns>
        private static string getModalitaPagamento(FattElettPaymentType fattElettPaymentType)
        {
            try
            {
                // The method code is the XMLCode of the enum value's attribute. Any failure, such
                // as a value without that attribute, is logged and leaves ModalitaPagamento null.
                return EnumHelper.GetFattElettPaymentTypeAttribute(fattElettPaymentType).XMLCode;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Retrieves the correct payment type.
        /// </summary>
        /// <param name="documentsModel">Document model.</param>
        /// <returns>Fatt Elett Payment.</returns>
        private static FattElettPaymentType getFattElettPaymentType(DocumentsModel documentsModel)
        {
            try
            {
                // Reads the nullable electronic-invoice payment type through the payment type's
                // linked payment method.
                int? paymentType = null;
                using (var dbContext = new DatabaseEntities(true, 600))
                {
                    paymentType = dbContext.PaymentTypes
                        .AsNoTracking()
                        .Where(w => w.ID == documentsModel.PaymentTypeId)
                        .Select(s => s.PaymentMethods1.FattElettPaymentType)
                        .FirstOrDefault();
                }

                // A null value or one that does not map to the enum becomes the enum's default
                // value through GetValueOrDefault. Only exceptions yield FattElettPaymentType.None
                // explicitly.
                return paymentType.ToEnumOrNull<FattElettPaymentType>().GetValueOrDefault();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return FattElettPaymentType.None;
            }
        }

        /// <summary>
        /// Creates a document line.
        /// </summary>
        /// <param name="lineCounter">Line counter.</param>
        /// <param name="docLine">Document lines</param>
        /// <param name="vatSummary">Vat summary.</param>
        /// <param name="totalVatSummary">Total vat summary.</param>
        /// <param name="insertRefTicket">Do you want to insert connection with ticket?</param>
        /// <param name="extraIT">Is an export document?</param>
        /// <returns>Dettaglio linea.</returns>
        private static DettaglioLinee createLineInvoice(int lineCounter, DocumentLinesModel docLine, Dictionary<decimal, decimal> vatSummary, Dictionary<decimal, decimal> totalVatSummary, bool insertRefTicket, bool extraIT)
        {
            try
            {
                // Line type 0 and TextInfo lines produce no detail line and leave the VAT
                // dictionaries untouched.
                if (docLine.DocLineType == 0)
                {
                    return null;
                }
                if (docLine.DocLineType == DocumentLineType.TextInfo)
                {
                    return null;
                }

                // The key is added to both dictionaries before the line type is checked. A type
                // matching none of the branches below therefore still leaves a summary row with
                // zero amounts.
                decimal vatKey = System.Math.Round((decimal)docLine.VatValue, 2);
                if (!vatSummary.ContainsKey(vatKey))
                {
                    vatSummary.Add(vatKey, 0);
                }

                if (!totalVatSummary.ContainsKey(vatKey))
                {
                    totalVatSummary.Add(vatKey, 0);
                }

                // Net unit price from the gross total: 12.20 / 2 / 1.22 = 5.0000. It is made
                // absolute, so discount and deposit lines show positive prices. A zero Quantity
                // makes the double division infinite or NaN, and the decimal cast then throws.
                decimal priceNoVat = System.Math.Abs(System.Math.Round((decimal)(docLine.TotalLineVat / docLine.Quantity / (1 + docLine.VatValue)), 4));
                DettaglioLinee line = null;

                // Products add to the rate totals: with 12.20 gross at 0.22, the net 10 and the
                // gross 12.20 are added. PrezzoTotale is then round(5.0000 * 2, 2) = 10.00.
                if (docLine.DocLineType == DocumentLineType.Prodotto || docLine.DocLineType == DocumentLineType.ProdottoInSconto)
                {
                    vatSummary[vatKey] = vatSummary[vatKey] + ((decimal)docLine.TotalLineVat / (decimal)(1 + docLine.VatValue));
                    totalVatSummary[vatKey] = totalVatSummary[vatKey] + (decimal)docLine.TotalLineVat;

                    line = new DettaglioLinee()
                    {
                        NumeroLinea = lineCounter,
                        CodiceArticolo = (docLine.VatValue != 0 ? new List<CodiceArticolo>() { new CodiceArticolo() { CodiceTipo = "CodiceInterno", CodiceValore = docLine.ItemCode } } : new List<CodiceArticolo>()),
                        AliquotaIVA = System.Math.Round((decimal)(docLine.VatValue) * 100, 2),
                        Descrizione = docLine.Description,
                        Quantita = System.Math.Round((decimal)docLine.Quantity, 3),
                        UnitaMisura = (docLine.VatValue == 0 ? "NR" : docLine.UM.ToString()),
                        PrezzoTotale = System.Math.Round(priceNoVat * (decimal)docLine.Quantity, 2),
                        PrezzoUnitario = priceNoVat,
                        Natura = docLine.VatValue == 0 ? "N2.2" : null
                    };
                }
                else if (docLine.DocLineType == DocumentLineType.TitoloTavolo)
                {
                    // Table-title lines count toward the totals like products but never carry an
                    // article code, and they always use the "NR" unit.
                    vatSummary[vatKey] = vatSummary[vatKey] + ((decimal)docLine.TotalLineVat / (decimal)(1 + docLine.VatValue));
                    totalVatSummary[vatKey] = totalVatSummary[vatKey] + (decimal)docLine.TotalLineVat;
                    line = new DettaglioLinee()
                    {
                        NumeroLinea = lineCounter,
                        AliquotaIVA = System.Math.Round((decimal)(docLine.VatValue) * 100, 2),
                        Descrizione = docLine.Description,
                        Quantita = System.Math.Round((decimal)docLine.Quantity, 3),
                        UnitaMisura = "NR",
                        PrezzoTotale = System.Math.Round(priceNoVat * (decimal)docLine.Quantity, 2),
                        PrezzoUnitario = priceNoVat,
                        Natura = docLine.VatValue == 0 ? "N2.2" : null
                    };
                }
                else if (docLine.DocLineType == DocumentLineType.DepositIn || docLine.DocLineType == DocumentLineType.FondoCassa || docLine.DocLineType == DocumentLineType.Sconto)
                {
                    // Deposits, cash-fund and discount lines reduce the rate totals, while their
                    // detail line still shows positive absolute prices. Discounts reach here from
                    // ticket source lines, or from documents whose total is not positive.
                    vatSummary[vatKey] = vatSummary[vatKey] - ((decimal)docLine.TotalLineVat / (decimal)(1 + docLine.VatValue));
                    totalVatSummary[vatKey] = totalVatSummary[vatKey] - (decimal)docLine.TotalLineVat;

                    line = new DettaglioLinee()
                    {
                        NumeroLinea = lineCounter,
                        CodiceArticolo = new List<CodiceArticolo>() { new CodiceArticolo() { CodiceTipo = "CodiceInterno", CodiceValore = docLine.ItemCode } },
                        AliquotaIVA = System.Math.Round((decimal)(docLine.VatValue) * 100, 2),
                        Descrizione = docLine.Description,
                        Quantita = System.Math.Round((decimal)docLine.Quantity, 3),
                        UnitaMisura = docLine.UM.ToString(),
                        PrezzoTotale = System.Math.Round(priceNoVat * (decimal)docLine.Quantity, 2),
                        PrezzoUnitario = priceNoVat
                    };
                }

                // A ticket reference is added only when the configuration asks for it, a line was
                // built and Info is present. Only Prodotto and Sconto lines qualify, not
                // ProdottoInSconto.
                if (insertRefTicket && line != null && docLine.Info != null)
                {
                    if (docLine.DocLineType == DocumentLineType.Prodotto || docLine.DocLineType == DocumentLineType.Sconto)
                    {
                        var info = docLine.Info.Split('|');

                        /*
                         0 => ~TypeSize~
                         1 => yyyy-MM-dd
                         2 => 002-190301H000444-000442
                         3 => id(001-validation).id(-refund)
                         */
                        if (info.Length >= 4)
                        {
                            // Only the first '-'-separated part of the fourth field is used as the
                            // number. For a fourth field of "15-3", RiferimentoNumero is 15 and
                            // RiferimentoTesto is the third field followed by "-15-3".
                            var refIdTickets = info[3].Split('-');

                            if (int.TryParse(refIdTickets[0], out int refIDTicket))
                            {
                                if (refIDTicket > 0)
                                {
                                    line.AltriDatiGestionali.Add(new AltriDatiGestionali()
                                    {
                                        TipoDato = info[0],
                                        RiferimentoData = DateTime.Parse(info[1]),
                                        RiferimentoTesto = info[2] + "-" + info[3],
                                        RiferimentoNumero = refIDTicket
                                    });
                                }
                            }
                        }
                    }
                }
                // Export lines are forced to a 0 rate with the export nature code after building.
                // This overrides any zero-rate nature set by the branches above.
                if (extraIT && line != null)
                {
                    line.Natura = "N3.2";
                    line.AliquotaIVA = 0;
                }

                return line;
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown rather than handled. CreateInvoice has no catch, so they
                // reach its caller.
                throw ex;
            }
        }

        #endregion [ Methods ]
    }
}
