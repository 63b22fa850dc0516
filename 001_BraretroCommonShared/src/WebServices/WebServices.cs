/*
 * Two SOAP client subclasses that set their endpoint when they are built and turn off HTTP
 * keep-alive on each request they create.
 */
using System;
using System.Net;
using System.Web.Services;

namespace Braretro.Common.Shared.WebServices
{
    public class StartService : StartWebServices.Service2
    {
        public static StartService Create()
        {
            return new StartService
            {
                Url = "https://start.example/service2.asmx",
            };
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            // A request that is not an HttpWebRequest is returned unchanged; an HTTP request has
            // its connection closed after the call.
            HttpWebRequest request = base.GetWebRequest(uri) as HttpWebRequest;
            if (request != null)
            {
                request.KeepAlive = false;
            }

            return request;
        }
    }

    public class UsageService3 : Braretro.Common.Shared.UsageService3.Usage
    {
        public UsageService3(string sUrl)
        {
            // The base Usage constructor runs first and sets Url from settings. This assignment
            // then replaces it through Usage's Url setter.
            this.Url = sUrl;
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest request = base.GetWebRequest(uri) as HttpWebRequest;
            if (request != null)
            {
                request.KeepAlive = false;
            }

            return request;
        }
    }
}
