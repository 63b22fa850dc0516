using static Braretro.Common.Shared.Control.Messenger;
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Shared.Communication;

namespace Braretro.Cmd.Redirector
{
    /// <summary>
    /// Entry points for choosing how a redirector configuration reload is signalled.
    /// </summary>
    internal static class RedirectorTriggers
    {      
        /// <summary>
        /// Shared instance is fine because IdleTrigger holds no state.
        /// </summary>
        public static readonly IRedirectorTrigger Idle = new IdleTrigger();

        public static IRedirectorTrigger CreateSandmanTrigger()
        {
            return new SandmanTrigger();
        }
    }

    /// <summary>
    /// No-op trigger for when no sandbox manager should be notified.
    /// </summary>
    internal class IdleTrigger : IRedirectorTrigger
    {
        public void ReloadConfig() { }
    }

    /// <summary>
    /// Asks the local sandbox manager over loopback TCP to reload its redirect configuration; every
    /// failure is logged, never thrown.
    /// </summary>
    internal class SandmanTrigger : IRedirectorTrigger
    {
        public void ReloadConfig()
        {
            using (var client = new SandmanClient())
            {
                // A missing port or refused connection means the manager is not running, so the
                // reload is dropped rather than treated as an error.
                if (!client.Connect())
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Discarding redirector configuration reload. Sandbox manager is not running.");
                    return;
                }

                try
                {
                    var reply = client.SendCommand(CommandMessage.CommandTypes.ReloadRedirectConfig);
                    // An empty or null reply is taken as the manager declining the request.
                    if (string.IsNullOrEmpty(reply))
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to reload redirector configuration. The sandbox manager ignored the request.");
                    }
                    else
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Info, "Redirector configuration reloaded: {0}", reply);
                    }
                }
                catch (Exception e)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Failed to trigger redirector configuration reload: {0}", e);
                }
            }
        }

        /// <summary>
        /// One-shot client: connect once, send, dispose. Connecting twice throws.
        /// </summary>
        private class SandmanClient : IDisposable
        {
            private static readonly Encoding SandmanEncoding = System.Text.Encoding.ASCII;
            private static readonly IPAddress SandmanAddress = IPAddress.Loopback;
            private static readonly byte[] EmptyHeader = new byte[0];
            private int _port;
            private TcpClient _client;

            public bool Connect()
            {
                if (IsConnected)
                    throw new InvalidOperationException("Client is already connected.");

                try
                {
                    // Port comes from the current user's registry start key; absent or zero means
                    // no manager to talk to.
                    if (!_TryFindAgentTcpPort(out _port))
                        return false;

                    _client = new TcpClient(SandmanAddress.ToString(), _port, SandmanEncoding);
                    return true;
                }
                catch (Exception e)
                {
                    // _port may still be 0 here if the failure came before the lookup set it.
                    LogManager.Current.Trace(LogManager.TraceLevel.Info, "Failed to connect to sandbox manager on port: {0}\n{1}.", _port, e);
                    return false;
                }
            }

            public string SendCommand(CommandMessage.CommandTypes command, string parameters = "")
            {
                if (!IsConnected)
                    throw new InvalidOperationException("Client is not connected.");

                // Empty sender and target fields; only the command type and parameters matter to
                // the manager.
                var commandMsg = new CommandMessage("", "", command, parameters);
                return _client.Send(EmptyHeader, commandMsg.ToString());
            }

            public bool IsConnected
            {
                get { return _client != null && _client.IsConnected; }
            }

            /// <summary>
            /// Nulling the client makes IsConnected false afterwards, so SendCommand after Dispose
            /// throws.
            /// </summary>
            public void Dispose()
            {
                if (_client != null)
                {
                    _client.Dispose();
                    _client = null;
                }
            }

            private bool _TryFindAgentTcpPort(out int port)
            {
                return Util.GetIntValueFromStartRegistry(Registry.CurrentUser, "Id", out port) && port != 0;
            }
        }
    }
}
