/*
 * Starts an HttpListener on a free loopback port and answers each request with JSON describing
 * what arrived, so each test can parse exactly what libRequest sent. The port is found by binding
 * a TcpListener to port 0, reading the port it was given, stopping it, and registering that port
 * as the HttpListener's prefix. Echo serves requests on a pool thread until Dispose closes the
 * listener.
 */
using Newtonsoft.Json.Linq;
using OrderSupport.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace OrderSupport.Tests
{
    /// <summary>
    /// Runs libRequest against an HttpListener on 127.0.0.1 that answers with what it received:
    /// method, raw URL, headers and body.
    /// </summary>
    public class libRequestTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string host;
        private readonly string url;

        public libRequestTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // host is kept without a scheme because the proxy test passes it to libRequest as a
            // host:port proxy string.
            host = "127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            url = "http://" + host + "/echo";
            listener.Prefixes.Add("http://" + host + "/");
            listener.Start();
            Task.Run(Echo);
        }

        private void Echo()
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
                    // Dispose closes the listener, which makes GetContext throw. Returning here
                    // ends the echo loop.
                    return;
                }
                JObject headers = new JObject();
                foreach (string key in context.Request.Headers.AllKeys)
                    headers[key] = context.Request.Headers[key];
                JObject echo = new JObject();
                echo["method"] = context.Request.HttpMethod;
                // RawUrl keeps the path and query exactly as sent, including an absolute URL for a
                // proxied request, so tests can see whether a trailing ? was added.
                echo["url"] = context.Request.RawUrl;
                echo["headers"] = headers;
                echo["body"] = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(echo.ToString());
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Builds a one-entry header list for libRequest's header overloads.
        /// </summary>
        private static List<clsHeader> Headers(string key, string value)
        {
            return new List<clsHeader> { new clsHeader { key = key, value = value } };
        }

        [Fact]
        public void Get_AppendsTheQueryAndSendsTheHeaders()
        {
            Assert.Equal("/echo?a=1", (string)JObject.Parse(libRequest.Get(url, "a=1", null))["url"]);
            // The overloads without headers are expected to append ? and the query even when the
            // query is empty, giving /echo?. The header overload below sends an empty query with
            // no ?, giving /echo.
            Assert.Equal("/echo?", (string)JObject.Parse(libRequest.Get(url, "", null, 30))["url"]);

            JObject plain = JObject.Parse(libRequest.Get(url, "", Headers("X-Shop", "7"), null));
            Assert.Equal("GET", (string)plain["method"]);
            Assert.Equal("/echo", (string)plain["url"]);
            Assert.Equal("7", (string)plain["headers"]["X-Shop"]);

            // The extra trailing argument is expected to arrive as an Authorization header of the
            // form Bearer tok.
            JObject bearer = JObject.Parse(libRequest.Get(url, "a=1", Headers("X-Shop", "7"), null, "tok"));
            Assert.Equal("/echo?a=1", (string)bearer["url"]);
            Assert.Equal("7", (string)bearer["headers"]["X-Shop"]);
            Assert.Equal("Bearer tok", (string)bearer["headers"]["Authorization"]);
        }

        [Fact]
        public void PostFormData_SendsTheBodyAsGiven()
        {
            string body = "a=1&b=two%20words";
            // Both overloads must send the body unchanged and with the form content type, whether
            // or not that type is also passed as a header.
            foreach (string res in new[] { libRequest.PostFormData(url, body, null),
                libRequest.PostFormData(url, body, Headers("Content-Type", "application/x-www-form-urlencoded"), null) })
            {
                JObject echo = JObject.Parse(res);
                Assert.Equal("POST", (string)echo["method"]);
                Assert.Equal(body, (string)echo["body"]);
                Assert.Equal("application/x-www-form-urlencoded", (string)echo["headers"]["Content-Type"]);
            }
        }

        [Fact]
        public void PostFormJson_SendsTheObjectAsJson()
        {
            object data = new { id = 5, name = "a" };
            // The anonymous object is expected to be serialized compactly, with no spaces. The
            // content type only has to begin with application/json, since a charset may follow.
            foreach (string res in new[] { libRequest.PostFormJson(url, data, null),
                libRequest.PostFormJson(url, data, Headers("X-Shop", "7"), null) })
            {
                JObject echo = JObject.Parse(res);
                Assert.Equal("{\"id\":5,\"name\":\"a\"}", (string)echo["body"]);
                Assert.StartsWith("application/json", (string)echo["headers"]["Content-Type"]);
            }
        }

        [Fact]
        public void GetWebProxy_ReadsHostPortAndCredentials()
        {
            // A host:port string is expected to give an http proxy with the default network
            // credentials. A host:port:user:password string gives a NetworkCredential built from
            // the last two parts.
            WebProxy plain = libRequest.GetWebProxy("proxy.local:8080");
            Assert.Equal("http://proxy.local:8080/", plain.Address.ToString());
            Assert.Same(CredentialCache.DefaultNetworkCredentials, plain.Credentials);

            NetworkCredential credential = (NetworkCredential)libRequest.GetWebProxy("proxy.local:8080:ann:secret").Credentials;
            Assert.Equal("ann", credential.UserName);
            Assert.Equal("secret", credential.Password);

            // With the echo server's own host:port set as the proxy, the request reaches it as a
            // proxy request. Its request line then carries the absolute URL, so RawUrl is the full
            // URL rather than /echo?a=1.
            JObject echo = JObject.Parse(libRequest.Get(url, "a=1", new List<clsHeader>(), host));
            Assert.Equal(url + "?a=1", (string)echo["url"]);
        }

        [Fact]
        public void Errors_ComeBackAsText()
        {
            // A null query is expected to fail inside Get with a NullReferenceException. The
            // exception's message comes back as the return string instead of being thrown.
            Assert.Contains("Object reference", libRequest.Get(url, null, new List<clsHeader>(), null));
        }
    }
}
