/*
 * Runs the Aruba invoice manager against an ArubaServer on a loopback port, with a new server for
 * each test, since xUnit builds the class once per test. The constructor binds a TcpListener to
 * port 0 and reads the port the system picked. It stops the listener and starts the server there,
 * with fixed credentials, account data and a fresh temporary folder. Both Aruba host variables are
 * set to that address, and Dispose stops the server and removes the folder. The tests cover
 * sign-in, token refresh counted through SignIns, user info and the upload of the invoice built by
 * InvoiceTests.BlankInvoice.
 */
using ArubaService;
using Server.ObraTra.InvoiceManagers;
using StandardHelper.Models.InvoiceManager.Aruba;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Aruba against the stand-in of its web services, started for each test.
    /// </summary>
    public class ArubaTests : IDisposable
    {
        private readonly ArubaServer _server;
        private readonly Aruba _aruba = new Aruba();

        public ArubaTests()
        {
            // Port 0 lets the system choose a free port; the listener is stopped right after so
            // that the server can bind the same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            _server = new ArubaServer(address + "/", "user", "secret") { VatCode = "01234567890", FiscalCode = "RSRLWX43Y41X667P", Pec = "user@pec.it", Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
            _server.Start();
            // Both variables get the same address. Environment variables are shared by the whole
            // process.
            Environment.SetEnvironmentVariable("ARUBA_HOSTAUTH", address);
            Environment.SetEnvironmentVariable("ARUBA_HOST", address);
        }

        public void Dispose()
        {
            _server.Dispose();
            // Directory.Delete throws on a missing folder, and a test that uploads nothing may
            // never create it.
            if (Directory.Exists(_server.Folder))
            {
                Directory.Delete(_server.Folder, true);
            }
        }

        [Fact]
        public void Authenticate_RightAndWrongPassword()
        {
            Assert.False(_aruba.Authenticate("user", "wrong"));
            Assert.True(_aruba.Authenticate("user", "secret"));
            Assert.NotEmpty(_aruba.AuthToken.AccessToken);
        }

        [Fact]
        public void RefreshToken_BeforeSignInRefreshedAndAfterExpiry()
        {
            // With no sign-in yet there is nothing to refresh, so this must fail.
            Assert.False(_aruba.RefreshToken());
            _aruba.Authenticate("user", "secret");
            string accessToken = _aruba.AuthToken.AccessToken;

            Assert.True(_aruba.RefreshToken());
            Assert.NotEqual(accessToken, _aruba.AuthToken.AccessToken);
            // A successful refresh replaces the access token without counting as a new sign-in.
            Assert.Equal(1, _server.SignIns);

            // The token of this refresh expires at once, so the next refresh signs in again.
            _server.TokenLifetime = TimeSpan.Zero;
            _aruba.RefreshToken();
            Assert.True(_aruba.RefreshToken());
            Assert.Equal(2, _server.SignIns);
        }

        [Fact]
        public void UserInfo_GivesTheAccount()
        {
            _aruba.Authenticate("user", "secret");

            Assert.True(_aruba.UserInfo(out ArubaUserInfoModel info));
            Assert.Equal(("user", "user@pec.it", "01234567890", "RSRLWX43Y41X667P"), (info.Username, info.Pec, info.VatCode, info.FiscalCode));
        }

        [Fact]
        public void UploadInvoice_StoresAnInvoiceAndRefusesWhatIsNone()
        {
            _aruba.Authenticate("user", "secret");
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml))
            {
                InvoiceTests.BlankInvoice().WriteXml(writer);
            }

            Assert.True(_aruba.UploadInvoice(xml.ToString(), out ArubaLoadResModel stored));
            // The stored name joins IdPaese "IT" and IdCodice "01234567890" from BlankInvoice's
            // IdTrasmittente, then adds "_00001" for the first upload.
            Assert.Equal("IT01234567890_00001.xml", stored.UploadFileName);
            // Reading the stored file back for "Caffè" checks that the non-ASCII text came through
            // the upload intact.
            Assert.Contains("Caffè", File.ReadAllText(Path.Combine(_server.Folder, stored.UploadFileName)));

            // Text that is not an invoice is refused, and the error code is filled in.
            Assert.False(_aruba.UploadInvoice("<html/>", out ArubaLoadResModel refused));
            Assert.NotEmpty(refused.ErrorCode);
        }
    }
}
