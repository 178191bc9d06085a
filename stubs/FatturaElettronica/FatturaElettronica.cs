// Stand-in for the FatturaPA object model library, which no registry here serves: the classes and
// members that the invoice managers use, read from and written to FatturaPA 1.2 XML. Properties
// stand in the schema's order; every child object and list is made by its constructor.
using FatturaElettronica.Common;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Header = FatturaElettronica.Ordinaria.FatturaElettronicaHeader.FatturaElettronicaHeader;
using Body = FatturaElettronica.Ordinaria.FatturaElettronicaBody.FatturaElettronicaBody;
using Pagamento = FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiPagamento.DatiPagamento;

namespace FatturaElettronica.Defaults
{
    public enum Instance
    {
        Privati,
        PubblicaAmministrazione
    }
}

namespace FatturaElettronica.Common
{
    /// <summary>
    /// An element of the invoice: its properties are its child elements, in order.
    /// </summary>
    public abstract class BaseClass
    {
        #region [ Methods ]

        /// <summary>
        /// The element of this object, or null when nothing in it is set.
        /// </summary>
        internal XElement ToXml(XName name)
        {
            XElement element = new XElement(name);
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                object value = property.GetValue(this);
                IEnumerable<object> items = value is string ? null : (value as System.Collections.IEnumerable)?.Cast<object>();
                foreach (object item in items ?? new[] { value })
                {
                    element.Add(item is BaseClass child ? child.ToXml(property.Name) : item == null ? null : new XElement(property.Name, format(item)));
                }
            }
            return element.HasElements ? element : null;
        }

