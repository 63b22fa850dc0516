/*
 * Starts and stops streaming of a container's process logs to a web endpoint, keeping one
 * process-wide instance in a static field. The constructor builds the target URL from the server
 * address and the current container session id, then hands it with the credentials to a reader
 * that works on its own thread. Stop disposes that reader and clears the field.
 */
using System;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using PelvaZa;
using Braretro.Cmd.Containers;

namespace Braretro.Cmd.WebStream {
public class ContainerLogWebStream : IDisposable {
    private string _webUrl;
    private readonly ContainerLogsReader _logsReader;
    private static volatile ContainerLogWebStream _current;

    public ContainerLogWebStream(string containerId, string frontendServer, Credential creds) {
        _webUrl = TargetUrl(frontendServer);
        _logsReader = new ContainerLogsReader(containerId, _webUrl, creds);
    }

    public static void Start(string containerId, string hubServer, Credential creds) {
        try {
            // Construction sits inside the try, so a failure while building the URL or the reader
            // is logged and leaves the earlier value of the field unchanged.
            _current = new ContainerLogWebStream(containerId, hubServer, creds);
            _current.Start();
        } catch (Exception e) {
            // swallow all exception because this functionality is optional and shouldn't make container to fail
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while starting log syncing: {0}\n{1}",
                e.Message, e.StackTrace);
        }
    }

    public static void SetCurrent(ContainerLogWebStream current) {
        _current = current;
    }

    public static ContainerLogWebStream Current {
        get { return _current; }
    }

    public static void Stop() {
        try {
            // Calling Stop with nothing running does nothing.
            if (_current == null) {
                return;
            }
            _current.Dispose();
            // The field is cleared only after Dispose returns; if Dispose throws, it keeps the
            // instance.
            _current = null;
        } catch (Exception e) {
            // swallow all exception because this functionality is optional and shouldn't make container to fail
            LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while stopping log syncing: {0}\n{1}",
                e.Message, e.StackTrace);
        }
    }

    private void Start() {
        _logsReader.Start();
        LogManager.Current.Trace(LogManager.TraceLevel.Info,
            "Starting sync of running container logs to {0}", _webUrl);
    }

    public void Dispose() {
        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Stopping sync of running container logs");
        _logsReader.Dispose();
    }

    private string TargetUrl(string hubServer) {
        // Example: server "srv/" and session id 42 give "srv/_container-sessions/42/logs"; the
        // server string is joined as is, so it must end with its own slash.
        return hubServer + "_container-sessions/" + ContainerSession.Current.Id + "/logs";
    }
}
}
