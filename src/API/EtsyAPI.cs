/*
 * Talks to the Etsy v3 Open API for one shop: GetNewToken trades the refresh token in taikhoan for
 * a new access token and keeps the parsed reply in jNewToken, and the other methods read that
 * token to list receipts, fetch one receipt, look up a listing image URL or post shipment
 * tracking. GetNewToken has to run before the others, because each of them reads jNewToken without
 * a null check; when the reply lacks access_token they return an empty result instead of calling
 * the API. All HTTP goes through libRequest with no proxy, and replies are parsed with
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OrderSupport.Models;
using System;
using System.Collections.Generic;

namespace OrderSupport.API
{
    /// <summary>
    /// Shape of a token endpoint reply; the methods below parse that reply into a JObject instead
    /// of this class.
    /// </summary>
    public class clsEtsyAuth
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        /// <summary>
        /// Lifetime of the access token in seconds, as OAuth 2.0 token replies give it.
        /// </summary>
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
    }

    public class EtsyAPI
    {
        /// <summary>
        /// The code reads the "client_id", "shop_id" and "refresh_token" properties from this object.
        /// </summary>
        public JObject taikhoan;
        /// <summary>
        /// Parsed reply of the last GetNewToken call; it stays null until that call and holds
        /// whatever JSON the endpoint returned, with or without access_token.
        /// </summary>
        public JObject jNewToken;

        /// <summary>
        /// Reset to an empty clsEtsyReceipts at the start of each GetListReceipts call, so a call
        /// skipped for lack of a token leaves an empty list instead of the previous one.
        /// </summary>
        public clsEtsyReceipts receipts;

        public EtsyAPI()
        {
        }

        public string GetNewToken()
        {
            List<clsHeader> headers = new List<clsHeader>();
            clsHeader header = new clsHeader();
            header.key = "Content-Type";
            header.value = "application/x-www-form-urlencoded";
            headers.Add(header);

            string url = "https://api.etsy.com/v3/public/oauth/token";
            // Form body for the OAuth 2.0 refresh_token grant, built from client_id and
            // refresh_token in taikhoan; only the Content-Type header is sent, with no bearer
            // token.
            string data = string.Format("grant_type=refresh_token&client_id={0}&refresh_token={1}", taikhoan["client_id"], taikhoan["refresh_token"]);
            string res = libRequest.PostFormData(url, data, headers, null);
            jNewToken = JsonConvert.DeserializeObject<JObject>(res);
            // Returns the raw reply text, while jNewToken keeps the parsed form that the other
            // methods read.
            return res;
        }

        public void GetListReceipts()
        {
            receipts = new clsEtsyReceipts();
            // Without an access token no request is sent and the empty list created above is kept.
            if (!jNewToken.ContainsKey("access_token"))
                return;

            List<clsHeader> headers = new List<clsHeader>();
            clsHeader header = new clsHeader();
            header.key = "x-api-key";
            // Each call below sends the same pair: client_id as x-api-key and the access token as
            // a Bearer Authorization header.
            header.value = taikhoan["client_id"].ToString();
            headers.Add(header);

            clsHeader header2 = new clsHeader();
            header2.key = "Authorization";
            header2.value = string.Format("Bearer {0}", jNewToken["access_token"]);
            headers.Add(header2);

            string url = string.Format("https://openapi.etsy.com/v3/application/shops/{0}/receipts", taikhoan["shop_id"]);
            string res = libRequest.Get(url, "", headers, null);
            // No query parameters are sent, so the list holds whatever the endpoint returns by
            // default.
            receipts = JsonConvert.DeserializeObject<clsEtsyReceipts>(res);
        }

        /// <summary>
        /// Fetches one receipt by id; when no token is held it returns a new empty clsEtsyReceipt.
        /// </summary>
        public clsEtsyReceipt GetListReceipt(string receipt_id)
        {
            clsEtsyReceipt receipt = new clsEtsyReceipt();

            if (!jNewToken.ContainsKey("access_token"))
                return receipt;

            List<clsHeader> headers = new List<clsHeader>();
            clsHeader header = new clsHeader();
            header.key = "x-api-key";
            header.value = taikhoan["client_id"].ToString();
            headers.Add(header);

            clsHeader header2 = new clsHeader();
            header2.key = "Authorization";
            header2.value = string.Format("Bearer {0}", jNewToken["access_token"]);
            headers.Add(header2);

            string url = string.Format("https://openapi.etsy.com/v3/application/shops/{0}/receipts/{1}", taikhoan["shop_id"], receipt_id);
            string res = libRequest.Get(url, "", headers, null);
            receipt = JsonConvert.DeserializeObject<clsEtsyReceipt>(res);
            return receipt;
        }

        public string GetImage(string listing_id, string listing_image_id)
        {
            if (!jNewToken.ContainsKey("access_token"))
                return "";

            List<clsHeader> headers = new List<clsHeader>();
            clsHeader header = new clsHeader();
            header.key = "x-api-key";
            header.value = taikhoan["client_id"].ToString();
            headers.Add(header);

            clsHeader header2 = new clsHeader();
            header2.key = "Authorization";
            header2.value = string.Format("Bearer {0}", jNewToken["access_token"]);
            headers.Add(header2);

            // listing_id and listing_image_id are joined into the path exactly as given, with no
            // encoding.
            string url = "https://openapi.etsy.com/v3/application/listings/" + listing_id + "/images/" + listing_image_id;
            string res = libRequest.Get(url, "", headers, null);
            JObject j = JsonConvert.DeserializeObject<JObject>(res);

            // An empty body parses to null, and both that and an error object give an empty
            // string, the same result as having no token.
            if (j == null)
                return "";
            if (j.ContainsKey("error"))
                return "";

            // Returns the url_fullxfull field of the image record as text.
            return j["url_fullxfull"].ToString();
        }

        /// <summary>
        /// Posts tracking for one order and returns the raw reply text, or an empty string when no
        /// token is held; order supplies order_number as the receipt id in the path, and
        /// tracking_id and tracking_company as form fields.
        /// </summary>
        public string createReceiptShipment(JObject order)
        {
            if (!jNewToken.ContainsKey("access_token"))
                return "";

            List<clsHeader> headers = new List<clsHeader>();
            clsHeader header = new clsHeader();
            header.key = "Content-Type";
            header.value = "application/x-www-form-urlencoded";
            headers.Add(header);

            clsHeader header1 = new clsHeader();
            header1.key = "x-api-key";
            header1.value = taikhoan["client_id"].ToString();
            headers.Add(header1);

            clsHeader header2 = new clsHeader();
            header2.key = "Authorization";
            header2.value = string.Format("Bearer {0}", jNewToken["access_token"]);
            headers.Add(header2);

            string url = string.Format("https://openapi.etsy.com/v3/application/shops/{0}/receipts/{1}/tracking", taikhoan["shop_id"], order["order_number"]);
            // send_bcc=true asks the API to copy the shipping email to the seller.
            string data = string.Format("tracking_code={0}&carrier_name={1}&send_bcc=true&note_to_buyer=Your order is being shipped", System.Net.WebUtility.UrlEncode((string)order["tracking_id"]), System.Net.WebUtility.UrlEncode((string)order["tracking_company"]));
            string res = libRequest.PostFormData(url, data, headers, null);

            return res;
        }
    }
}
