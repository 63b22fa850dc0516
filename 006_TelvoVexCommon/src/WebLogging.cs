/*
 * Sends activity reports as JSON POST requests from thread-pool threads, one kind for a run and
 * one for a build. Both kinds start from ActivityObject.CreateDefault, which adds the licensed
 * account, the trial flag, and the IP address and SHA-1 MAC digest of an adapter that has a
 * default gateway. A build report also adds recipe, build and configuration ids, plus the
 * configuration zipped and base64-encoded. _CreateWebRequest writes the serialized object into the
 * request body and ProxyHelper reads the response. Failures are caught on the worker thread and
 * never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using Braretro.Common.Utility;
using ICSharpCode.SharpZipLib.Zip;
using Braretro.Common.Net;
using Proxy = Braretro.Common.Shared.Proxy;
using PelvaZa.Config;

namespace TelvoVex.Common
{
    public class WebLogging
    {

        /// <summary>
        /// Entry name given to the configuration inside the zip sent with build reports.
        /// </summary>
        private const string c_ConfigName = "config.xappl";
        /// <summary>
        /// {0} is the application version with build and {1} is the action name.
        /// </summary>
        private const string c_LoggingUrlFormat = "https://activity.example/services/1.0/activity/studio-{0}/{1}";
        private const string c_BuildAction = "build";
        private const string c_RunAction = "run";

        /// <summary>
        /// Shared hash instance used for MAC digests.
        /// </summary>
        private static readonly SHA1 s_sha1 = SHA1.Create();

        /// <summary>
        /// Log on a thread
        /// </summary>
        public static void RunLog()
        {
            // Returns at once; the request and any failure happen on a pool thread.
            ThreadPool.QueueUserWorkItem(o =>
                {
                    _RunLog();
                });
        }

        /// <summary>
        /// Log on a thread
        /// </summary>
        /// <param name="config"></param>
        /// <param name="stm"></param>
        public static void BuildLog(Configuration config, Stream stm)
        {
            if (config == null)
                throw new ArgumentNullException("config");
            if (stm == null)
                throw new ArgumentNullException("stm");
            
            // The constructor copies the configuration stream into a temp file on the caller's
            // thread before the work is queued, so the caller's stream is no longer read after
            // this returns.
            BuildLogger logger = new BuildLogger(config, stm);
             ThreadPool.QueueUserWorkItem(o =>
                 {
                     logger.DoWork();
                 });
        }

        /// <summary>
        /// Copy the contents of the input stream to the output.
        /// Trusts the caller that the output stream has been positioned correctly.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        private static void _CopyStream(Stream input, Stream output)
        {
            // Copies in 32 KB chunks until Read returns 0; neither stream is repositioned or
            // closed here.
            byte[] buffer = new byte[32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Output a log of a license being run.
        /// </summary>
        private static void _RunLog()
        {
            try
            {
                // The response is not inspected.
                ProxyHelper.GetWebResponseSimple(_CreateWebRequest(c_RunAction,
                                                 ActivityObject.CreateDefault()));
            }
            catch
            {
                //Don't care about logging if it fails
            }
        }

        /// <summary>
        /// Create a web request
        /// </summary>
        /// <param name="action"></param>
        /// <param name="drmObj"></param>
        /// <returns></returns>
        private static HttpWebRequest _CreateWebRequest(string action, ActivityObject drmObj)
        {
            // The body is written and its stream closed before the request is returned, so the
            // caller only reads the response.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(String.Format(c_LoggingUrlFormat,
                                                                                         AppSettings.VersionStringWithBuild,
                                                                                         action));
            // A proxy from Proxy.GetProxy replaces the request's default proxy only when one is
            // returned.
            WebProxy proxy = Proxy.GetProxy();
            if (null != proxy)
            {
                webRequest.Proxy = proxy;
            }
            webRequest.Method = "POST";
            webRequest.UserAgent = "TelvoVex/1.0";
            webRequest.ContentType = "application/json";
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ActivityObject));
            using (var stm = webRequest.GetRequestStream())
            {
                ser.WriteObject(stm, drmObj);
            }
            return webRequest;
        }

        /// <summary>
        /// Get the device info.
        /// This method may fail, so the outputs are initialized to empty strings first.
        /// </summary>
        /// <param name="macDigest"></param>
        /// <param name="deviceIp"></param>
        private static void _GetDeviceInfo(out string macDigest, out string deviceIp)
        {
            // Set first so that a WMI failure or no matching adapter leaves empty strings.
            macDigest = string.Empty;
            deviceIp = string.Empty;
            try
            {
                var query = new System.Management.ObjectQuery("Select MacAddress,IPAddress,DefaultIPGateway " +
                                                               "from Win32_NetworkAdapterConfiguration where IPEnabled=TRUE");
                System.Management.ConnectionOptions conOptions = new System.Management.ConnectionOptions();
                System.Management.ManagementScope scope = new System.Management.ManagementScope(@"\\localhost\root\cimv2", conOptions);
                System.Management.ManagementObjectSearcher moSearch = new System.Management.ManagementObjectSearcher(scope, query);
                System.Management.ManagementObjectCollection moReturns = moSearch.Get();
                foreach (System.Management.ManagementObject mo in moReturns)
                {
                    // Only adapters with a default gateway count, and each match overwrites the
                    // last, so the last such adapter wins.
                    string[] gw = (string[])mo["DefaultIPGateway"];
                    if (null != gw && gw.Length > 0)
                    {
                        string[] addresses = (string[])mo["IPAddress"];
                        if (addresses != null && addresses.Length > 0)
                        {
                            deviceIp = addresses[0];
                            string mac = mo["MacAddress"] as string;
                            // Colons are removed from the MAC before Util.StringToBlob converts it
                            // and it is hashed; the digest text from Util.BlobToString is
                            // upper-cased.
                            byte[] bytes = s_sha1.ComputeHash(Util.StringToBlob(mac.Replace(":", string.Empty)));
                            macDigest = Util.BlobToString(bytes).ToUpper();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Don't bother with the catch block, it's not really very helpful
            }
        }

        /// <summary>
        /// Body of every report. EmitDefaultValue=false leaves out null members and a false trial
        /// flag, so a run report has no recipe, build or config fields.
        /// </summary>
        [DataContract]
        private class ActivityObject
        {
            public ActivityObject()
            {
                // BuildAccounts has a private setter, so the list must exist here; the collection
                // initializer in CreateDefault adds to it.
                BuildAccounts = new List<ActivityAccountObject>();
            }

            [DataMember(EmitDefaultValue = false, Name = "buildAccounts")]
            public List<ActivityAccountObject> BuildAccounts { get; private set; }

            [DataMember(EmitDefaultValue = false, Name = "recipeId")]
            public string RecipeId { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "buildId")]
            public string BuildId { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "config")]
            public ActivityConfigObject Config { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "macDigest")]
            public string MacDigest { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "deviceIp")]
            public string DeviceIp { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "trialProduct")]
            public bool TrialProduct { get; set; }

            /// <summary>
            /// Create a default object
            /// </summary>
            /// <returns></returns>
            public static ActivityObject CreateDefault()
            {
                string macDigest;
                string deviceIp;
                // Device info is queried again for every report.
                _GetDeviceInfo(out macDigest, out deviceIp);
                return new ActivityObject
                    {
                        BuildAccounts =
                            {
                                new ActivityAccountObject(LicenseManager.Account)
                            },
                        MacDigest = macDigest,
                        DeviceIp = deviceIp,
                        TrialProduct = LicenseManager.IsTrial
                    };
            }
        }

        [DataContract]
        private class ActivityAccountObject
        {
            /// <summary>
            /// Serialized as the "user" field of each entry in buildAccounts.
            /// </summary>
            public ActivityAccountObject(string user)
            {
                User = user;
            }

            [DataMember(EmitDefaultValue = false, Name = "user")]
            public string User { get; private set; }
        }

        [DataContract]
        private class ActivityConfigObject
        {

            /// <summary>
            /// Rewinds the config stream and packs all of it into a one-entry zip in memory, stored
            /// as base64 under the "data" field.
            /// </summary>
            public ActivityConfigObject(string id, string digest, Stream configStream)
            {
                Id = id;
                Digest = digest;
                ContentType = "application/zip";
                using (var outputStream = new MemoryStream())
                {
                    using (ZipOutputStream zipStream = new ZipOutputStream(outputStream))
                    {
                        ZipEntry ze = new ZipEntry(c_ConfigName);

                        zipStream.PutNextEntry(ze);
                        configStream.Seek(0, SeekOrigin.Begin);
                        _CopyStream(configStream, zipStream);
                        // Finish writes the zip directory before the bytes are read. ToArray still
                        // works after the zip stream has closed the MemoryStream.
                        zipStream.Finish();
                    }

                    Data = Convert.ToBase64String(outputStream.ToArray());
                }



            }

            [DataMember(EmitDefaultValue = false, Name = "id")]
            public string Id { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "digest")]
            public string Digest { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "data")]
            public string Data { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "contentType")]
            public string ContentType { get; set; }
        }

        /// <summary>
        /// Snapshot of the build data taken at construction, so the report can be built later on a
        /// pool thread without the Configuration or the caller's stream.
        /// </summary>
        private class BuildLogger
        {
            private readonly Guid _configId;
            private readonly Guid _recipeId;
            private readonly Guid _buildId;
            private readonly string _configDigest;
            /// <summary>
            /// Owned copy of the configuration, closed in the finally block of DoWork.
            /// </summary>
            private readonly TempFileStream _configStream;

            public BuildLogger(Configuration config, Stream stm)
            {
                if (config == null)
                    throw new ArgumentNullException("config");
                if (stm == null)
                    throw new ArgumentNullException("stm");
                
                _configId = config.ConfigId;
                _recipeId = config.RecipeId;
                _buildId = config.BuildId;
                _configDigest = config.Digest;
                _configStream = new TempFileStream();
                // The input is rewound, so the whole stream is copied whatever its position.
                stm.Seek(0, SeekOrigin.Begin);
                _CopyStream(stm, _configStream);
            }

            public void DoWork()
            {
                try
                {
                    ActivityObject drmObj = ActivityObject.CreateDefault();

                    //add the recipeId
                    if (_recipeId != Guid.Empty)
                    {
                        // An empty recipe id stays null and is left out of the JSON.
                        drmObj.RecipeId = _recipeId.ToString().ToUpper();
                    }

                    //add the build id
                    drmObj.BuildId = _buildId.ToString().ToUpper();

                    // add the configuration
                    drmObj.Config = new ActivityConfigObject(_configId.ToString().ToUpper(),
                                                             _configDigest,
                                                             _configStream);

                    //send the request
                    ProxyHelper.GetWebResponseSimple(WebLogging._CreateWebRequest(WebLogging.c_BuildAction, drmObj));
                }
                catch
                {
                    //Don't care about logging if it fails
                }
                finally
                {
                    // Closed whether or not the report was sent.
                    _configStream.Close();
                }
            }
        }
    }
}
