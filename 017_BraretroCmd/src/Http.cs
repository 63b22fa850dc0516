/*
 * Static helpers for one-shot JSON requests. Create builds an HttpWebRequest with the verb, a JSON
 * content type and, when credentials are given, the user and ticket headers; each verb helper then
 * sends it and reads the reply. Post<T> serializes its data into the body first, Get<T> parses the
 * reply as JSON into T, and the other helpers return the raw body text. A non-success status
 * surfaces as the exception that GetResponse throws.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using Braretro.Common.Shared;

namespace Braretro.Cmd
{
    public static class Http
    {
        public static HttpWebRequest Create(Uri server, string verb, Credential creds)
        {
            var req = (HttpWebRequest) WebRequest.Create(server);
            req.Method = verb;
            req.ContentType = "application/json";
            // With null credentials the request goes out without the user and ticket headers.
            if (creds != null)
            {
                req.Headers.Add("X-Braretro-User", creds.Username);
                req.Headers.Add("X-Braretro-Ticket", creds.Ticket);
            }
            return req;
        }

        public static string Post<T>(Uri server, T data, Credential creds)
        {
            var req = Create(server, "POST", creds);
            var js = new DataContractJsonSerializer(typeof (T));
            // The body is written before GetResponse, which is the call that sends the request.
            js.WriteObject(req.GetRequestStream(), data);
            using (var resp = req.GetResponse())
            {
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Sends a POST with no body, although Create still sets the content type to JSON.
        /// </summary>
        public static string Post(Uri server, Credential creds)
        {
            var req = Create(server, "POST", creds);
            using (var resp = req.GetResponse())
            {
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static string Put(Uri server, Credential creds)
        {
            var req = Create(server, "PUT", creds);
            using (var resp = req.GetResponse())
            {
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static T Get<T>(Uri server, Credential creds)
        {
            var req = Create(server, "GET", creds);
            using (var resp = req.GetResponse())
            {
                using (var sr = resp.GetResponseStream())
                {
                    var js = new DataContractJsonSerializer(typeof(T));
                    return (T) js.ReadObject(sr);
                }
            }
        }

        public static string Delete(Uri server, Credential creds)
        {
            var req = Create(server, "DELETE", creds);
            using (var resp = req.GetResponse())
            {
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
