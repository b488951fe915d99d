// Stand-in for the vendor's licence server, which cannot be reached from here. It answers each
// POST to the activate, validate, deactivate and trial endpoints with a refusal in the server's
// shape, {"ok":false,"error":"..."}, and never grants a licence, a trial or a token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace LicenseServer
{
    public static class RefusingLicenseServer
    {
        public const string DefaultPrefix = "http://127.0.0.1:5080/api/license/";

        private static readonly Dictionary<string, string> Refusals = new Dictionary<string, string>
        {
            ["activate"] = "This license key is not valid.",
            ["validate"] = "This license is not active on this PC.",
            ["deactivate"] = "This license is not active on this PC.",
            ["trial"] = "The free trial on this PC has ended.",
        };

        /// <summary>
        /// Starts listening at the prefix and answering on a background thread until the returned
        /// listener is stopped.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string basePath = new Uri(prefix).AbsolutePath;
            new Thread(() => Serve(listener, basePath)) { IsBackground = true }.Start();
            return listener;
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            using HttpListener listener = Start(prefix);
            Console.WriteLine("Refusing licence server at " + prefix + " (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Serve(HttpListener listener, string basePath)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }

                try
                {
                    Refuse(context, basePath);
                }
                catch (ObjectDisposedException)
                {
                    // The listener already answered a malformed request itself.
                }
            }
        }

        private static void Refuse(HttpListenerContext context, string basePath)
        {
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                reader.ReadToEnd();
            }

            string endpoint = context.Request.Url.AbsolutePath.Substring(Math.Min(basePath.Length, context.Request.Url.AbsolutePath.Length)).Trim('/');
            bool known = context.Request.HttpMethod == "POST" && Refusals.ContainsKey(endpoint);
            string error = known ? Refusals[endpoint] : "Unknown endpoint.";
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = false, error }));

            context.Response.StatusCode = known ? 403 : 404;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
