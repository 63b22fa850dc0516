using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Braretro.Common.Shared.Communication
{
    /// <summary>
    /// Client side of the local request/reply link. Owns one socket, its stream and a reader over
    /// that stream; Dispose releases all three and leaves the instance unusable.
    /// </summary>
    public class TcpClient : IDisposable
    {
        public bool IsConnected => _fConnected;

        private global::System.Net.Sockets.TcpClient _client;
        private NetworkStream _stream;
        private StreamReader _reader;
        private Encoding _encoding;
        private bool _fConnected;

        /// <summary>
        /// Send delegate, let user process server questions
        /// </summary>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        public delegate bool HandleResponseCallback(string sMsg);

        /// <summary>
        /// Connects synchronously in the constructor, so a refused or unreachable endpoint throws
        /// here and no instance is created.
        /// </summary>
        public TcpClient(string sIp, int iPort, Encoding encoding)
        {
            _encoding = encoding;
            _client = new global::System.Net.Sockets.TcpClient(sIp, iPort);
            _stream = _client.GetStream();
            _reader = new StreamReader(_stream, _encoding);
            _fConnected = true;
        }

        /// <summary>
        /// Send the actual request to the server and returns the response. Internal buffer
        /// expands to accommodate amount of data sent. For larger amounts of data, use Send
        /// with a callback and have it continue to return true until all lines are read in
        /// from the server.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public string Send(byte[] header, string request)
        {
            // Only set true by the constructor and false by Dispose, so any send after Close
            // throws here.
            if (!_fConnected)
            {
                throw new InvalidOperationException("Must be connected to the server.");
            }

            // A null header is skipped, leaving the request as the only bytes written.
            if (null != header)
            {
                _stream.Write(header, 0, header.Length);
            }
            _SendMsg(request);
            // Shutting down the sending side marks the end of the request for the server.
            _client.Client.Shutdown(SocketShutdown.Send);

            int iBytesRead = 0;
            StringBuilder sb = new StringBuilder();
            byte[] buffer = new Byte[4096];
            Decoder decoder = _encoding.GetDecoder();
            char[] chars = new char[_encoding.GetMaxCharCount(buffer.Length)];
            // Read returns 0 only when the peer closes its side, so this blocks until the server
            // ends the connection; the reply is whatever arrived before that.
            while ((iBytesRead = _stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                // Chunks share one decoder, so a multi-byte character split across two reads
                // is carried over and decoded whole.
                int iChars = decoder.GetChars(buffer, 0, iBytesRead, chars, 0);
                sb.Append(chars, 0, iChars);
            }
            sb.Append(chars, 0, decoder.GetChars(buffer, 0, 0, chars, 0, true));

            return sb.ToString();
        }

        /// <summary>
        /// Sends the actual requet to the server and queues up a stream reader to read
        /// until the server closes the connection or the callback function returns false.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="funcCallback"></param>
        public void Send(string request, TcpClient.HandleResponseCallback funcCallback, bool closeConnection = true)
        {
            if (!_fConnected)
            {
                throw new InvalidOperationException("Must be connected to the server.");
            }

            _SendMsg(request);

            // A fresh reader is disposed here, which also closes the underlying stream; the false
            // branch reuses _reader so buffered data carries over between calls.
            if (closeConnection)
            {
                _client.Client.Shutdown(SocketShutdown.Send);
                using (StreamReader sr = new StreamReader(_stream, _encoding))
                {
                    _ReadLines(sr, funcCallback);
                }
            }
            else
            {
                _ReadLines(_reader, funcCallback);
            }
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (null != _reader)
            {
                _reader.Close();
                _reader = null;
            }
            if (null != _stream)
            {
                _stream.Close();
                _stream = null;
            }
            if (null != _client)
            {
                _client.Close();
                _client = null;
            }
            _fConnected = false;
        }

        private void _ReadLines(StreamReader reader, HandleResponseCallback continueCallback)
        {
            // EndOfStream blocks until data or close, so a silent server keeps this waiting.
            while (!reader.EndOfStream)
            {
                string sMsg = reader.ReadLine();
                // A false return stops reading; unread lines stay in the reader or stream.
                if (!continueCallback(sMsg))
                {
                    break;
                }
            }
        }

        private void _SendMsg(string request)
        {
            byte[] byReq = _encoding.GetBytes(request);

            _stream.Write(byReq, 0, byReq.Length);
            // Flush pushes the request out before the caller begins blocking on the reply.
            _stream.Flush();
        }
    }
}
