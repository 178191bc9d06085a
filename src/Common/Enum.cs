/*
 * Enumerations shared by the server and by documents, with two attributes that link the FatturaPA
 * enums to their XML codes. Each FattElettPaymentType member carries an MP code and a flag that
 * says whether the society's IBAN goes with it, and EnumHelper reads both by reflection. Each
 * SdiFiscalFormat member carries an RF code. Stored numbers depend on member order:
 * PaymentMethods.FattElettPaymentType keeps a FattElettPaymentType as an int, and
 * DocumentLines.DocLineType keeps a DocumentLineType, so reordering members changes what stored
 * rows mean.
 */
namespace Common.Enum
{
    #region [ Server ]

    /// <summary>
    /// Server functions, each registered under one of these.
    /// </summary>
    public enum Functions
    {
        InvoiceManager
    }

    /// <summary>
    /// Kinds of message a server function can subscribe to.
    /// </summary>
    public enum MsgType
    {
        LastDoing
    }

    #endregion [ Server ]

    #region [ Documents ]

    /// <summary>
    /// Juridical entity of a customer.
    /// </summary>
    public enum JuridicalEntity
    {
        /// <summary>
        /// Private is 0, so it is the default for a customer that sets no entity, such as the
        /// example's Rossi Srl.
        /// </summary>
        Private,
        PA
    }

    /// <summary>
    /// Type of a document line; 0 means no type.
    /// </summary>
    public enum DocumentLineType
    {
        /// <summary>
        /// Starting at 1 keeps 0 free for no type, and the following members count on from there:
        /// ProdottoInSconto is 2 and Ticket is 9.
        /// </summary>
        Prodotto = 1,
        ProdottoInSconto,
        TitoloTavolo,
        DepositIn,
        FondoCassa,
        Sconto,
        Arrotondamento,
        TextInfo,
        Ticket
    }

    #endregion [ Documents ]

    #region [ Fattura Elettronica ]

    /// <summary>
    /// FatturaPA payment methods (ModalitaPagamento).
    /// </summary>
    public enum FattElettPaymentType
    {
        /// <summary>
        /// None is 0 and has no attribute, so GetFattElettPaymentTypeAttribute gives null for it
        /// and HasIban gives false; ToEnumOrNull maps a stored 0 to None rather than to null,
        /// because 0 is defined.
        /// </summary>
        None,
        [FattElettPaymentType("MP01")] Contanti,
        [FattElettPaymentType("MP02")] Assegno,
        [FattElettPaymentType("MP03")] AssegnoCircolare,
        [FattElettPaymentType("MP04")] ContantiPressoTesoreria,
        /// <summary>
        /// Bonifico is 5, which is the number the example seeds into PaymentMethods; its true flag
        /// sends the IBAN along with it.
        /// </summary>
        [FattElettPaymentType("MP05", true)] Bonifico,
        [FattElettPaymentType("MP06")] VagliaCambiario,
        [FattElettPaymentType("MP07", true)] BollettinoBancario,
        [FattElettPaymentType("MP08")] CartaDiPagamento,
        [FattElettPaymentType("MP09", true)] RID,
        [FattElettPaymentType("MP10", true)] RIDUtenze,
        [FattElettPaymentType("MP11", true)] RIDVeloce,
        [FattElettPaymentType("MP12", true)] RIBA,
        [FattElettPaymentType("MP13", true)] MAV,
        [FattElettPaymentType("MP14")] QuietanzaErario,
        [FattElettPaymentType("MP15")] Giroconto,
        [FattElettPaymentType("MP16", true)] DomiciliazioneBancaria,
        [FattElettPaymentType("MP17")] DomiciliazionePostale,
        [FattElettPaymentType("MP18")] BollettinoPostale,
        [FattElettPaymentType("MP19", true)] SEPADirectDebit,
        [FattElettPaymentType("MP20", true)] SEPADirectDebitCORE,
        [FattElettPaymentType("MP21", true)] SEPADirectDebitB2B,
        [FattElettPaymentType("MP22")] TrattenutaSuSomme,
        [FattElettPaymentType("MP23")] PagoPA
    }

    /// <summary>
    /// XML code of a payment method, and whether the society's IBAN goes with it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FattElettPaymentTypeAttribute : Attribute
    {
        /// <summary>
        /// hasIban defaults to false, so only the 11 members that pass true carry the IBAN: MP05,
        /// MP07, MP09 to MP13, MP16 and MP19 to MP21.
        /// </summary>
        public FattElettPaymentTypeAttribute(string xmlCode, bool hasIban = false)
        {
            XMLCode = xmlCode;
            HasIban = hasIban;
        }

        public string XMLCode { get; }

        public bool HasIban { get; }
    }

    /// <summary>
    /// FatturaPA fiscal regimes (RegimeFiscale) of the society.
    /// </summary>
    public enum SdiFiscalFormat
    {
        /// <summary>
        /// Ordinario is 0, so a ServerConfigModel that never sets a regime gets RF01; no member
        /// carries RF03.
        /// </summary>
        [RegimeFiscaleDescriptor("RF01")] Ordinario,
        [RegimeFiscaleDescriptor("RF02")] ContribuentiMinimi,
        [RegimeFiscaleDescriptor("RF04")] Agricoltura,
        [RegimeFiscaleDescriptor("RF05")] SaliTabacchi,
        [RegimeFiscaleDescriptor("RF06")] Fiammiferi,
        [RegimeFiscaleDescriptor("RF07")] Editoria,
        [RegimeFiscaleDescriptor("RF08")] Telefonia,
        [RegimeFiscaleDescriptor("RF09")] DocumentiTrasporto,
        [RegimeFiscaleDescriptor("RF10")] Intrattenimenti,
        [RegimeFiscaleDescriptor("RF11")] AgenzieViaggi,
        [RegimeFiscaleDescriptor("RF12")] Agriturismo,
        [RegimeFiscaleDescriptor("RF13")] VenditeDomicilio,
        [RegimeFiscaleDescriptor("RF14")] BeniUsati,
        [RegimeFiscaleDescriptor("RF15")] VenditeAsta,
        [RegimeFiscaleDescriptor("RF16")] IvaCassaPA,
        [RegimeFiscaleDescriptor("RF17")] IvaCassa,
        [RegimeFiscaleDescriptor("RF18")] Altro,
        [RegimeFiscaleDescriptor("RF19")] Forfettario
    }

    /// <summary>
    /// RegimeFiscale code of a fiscal regime.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class RegimeFiscaleDescriptorAttribute : Attribute
    {
        public RegimeFiscaleDescriptorAttribute(string codiceRegimeFiscale)
        {
            CodiceRegimeFiscale = codiceRegimeFiscale;
        }

        public string CodiceRegimeFiscale { get; }
    }

    #endregion [ Fattura Elettronica ]
}
