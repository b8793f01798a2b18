/*
 * Wraps RestSharp to send GET and POST requests and return the response body as a string,
 * optionally through a proxy described by a colon-separated string. Each overload builds a new
 * RestClient for the URL, applies whatever proxy, headers, timeout or bearer token it is given,
 * executes the request synchronously and returns response.Content. Errors are not raised: an
 * exception inside the try is caught and its message is returned in place of a body, so callers
 * get text either way. The overloads differ in those options and in how the query string is
 * joined.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Net;

namespace OrderSupport.Models
{
    public static class libRequest
    {
        public static WebProxy GetWebProxy(string proxy_info)
        {
            string[] proxy = proxy_info.Split(':');
            string proxyURI = @"http://" + proxy[0] + ":" + proxy[1] + "/";
            WebProxy proxyObject = new WebProxy();
            proxyObject.Address = new Uri(proxyURI);
            // False sends even local addresses through the proxy.
            proxyObject.BypassProxyOnLocal = false;

            if (proxy.Length == 2)
                proxyObject.Credentials = CredentialCache.DefaultNetworkCredentials;
            else
                proxyObject.Credentials = new NetworkCredential(proxy[2], proxy[3]);

            return proxyObject;
        }

        /// <summary>
        /// Sends a GET with params_body as the query string; the "?" is always added, so an empty
        /// params_body leaves the URL ending in "?".
        /// </summary>
        public static string Get(string url, string params_body, string proxy)
        {
            string res = "";
            try
            {
                RestClient client = new RestClient(url + "?" + params_body);

                if (proxy != null)
                    client.Proxy = GetWebProxy(proxy);

                RestRequest request = new RestRequest(Method.GET);

                IRestResponse response = client.Execute(request);

                // Content is the body text whatever the HTTP status, so an error reply comes back
                // the same way as a success.
                res = response.Content;
            }
            catch (System.Exception ex)
            {
                // Exceptions, such as one from a malformed proxy string, come back as their
                // message text instead of being thrown.
                return ex.Message;
            }

            return res;
        }

        public static string Get(string url, string params_body, string proxy, int timeout)
        {
            string res = "";
            try
            {
                RestClient client = new RestClient(url + "?" + params_body);
                // timeout is in seconds and RestSharp's Timeout is in milliseconds, so 30 becomes
                // 30000.
                client.Timeout = timeout * 1000;

                if (proxy != null)
                    client.Proxy = GetWebProxy(proxy);

                RestRequest request = new RestRequest(Method.GET);

                IRestResponse response = client.Execute(request);

                res = response.Content;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }

            return res;
        }

        public static string PostFormJson(string url, object data, string proxy)
        {
            string res = "";

            try
            {
                // data is serialized to a JSON string first, and that string is what AddJsonBody
                // receives.
                string json = JsonConvert.SerializeObject(data);

                var client = new RestClient(url);

                if (proxy != null)
                    client.Proxy = GetWebProxy(proxy);

                var request = new RestRequest(Method.POST);
                request.RequestFormat = DataFormat.Json;
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(json);

                IRestResponse response = client.Execute(request);

                res = response.Content;
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }

            return res;
        }

        /// <summary>
        /// params_body must already be URL-encoded form text such as "a=1&amp;b=2"; it is sent
        /// unchanged as the body.
        /// </summary>
        public static string PostFormData(string url, string params_body, string proxy)
        {
            string res = "";
            try
            {
                var client = new RestClient(url);

                if (proxy != null)
                    client.Proxy = GetWebProxy(proxy);

                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                // With ParameterType.RequestBody the value becomes the raw request body instead of
                // a named form field.
                request.AddParameter("x-www-form-urlencoded", params_body, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);

                res = response.Content;
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }

            return res;
        }

        public static string Get(string url, string params_body, List<clsHeader> headers, string proxy)
        {
            string res = "";
            try
            {
                // Unlike the first two Get overloads, "?" is added only when params_body is
                // non-empty; a null params_body throws here and its message is returned.
                if (params_body.Length > 0)
                    url = url + "?" + params_body;

                RestClient client = new RestClient(url);

                if (proxy != null)
                    client.Proxy = GetWebProxy(proxy);

                RestRequest request = new RestRequest(Method.GET);

                // headers is required: a null list throws inside the try and comes back as the
                // exception message.
                foreach (var h in headers)
                {
                    request.AddHeader(h.key, h.value);
                }

                IRestResponse response = client.Execute(request);

                res = response.Content;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }

            return res;
        }

        public static string Get(string url, string params_body, List<clsHeader> headers, string proxy, string Bearer)
        {
            string res = "";
            try
            {
                if (params_body.Length > 0)
                    url = url + "?" + params_body;

                RestClient client = new RestClient(url);

                // The authenticator adds an Authorization header of the form "Bearer <token>"
                // built from the Bearer argument, so headers need not carry one.
                client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(Bearer, "Bearer");

                if (proxy != null)
                    client.Proxy = GetWebProxy(proxy);

                RestRequest request = new RestRequest(Method.GET);

                foreach (var h in headers)
                {
                    request.AddHeader(h.key, h.value);
                }

                IRestResponse response = client.Execute(request);

                res = response.Content;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }

            return res;
        }

        /// <summary>
        /// This overload adds no Content-Type of its own, unlike the header-less PostFormData, so
        /// the caller must pass it in headers, as EtsyAPI does for the token refresh and tracking
        /// posts.
        /// </summary>
        public static string PostFormData(string url, string params_body, List<clsHeader> headers, string proxy)
        {
            string res = "";
            try
            {
                var client = new RestClient(url);

                if (proxy != null)
                    client.Proxy = GetWebProxy(proxy);

                var request = new RestRequest(Method.POST);

                foreach (var h in headers)
                {
                    request.AddHeader(h.key, h.value);
                }

                request.AddParameter("x-www-form-urlencoded", params_body, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);

                res = response.Content;
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }

            return res;
        }

        public static string PostFormJson(string url, object data, List<clsHeader> headers, string proxy)
        {
            string res = "";

            try
            {
                string json = JsonConvert.SerializeObject(data);

                var client = new RestClient(url);

                if (proxy != null)
                    client.Proxy = GetWebProxy(proxy);

                var request = new RestRequest(Method.POST);

                foreach (var h in headers)
                {
                    request.AddHeader(h.key, h.value);
                }

                // The JSON Content-Type header is added after the caller's headers.
                request.RequestFormat = DataFormat.Json;
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(json);

                IRestResponse response = client.Execute(request);

                res = response.Content;
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }

            return res;
        }
    }
}