        /// <summary>
        /// Sets the properties from the child elements of the element.
        /// </summary>
        internal void FromXml(XElement element)
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                Type type = property.PropertyType;
                Type itemType = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
                foreach (XElement child in element.Elements(property.Name))
                {
                    if (itemType != null)
                    {
                        ((System.Collections.IList)property.GetValue(this)).Add(parse(child, itemType));
                    }
                    else
                    {
                        property.SetValue(this, parse(child, type));
                    }
                }
            }
        }

        private static string format(object value)
        {
            return value is DateTime date ? date.ToString("yyyy-MM-dd") : value is decimal number ? number.ToString("0.00######", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object parse(XElement element, Type type)
        {
            if (typeof(BaseClass).IsAssignableFrom(type))
            {
                BaseClass item = (BaseClass)Activator.CreateInstance(type);
                item.FromXml(element);
                return item;
            }
            return Convert.ChangeType(element.Value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        #endregion [ Methods ]
    }

    public class IdFiscaleIVA : BaseClass
    {
        public string IdPaese { get; set; }
        public string IdCodice { get; set; }
    }

    public class Anagrafica : BaseClass
    {
        public string Denominazione { get; set; }
    }

    public class Sede : BaseClass
    {
        public string Indirizzo { get; set; }
        public string NumeroCivico { get; set; }
        public string CAP { get; set; }
        public string Comune { get; set; }
        public string Provincia { get; set; }
        public string Nazione { get; set; }
    }
}

namespace FatturaElettronica.Ordinaria
{
    /// <summary>
    /// A FatturaPA invoice.
    /// </summary>
    public class FatturaOrdinaria : BaseClass
    {
        #region [ properties ]

        public const string Namespace = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";

        public Header FatturaElettronicaHeader { get; set; } = new Header();
        public List<Body> FatturaElettronicaBody { get; set; } = new List<Body>();

        #endregion [ properties ]

        #region [ Methods ]

        /// <summary>
        /// A blank invoice of the kind, with one body.
        /// </summary>
        public static FatturaOrdinaria CreateInstance(Defaults.Instance instance)
        {
            FatturaOrdinaria invoice = new FatturaOrdinaria();
            invoice.FatturaElettronicaHeader.DatiTrasmissione.FormatoTrasmissione = instance == Defaults.Instance.PubblicaAmministrazione ? "FPA12" : "FPR12";
            invoice.FatturaElettronicaBody.Add(new Body());
            return invoice;
        }

        public void ReadXml(XmlReader reader)
        {
            FromXml(XElement.Load(reader));
        }

        public void WriteXml(XmlWriter writer)
        {
            XElement root = ToXml(XName.Get("FatturaElettronica", Namespace));
            root.Add(new XAttribute("versione", FatturaElettronicaHeader.DatiTrasmissione.FormatoTrasmissione), new XAttribute(XNamespace.Xmlns + "p", Namespace));
            root.WriteTo(writer);
        }

        #endregion [ Methods ]
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaHeader
{
    public class FatturaElettronicaHeader : BaseClass
    {
        public DatiTrasmissione DatiTrasmissione { get; set; } = new DatiTrasmissione();
        public CedentePrestatore CedentePrestatore { get; set; } = new CedentePrestatore();
        public CessionarioCommittente CessionarioCommittente { get; set; } = new CessionarioCommittente();
    }

    public class DatiTrasmissione : BaseClass
    {
        public IdFiscaleIVA IdTrasmittente { get; set; } = new IdFiscaleIVA();
        public string ProgressivoInvio { get; set; }
        public string FormatoTrasmissione { get; set; }
        public string CodiceDestinatario { get; set; }
        public string PECDestinatario { get; set; }
    }

    public class DatiAnagrafici : BaseClass
    {
        public IdFiscaleIVA IdFiscaleIVA { get; set; } = new IdFiscaleIVA();
        public string CodiceFiscale { get; set; }
        public Anagrafica Anagrafica { get; set; } = new Anagrafica();
        public string RegimeFiscale { get; set; }
    }

    public class CedentePrestatore : BaseClass
    {
        public DatiAnagrafici DatiAnagrafici { get; set; } = new DatiAnagrafici();
        public Sede Sede { get; set; } = new Sede();
    }

    public class CessionarioCommittente : CedentePrestatore
    {
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaBody
{
    public class FatturaElettronicaBody : BaseClass
    {
        public DatiGenerali.DatiGenerali DatiGenerali { get; set; } = new DatiGenerali.DatiGenerali();
        public DatiBeniServizi.DatiBeniServizi DatiBeniServizi { get; set; } = new DatiBeniServizi.DatiBeniServizi();
        public List<Pagamento> DatiPagamento { get; set; } = new List<Pagamento>();
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiGenerali
{
    public class DatiGenerali : BaseClass
    {
        public DatiGeneraliDocumento DatiGeneraliDocumento { get; set; } = new DatiGeneraliDocumento();
        public List<DatiDDT> DatiDDT { get; set; } = new List<DatiDDT>();
    }

    public class DatiGeneraliDocumento : BaseClass
    {
        public string TipoDocumento { get; set; }
        public string Divisa { get; set; }
        public DateTime? Data { get; set; }
        public string Numero { get; set; }
        public List<ScontoMaggiorazione> ScontoMaggiorazione { get; set; } = new List<ScontoMaggiorazione>();
        public decimal? ImportoTotaleDocumento { get; set; }
        public List<string> Causale { get; set; } = new List<string>();
    }

    public class ScontoMaggiorazione : BaseClass
    {
        public string Tipo { get; set; }
        public decimal? Importo { get; set; }
    }

    public class DatiDDT : BaseClass
    {
        public string NumeroDDT { get; set; }
        public DateTime? DataDDT { get; set; }
        public List<int> RiferimentoNumeroLinea { get; set; } = new List<int>();
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiBeniServizi
{
    public class DatiBeniServizi : BaseClass
    {
        public List<DettaglioLinee> DettaglioLinee { get; set; } = new List<DettaglioLinee>();
        public List<DatiRiepilogo> DatiRiepilogo { get; set; } = new List<DatiRiepilogo>();
    }

    public class DettaglioLinee : BaseClass
    {
        public int NumeroLinea { get; set; }
        public List<CodiceArticolo> CodiceArticolo { get; set; } = new List<CodiceArticolo>();
        public string Descrizione { get; set; }
        public decimal? Quantita { get; set; }
        public string UnitaMisura { get; set; }
        public decimal PrezzoUnitario { get; set; }
        public decimal PrezzoTotale { get; set; }
        public decimal AliquotaIVA { get; set; }
        public string Natura { get; set; }
        public List<AltriDatiGestionali> AltriDatiGestionali { get; set; } = new List<AltriDatiGestionali>();
    }

    public class CodiceArticolo : BaseClass
    {
        public string CodiceTipo { get; set; }
        public string CodiceValore { get; set; }
    }

    public class AltriDatiGestionali : BaseClass
    {
        public string TipoDato { get; set; }
        public string RiferimentoTesto { get; set; }
        public decimal? RiferimentoNumero { get; set; }
        public DateTime? RiferimentoData { get; set; }
    }

    public class DatiRiepilogo : BaseClass
    {
        public decimal AliquotaIVA { get; set; }
        public string Natura { get; set; }
        public decimal ImponibileImporto { get; set; }
        public decimal Imposta { get; set; }
        public string RiferimentoNormativo { get; set; }
    }
}

namespace FatturaElettronica.Ordinaria.FatturaElettronicaBody.DatiPagamento
{
    public class DatiPagamento : BaseClass
    {
        public string CondizioniPagamento { get; set; }
        public List<DettaglioPagamento> DettaglioPagamento { get; set; } = new List<DettaglioPagamento>();
    }

    public class DettaglioPagamento : BaseClass
    {
        public string ModalitaPagamento { get; set; }
        public decimal ImportoPagamento { get; set; }
        public string IBAN { get; set; }
    }
}
