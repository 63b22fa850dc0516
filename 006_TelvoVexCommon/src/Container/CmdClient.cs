/*
 * Talks to a per-container server over a named pipe using JSON-RPC 2.0 messages framed by a
 * Content-Length header. Each call opens a new pipe connection, sends one request, reads one
 * response and closes it. Only the request id counter and the static command-style flag persist
 * between calls. Query methods go through SendRequest, which logs and rethrows. Command methods go
 * through SendSimpleCommand, which turns any failure into false.
 */
using System;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Rpc;
using Braretro.Cmd.Containers;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Container
{
    public class CmdClient
    {
        /// <summary>
        /// Thrown when a response holds an error object; Code is that error's code, or 0 when it
        /// has none.
        /// </summary>
        public class RpcErrorException : Exception
        {
            public int Code { get; }

            public RpcErrorException(int code, string message) : base($"RPC error: {message}")
            {
                this.Code = code;
            }
        }

        /// <summary>
        /// Connect is given zero milliseconds, so a call fails instead of waiting when the server
        /// pipe is not immediately available.
        /// </summary>
        private const int ConnectionTimeoutInMilis = 0;
        /// <summary>
        /// The JSON-RPC 2.0 "method not found" error code.
        /// </summary>
        private const int MethodNotFoundCode = -32601;
        /// <summary>
        /// Shared by all instances. It records which of the two command methods the server last
        /// accepted, and only SendSimpleCommand's fallback changes it.
        /// </summary>
        private static volatile bool _useSimpleCommand;
        private int _id;
        private readonly string _containerId;
        private readonly string _pipeName;

        public CmdClient(string containerId)
        {
            _containerId = containerId;
            _pipeName = CmdServer.GetPipeName(_containerId);
        }

        private NamedPipeClientStream _GetClient() => new NamedPipeClientStream(
            ".",
            _pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        private T SendRequest<T>(string method, params object[] args)
        {
            try
            {
                return _Send<T>(method, args);
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                    $"Error in SendRequest: {ex}");
                throw;
            }
        }

        private T _Send<T>(string method, params object[] args)
        {
            using (var client = _GetClient())
            {
                client.Connect(ConnectionTimeoutInMilis);
                using (var reader = new StreamReader(client))
                using (var writer = new StreamWriter(client))
                {
                    // Enum arguments are sent by name rather than number, so an RpcMessage value
                    // becomes its name string; null and other values pass through unchanged.
                    object[] processedArgs = args
                        .Select(arg => arg == null || !arg.GetType().IsEnum ? arg : arg.ToString())
                        .ToArray();
                    var request = new JObject()
                    {
                        ["jsonrpc"] = "2.0",
                        ["id"] = _id++,
                        ["method"] = method,
                        ["params"] = JArray.FromObject(processedArgs)
                    }.ToString(Formatting.None);


                    var requestData = UTF8Encoding.UTF8.GetBytes(request);

                    // The header and blank line go through the writer, which is flushed before the
                    // raw UTF-8 body is written to the pipe, so the header comes first on the
                    // stream.
                    writer.WriteLine($"Content-Length: {requestData.Length}");
                    writer.WriteLine();
                    writer.Flush();

                    client.Write(requestData, 0, requestData.Length);
                    client.Flush();

                    // The response uses the same framing: a Content-Length line, a blank line
                    // (skipped right after parsing), then the body.
                    string contentLengthHeader = reader.ReadLine();

                    if (String.IsNullOrEmpty(contentLengthHeader) ||
                        !contentLengthHeader.StartsWith("Content-Length: "))
                    {
                        throw new InvalidOperationException("Invalid response format");
                    }

                    // The length is a UTF-8 byte count, so characters are read until their encoded
                    // size reaches it.
                    int length = int.Parse(contentLengthHeader.Substring("Content-Length: ".Length));
                    reader.ReadLine();

                    char[] chars = new char[length];
                    var body = new StringBuilder();
                    int received = 0;
                    // For example, with a length of 5, reading "é" and "abc" gives 2 + 3 = 5
                    // bytes, so the loop stops after only 4 characters. A read of 0 means the pipe
                    // closed before the whole body arrived.
                    while (received < length)
                    {
                        int read = reader.Read(chars, 0, length - received);
                        if (read == 0)
                        {
                            throw new InvalidOperationException("Invalid response format");
                        }
                        body.Append(chars, 0, read);
                        received = Encoding.UTF8.GetByteCount(body.ToString());
                    }

                    JObject response = JObject.Parse(body.ToString());

                    if (response.ContainsKey("error"))
                    {
                        var error = response["error"];
                        var code = error["code"]?.Value<int>() ?? 0;
                        var message = error["message"]?.ToString();
                        throw new RpcErrorException(code, message);
                    }

                    return response["result"].ToObject<T>();
                }
            }
        }

        public RpcContainerStatus GetContainerStatus()
        {
            return SendRequest<RpcContainerStatus>("GetStatus");
        }

        public ContainerSession GetContainerSession()
        {
            return SendRequest<ContainerSession>("GetContainerSession");
        }

        public List<string> GetSvms()
        {
            return SendRequest<List<string>>("GetSvms");
        }

        /// <summary>
        /// Any failure is logged at debug level and becomes an empty list.
        /// </summary>
        public List<string> TryGetSvm()
        {
            try
            {
                return GetSvms();
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug,
                    "Couldn't connect to process while trying to get SVMs. Session: {0}. Exception {1}", _containerId, e);
            }

            return new List<string>();
        }

        public int GetWinSessionId()
        {
            return SendRequest<int>("GetWinSessionId");
        }

        public bool IsRunning()
        {
            return SendSimpleCommand(RpcMessage.Noop);
        }

        /// <summary>
        /// The container id is the text after the last backslash, so C:\sb\abc gives abc. A path
        /// with no backslash is used whole, because LastIndexOf returns -1.
        /// </summary>
        public static bool IsRunning(string sandboxPath)
        {
            var name = sandboxPath.Substring(sandboxPath.LastIndexOf("\\") + 1);
            var client = new CmdClient(name);
            return client.SendSimpleCommand(RpcMessage.Noop);
        }

        public bool SendResumeCommand()
        {
            return SendSimpleCommand(RpcMessage.ResumeContainer);
        }

        /// <summary>
        /// On method-not-found the other method is tried once. If that succeeds, the shared flag is
        /// switched so later calls start with it. The flag is read once into a local so the toggle
        /// is based on the value actually tried. Any other failure, including a failing retry,
        /// returns false and leaves the flag unchanged.
        /// </summary>
        public bool SendSimpleCommand(RpcMessage type)
        {
            try
            {
                var useSimpleCommand = _useSimpleCommand;
                try
                {
                    return _SendCommand(type, useSimpleCommand);
                }
                catch (RpcErrorException ex) when (ex.Code == MethodNotFoundCode)
                {
                    var response = _SendCommand(type, !useSimpleCommand);
                    _useSimpleCommand = !useSimpleCommand;
                    return response;
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Critical,
                    $"Error in SendSimpleCommand: {ex}");
                return false;
            }
        }

        private bool _SendCommand(RpcMessage type, bool useSimpleCommand)
        {
            if (!useSimpleCommand)
            {
                // Command takes the message plus a second argument sent as null; SimpleCommand
                // takes only the message.
                return _Send<bool>("Command", type, null);
            }
            else
            {
                return _Send<bool>("SimpleCommand", type);
            }
        }

        public bool SendStopCommand()
        {
            return SendSimpleCommand(RpcMessage.StopContainer);
        }

        public bool SendSuspendCommand()
        {
            return SendSimpleCommand(RpcMessage.SuspendContainer);
        }
    }
}
