// Stand-in for the marketplace's v3 API server, which can't be reached here. It serves one shop
// from a JSON file on an HttpListener on 127.0.0.1, and points the API's two hosts at it.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;

namespace Stubs
{
    /// <summary>
    /// Serves the shop in shopFile: token refresh, receipts, listing images and tracking. Requests
    /// to https://api.etsy.com/ and https://openapi.etsy.com/ made with WebRequest (as RestSharp
    /// 106 makes them) go to this stand-in with their path and query unchanged.
    /// </summary>
    public class EtsyStub : IDisposable
    {
        /// <summary>
        /// A prefix registers once a process, so the creator reads the newest stand-in's port here.
        /// </summary>
        private static int port;

        private class Redirect : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp("http://127.0.0.1:" + port + uri.PathAndQuery);
            }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly JObject shop;
        private readonly HashSet<string> tokens = new HashSet<string>();

        public EtsyStub(string shopFile)
        {
            shop = JObject.Parse(File.ReadAllText(shopFile));
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            WebRequest.RegisterPrefix("https://api.etsy.com/", new Redirect());
            WebRequest.RegisterPrefix("https://openapi.etsy.com/", new Redirect());
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerRequest request = context.Request;
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                int status = 200;
                JObject answer = Answer(request, form, ref status);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static JObject Error(ref int status, int code, string error)
        {
            status = code;
            return new JObject { ["error"] = error };
        }

        private JObject Answer(HttpListenerRequest request, NameValueCollection form, ref int status)
        {
            if (request.HttpMethod + " " + request.Url.AbsolutePath == "POST /v3/public/oauth/token")
            {
                if (form["grant_type"] != "refresh_token" || form["client_id"] != (string)shop["client_id"]
                    || form["refresh_token"] != (string)shop["refresh_token"])
                {
                    JObject invalid = Error(ref status, 400, "invalid_grant");
                    invalid["error_description"] = "Invalid client_id or refresh_token";
                    return invalid;
                }
                string token = shop["shop_id"] + "." + Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return new JObject
                {
                    ["access_token"] = token,
                    ["token_type"] = "Bearer",
                    ["expires_in"] = 3600,
                    ["refresh_token"] = shop["refresh_token"]
                };
            }

            string bearer = request.Headers["Authorization"] ?? "";
            if (request.Headers["x-api-key"] != (string)shop["client_id"] || !bearer.StartsWith("Bearer ")
                || !tokens.Contains(bearer.Substring(7)))
                return Error(ref status, 401, "Invalid API key or access token");

            // The ids stand at the odd places after "v3/application/shops" or ".../listings".
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string route = request.HttpMethod + " " + string.Join("/", path.Select((p, i) => i % 2 == 1 && i > 2 ? "{}" : p));

            if (route == "GET v3/application/listings/{}/images/{}")
            {
                JToken image = shop["images"].FirstOrDefault(i => (string)i["listing_id"] == path[3] && (string)i["listing_image_id"] == path[5]);
                return image != null ? (JObject)image : Error(ref status, 404, "Listing image not found");
            }

            if (!route.StartsWith(request.HttpMethod + " v3/application/shops/{}/receipts"))
                return Error(ref status, 404, "Not found");
            if (path[3] != (string)shop["shop_id"])
                return Error(ref status, 404, "Shop not found");
            // Every receipt comes back in one answer, and any limit or offset in the query is
            // ignored. The real receipts list pages its results by those parameters.
            if (route == "GET v3/application/shops/{}/receipts")
                return new JObject { ["count"] = shop["receipts"].Count(), ["results"] = shop["receipts"] };

            JObject receipt = (JObject)shop["receipts"].FirstOrDefault(r => (string)r["receipt_id"] == path[5]);
            if (receipt == null)
                return Error(ref status, 404, "Receipt not found");
            if (route == "GET v3/application/shops/{}/receipts/{}")
                return receipt;
            if (route != "POST v3/application/shops/{}/receipts/{}/tracking")
                return Error(ref status, 404, "Not found");
            if (string.IsNullOrEmpty(form["tracking_code"]) || string.IsNullOrEmpty(form["carrier_name"]))
                return Error(ref status, 400, "tracking_code and carrier_name are required");
            ((JArray)receipt["shipments"]).Add(new JObject { ["carrier_name"] = form["carrier_name"], ["tracking_code"] = form["tracking_code"] });
            receipt["is_shipped"] = true;
            return receipt;
        }
    }
}
