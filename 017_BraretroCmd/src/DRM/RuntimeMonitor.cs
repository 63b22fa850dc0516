/*
 * Checks the DRM session from a background thread while a virtual app session runs. Start launches
 * a worker that starts the DRM session and then renews it every 120 seconds. The loop ends when
 * the running flag is cleared, by Stop (which also signals the wait event) or by a critical
 * result, and the worker then ends the session. A few licensing failures record LastError, end the
 * loop and shut the app session down, while every other result is only logged. Without a config no
 * service is created and Start does nothing.
 */
using System;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using static Braretro.Common.Shared.Util;
using PelvaZa;

namespace Braretro.Cmd.DRM
{
    public class RuntimeMonitor : IDisposable
    {
        VirtualAppSession _appSession;
        string _ticket;
        System.Threading.Thread _worker;
        /// <summary>
        /// Volatile so the worker sees changes made by Stop on another thread without holding a
        /// cached value.
        /// </summary>
        volatile bool _running;
        RuntimeMonitorConfig _config;
        DrmService _service;

        /// <summary>
        /// A manual-reset event stays signaled once Set, so after Stop every later wait in the
        /// worker returns at once.
        /// </summary>
        readonly System.Threading.ManualResetEvent _stoppedEvent = new System.Threading.ManualResetEvent(false);

        static readonly TimeSpan c_UpdateInterval = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Failures before the session starts are counted, and only a count above this value, that
        /// is the fifth failure, replaces the default Success with Failed.
        /// </summary>
        static readonly int c_maxConnectionFailCount = 4;

        public DRMResult LastError { get; private set; }

        public RuntimeMonitor(RuntimeMonitorConfig config, VirtualAppSession session, Credential cred)
        {
            _config = config;
            _appSession = session;

            if (cred != null)
                _ticket = cred.Ticket;
            if (_config != null)
                _service = DrmService.Create(cred, config);
        }

        public void Start()
        {
            if (_config == null)
                return;

            // Stop sets _worker back to null, so after a Stop the monitor can be started again.
            if (_worker != null)
                throw new InvalidOperationException("Runtime monitoring is already in progress");

            _running = true;
            _worker = new System.Threading.Thread(_WorkerThread);
            _worker.IsBackground = true;
            _worker.Start();
        }

        public void Stop(int timeout = 5000)
        {
            // Calling Stop before Start, or twice, only logs a warning.
            if (!_running)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "The runtime monitoring is not started.");
                return;
            }

            _running = false;
            // Set wakes the worker from its wait, and Join waits up to timeout milliseconds. A
            // worker still busy after that is not aborted, but as a background thread it does not
            // keep the process alive.
            if (_worker.IsAlive)
            {
                _stoppedEvent.Set();
                _worker.Join(timeout);
            }
            _worker = null;
        }

        public void Dispose()
        {
            if (_running)
                Stop();
        }

        private void _WorkerThread()
        {
            try
            {
                var sessionStarted = false;
                var connectionFailCount = 0;
                while (_running)
                {
                    var updateResult = UpdateAppSessionResult.Success;
                    string errMsg = null, errUrl = null;
                    try
                    {
                        // The first round starts the session. Later rounds renew it, except
                        // offline, where Success is assumed without calling the service.
                        if (!sessionStarted)
                        {
                            updateResult = _service.StartSession(out errMsg, out errUrl);
                            // The flag is set even when StartSession returns a non-success result,
                            // so every later round calls UpdateSession.
                            sessionStarted = true;
                        }
                        else if (!_service.IsOffline)
                        {
                            updateResult = _service.UpdateSession(out errMsg, out errUrl);
                        }
                        else
                        {
                            updateResult = UpdateAppSessionResult.Success;
                        }
                    }
                    catch (Exception e)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error,
                            "Update threw a web exception: {0}", e);
                        var soapException = e as System.Web.Services.Protocols.SoapException;
                        if (soapException != null)
                            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Soap Exception: {0}",
                                soapException.Detail);

                        // Example with offline use not allowed: the first four failed starts keep
                        // the default Success, and the fifth reports Failed. _HandleResult only
                        // logs Failed, so the loop keeps retrying.
                        if (!sessionStarted)
                        {
                            connectionFailCount++;
                            if (!_config.AllowOffline && connectionFailCount > c_maxConnectionFailCount && !sessionStarted)
                            {
                                updateResult = UpdateAppSessionResult.Failed;

                                errMsg =
                                    string.Format(
                                        "Container was unable to connect to {0}. Please check your network connection and try again.",
                                        _config.SourceSite);
                            }
                        }
                    }

                    // A null errMsg becomes the resource critical-error text through the DRMResult
                    // constructor.
                    var updateDRMResult = new DRMResult(updateResult.ToDRMResultCode(), errMsg, errUrl);
                    _HandleResult(updateDRMResult);

                    // Waits the full interval unless Stop has signaled the event, which cuts the
                    // wait short.
                    _stoppedEvent.WaitOne(c_UpdateInterval);
                }

                // No end call is made offline, and an error while ending is only logged, so the
                // thread still exits normally.
                if (sessionStarted && !_service.IsOffline)
                {
                    try
                    {
                        _service.EndSession();
                    }
                    catch (Exception e)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error,
                            "Exception from the drm plugin while ending a session: {0}", e);
                    }
                }
            }
            catch (Exception e)
            {
                // Anything escaping the loop is reported as Failed, which _HandleResult only logs.
                LogManager.Current.Trace(LogManager.TraceLevel.Error,
                    "Exception while monitoring the container: {0}", e);
                var result = new DRMResult(DRMResultCode.Failed, null, null);
                _HandleResult(result);
            }
        }

        /// <summary>
        /// Acts on one round's result. Success does nothing; the four licensing codes below are
        /// treated as fatal, and every other code is only traced.
        /// </summary>
        private void _HandleResult(DRMResult result)
        {
            switch (result.ResultCode)
            {
                case DRMResultCode.Success:
                    break;
                case DRMResultCode.UsageLimitExceeded:
                case DRMResultCode.InvalidUser:
                case DRMResultCode.TicketRequired:
                case DRMResultCode.UnverifiedAccount:
                    // Stores the error, clears the running flag so the loop ends after its current
                    // wait, and shuts the app session down from the worker thread.
                    LastError = result;
                    _running = false;
                    _appSession.Shutdown();
                    break;
                default:
                    LogManager.Current.Trace(LogManager.TraceLevel.Details,
                        "Non-critical error from drm ({0}): {1}", result.ResultCode,
                        result.ErrorMessage);
                    break;
            }
        }
    }

    public class RuntimeMonitorConfig
    {
        public Uri WebService { get; private set; }
        public string SourceSite { get; private set; }
        public bool AllowOffline { get { return true; } }
        public string ContainerId { get; private set; }

        public readonly Containers.ContainerMeta MetaInfo;

        /// <summary>
        /// The service URL is the analytics base with the usage service path appended. Only the
        /// host of domain is kept, as SourceSite, and meta may be null.
        /// </summary>
        public RuntimeMonitorConfig(Containers.ContainerMeta meta, Uri domain, Uri analytics, string containerId)
        {
            WebService = new Uri(Paths.UrlCombine(analytics.ToString(), "/services/3.0/usage/usage.asmx"));
            ContainerId = containerId;
            MetaInfo = meta;
            SourceSite = domain.Host;
        }
    }
}
