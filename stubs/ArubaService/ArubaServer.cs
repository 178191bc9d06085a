// Stand-in for Aruba's e-invoicing web services, on one local address: sign-in and token refresh
// (/auth/signin), the account's data (/auth/userInfo) and the upload of FatturaPA invoices
// (/services/invoice/upload), for the one account given at its start.
// Usage: ArubaService <address> <username> <password> [vatCode] [fiscalCode] [pec] [token seconds] [folder]
using ArubaService;

ArubaServer server = new ArubaServer(args[0], args[1], args[2])
{
    VatCode = args.ElementAtOrDefault(3),
    FiscalCode = args.ElementAtOrDefault(4),
    Pec = args.ElementAtOrDefault(5),
    TokenLifetime = TimeSpan.FromSeconds(int.Parse(args.ElementAtOrDefault(6) ?? "1800")),
    Folder = args.ElementAtOrDefault(7) ?? "uploads"
};
server.Start();
Console.WriteLine($"Aruba stand-in listening on {args[0]}, uploads in {Path.GetFullPath(server.Folder)}");
Thread.Sleep(Timeout.Infinite);

namespace ArubaService
{
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Web;
    using System.Xml.Linq;

    /// <summary>
    /// The services on an HttpListener; requests are answered one at a time.
    /// </summary>
    public class ArubaServer : IDisposable
    {
        #region [ properties ]

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _username;
        private readonly string _password;
        private readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private int _uploads;

        public string VatCode { get; set; }
        public string FiscalCode { get; set; }
        public string Pec { get; set; }
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Where uploaded invoices are stored.
        /// </summary>
        public string Folder { get; set; } = "uploads";

        /// <summary>
        /// Sign-ins with username and password so far.
        /// </summary>
        public int SignIns { get; private set; }

        #endregion [ properties ]

        #region [ Constructors ]

        /// <param name="address">The address to listen on, such as http://127.0.0.1:8080/.</param>
        public ArubaServer(string address, string username, string password)
        {
            _listener.Prefixes.Add(address);
            _username = username;
            _password = password;
        }

        #endregion [ Constructors ]

        #region [ Methods ]

        public void Start()
        {
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        handle(_listener.GetContext());
                    }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                    {
                    }
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            string authorization = context.Request.Headers["Authorization"] ?? "";
            bool authorized = authorization.StartsWith("Bearer ") && _accessTokens.TryGetValue(authorization.Substring(7), out DateTime expires) && DateTime.UtcNow < expires;

            (int status, Dictionary<string, object> answer) = path switch
            {
                "/auth/signin" => signIn(HttpUtility.ParseQueryString(body)),
                "/auth/userInfo" when authorized => (200, new Dictionary<string, object> { ["username"] = _username, ["pec"] = Pec, ["vatCode"] = VatCode, ["fiscalCode"] = FiscalCode }),
                "/services/invoice/upload" when authorized => upload(JsonDocument.Parse(body).RootElement.GetProperty("dataFile").GetString()),
                "/auth/userInfo" or "/services/invoice/upload" => error(401, "invalid_token", "The access token is missing, unknown or expired."),
                _ => error(404, "not_found", "No such service.")
            };

            Console.WriteLine($"{context.Request.HttpMethod} {path} {status}");
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, Dictionary<string, object>) signIn(System.Collections.Specialized.NameValueCollection form)
        {
            if (form["grant_type"] == "password" && form["username"] == _username && form["password"] == _password)
            {
                SignIns++;
            }
            else if (form["grant_type"] != "refresh_token" || !_refreshTokens.Remove(form["refresh_token"] ?? ""))
            {
                return error(400, "invalid_grant", "The user name, password or refresh token is wrong.");
            }

            string accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            string refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            DateTime expires = DateTime.UtcNow + TokenLifetime;
            _accessTokens[accessToken] = expires;
            _refreshTokens.Add(refreshToken);
            return (200, new Dictionary<string, object>
            {
                ["access_token"] = accessToken,
                ["token_type"] = "bearer",
                ["expires_in"] = (int)TokenLifetime.TotalSeconds,
                ["refresh_token"] = refreshToken,
                [".expires"] = expires.ToString("R")
            });
        }

        /// <summary>
        /// Stores a FatturaPA invoice as the transmitter's country and code and a running number.
        /// </summary>
        private (int, Dictionary<string, object>) upload(string dataFile)
        {
            XElement invoice = null;
            byte[] bytes = null;
            try
            {
                bytes = Convert.FromBase64String(dataFile);
                invoice = XDocument.Parse(Encoding.UTF8.GetString(bytes)).Root;
            }
            catch (Exception ex) when (ex is FormatException || ex is System.Xml.XmlException)
            {
            }

            if (invoice?.Name != XName.Get("FatturaElettronica", "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2"))
            {
                return (200, new Dictionary<string, object> { ["errorCode"] = "0001", ["errorDescription"] = "The file is no FatturaPA 1.2 invoice." });
            }

            XElement transmitter = invoice.Element("FatturaElettronicaHeader")?.Element("DatiTrasmissione")?.Element("IdTrasmittente");
            string name = $"{transmitter?.Element("IdPaese")?.Value}{transmitter?.Element("IdCodice")?.Value}_{++_uploads:D5}.xml";
            Directory.CreateDirectory(Folder);
            // An accepted invoice is only written to Folder in this stub, whereas Aruba's upload
            // service goes on to send it to the SdI.
            File.WriteAllBytes(Path.Combine(Folder, name), bytes);
            return (200, new Dictionary<string, object> { ["errorCode"] = null, ["errorDescription"] = null, ["uploadFileName"] = name });
        }

        private static (int, Dictionary<string, object>) error(int status, string error, string description)
        {
            return (status, new Dictionary<string, object> { ["error"] = error, ["error_description"] = description });
        }

        #endregion [ Methods ]
    }
}
