/*
 * Thin client for a versioned JSON web API. Every call builds a URL of the form
 * /0.1/{service}/{value}, adds the given query string to a base server, sends the request through
 * ProxyHelper and returns the response body as text. The typed methods layer
 * DataContractJsonSerializer on top, decoding that text as UTF-8 into either one object or an
 * array copied into a List. GET calls carry the user and ticket headers, while POST calls send the
 * data as a JSON body without them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Braretro.Common.Net;

namespace Braretro.Cmd
{
    public class Api
    {
        public Uri Server { get; private set; }

        public Api(Uri apiServer)
        {
            Server = apiServer;
        }

        public string Query(Uri server, string service, string value, string query, string user, string ticket)
        {
            var builder = new UriBuilder(server != null ? server : Server);
            builder.Path = string.Format("/0.1/{0}/{1}", service, value);
            builder.Query = query;
            var packageRequest = (HttpWebRequest)WebRequest.Create(builder.Uri);
            packageRequest.Headers.Add("X-Braretro-User", user);
            packageRequest.Headers.Add("X-Braretro-Ticket", ticket);
            using (var resp = ProxyHelper.GetWebResponse(packageRequest))
            {
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public string Query(string service, string value, string query, string user, string ticket)
        {
            return Query(Server, service, value, query, user, ticket);
        }

        public string Post<T>(string service, string value, string query, T data)
        {
            var builder = new UriBuilder(Server);
            builder.Path = string.Format("/0.1/{0}/{1}", service, value);
            builder.Query = query;
            var packageRequest = (HttpWebRequest)WebRequest.Create(builder.Uri);
            packageRequest.Method = "POST";
            packageRequest.ContentType = "application/json";
            var js = new DataContractJsonSerializer(typeof(T));
            // The JSON body is written into the request stream before the response is requested,
            // because the body has to be sent first.
            js.WriteObject(packageRequest.GetRequestStream(), data);
            using (var resp = ProxyHelper.GetWebResponse(packageRequest))
            {
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public T QueryObj<T>(string service, string value, string query = "", string user = "", string ticket = "")
            where T : class
        {
            var json = Query(service, value, query, user, ticket);
            var js = new DataContractJsonSerializer(typeof(T));

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T) js.ReadObject(ms);
            }
        }

        public List<T> QueryList<T>(Uri server, string service, string value, string query = "", string user = "", string ticket = "")
        {
            var json = Query(server, service, value, query, user, ticket);
            // The reply must be a JSON array; it is read as T[] and copied into a new List.
            var js = new DataContractJsonSerializer(typeof(T[]));

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return new List<T>((T[])js.ReadObject(ms));
            }
        }

        public List<T> QueryList<T>(string service, string value, string query = "", string user = "",
            string ticket = "")
        {
            return QueryList<T>(Server, service, value, query, user, ticket);
        }

        public List<T> PostList<T, V>(string service, string value, string query, V data)
        {
            var json = Post<V>(service, value, query, data);
            var js = new DataContractJsonSerializer(typeof (T[]));

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return new List<T>((T[]) js.ReadObject(ms));
            }
        }
    }
}
