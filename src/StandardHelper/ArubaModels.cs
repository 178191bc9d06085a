/*
 * JSON shapes of the Aruba services' answers, bound by Newtonsoft.Json through their JsonProperty
 * names: sign-in tokens, sign-in errors, account data and upload results. Fields missing from an
 * answer leave their properties null.
 */
using Newtonsoft.Json;

namespace StandardHelper.Models.InvoiceManager.Aruba
{
    /// <summary>
    /// Tokens of a sign-in.
    /// </summary>
    public class ArubaAuthModel
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// The leading dot is part of the JSON field name.
        /// </summary>
        [JsonProperty(".expires")]
        public DateTime Expires { get; set; }
    }

    /// <summary>
    /// An error of the sign-in service.
    /// </summary>
    public class ArubaAuthErrorModel
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
    }

    /// <summary>
    /// The account's data.
    /// </summary>
    public class ArubaUserInfoModel
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("pec")]
        public string Pec { get; set; }

        [JsonProperty("vatCode")]
        public string VatCode { get; set; }

        [JsonProperty("fiscalCode")]
        public string FiscalCode { get; set; }
    }

    /// <summary>
    /// The answer to an upload.
    /// </summary>
    public class ArubaLoadResModel
    {
        /// <summary>
        /// The stub service sends null on success and "0001" for a file that is not a FatturaPA 1.2
        /// invoice.
        /// </summary>
        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        [JsonProperty("errorDescription")]
        public string ErrorDescription { get; set; }

        [JsonProperty("uploadFileName")]
        public string UploadFileName { get; set; }
    }
}
