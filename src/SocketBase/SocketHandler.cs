/*
 * Keeps one TCP connection to the server for text messages ended by a separator string. The
 * constructor connects, turning a SocketException into SockQuitException, and starts a background
 * thread. That thread reads the stream, cuts it at each separator and passes every message to
 * Dispatch. Dispatch splits each message into title and data, raising eventQuitLogin for quitLogin
 * and handing the rest to the IMsgHandler. ThreadDispose closes the socket, which ends the reader.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Socket.SocketBase
{
    /// <summary>
    /// 连接不上服务器时抛出的异常
    /// </summary>
    public class SockQuitException : Exception
    {
        public SockQuitException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// 与服务器的TCP连接：发送消息，后台线程接收、按分隔符切分并分发
    /// </summary>
    internal class SocketHandler
    {
        protected IMsgBox _msgBox;
        private readonly IMsgHandler _msgHandler;
        private readonly string _splitStr;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _sendLock = new object();

        /// <summary>
        /// 账号在别处登录，本次登录失效
        /// </summary>
        public event Action eventQuitLogin;

        public SocketHandler(string uri, int port, IMsgHandler msgHandler, IMsgBox msgBox, string splitStr)
        {
            _msgHandler = msgHandler;
            _msgBox = msgBox;
            _splitStr = splitStr;
            try
            {
                // Connects synchronously, so the constructor blocks until the server answers or
                // the connection fails.
                _client = new TcpClient(uri, port);
            }
            catch (SocketException ex)
            {
                throw new SockQuitException($"无法连接服务器 {uri}:{port}", ex);
            }
            _stream = _client.GetStream();
            var threadRead = new Thread(Read);
            threadRead.IsBackground = true;
            threadRead.Name = "接收线程";
            // Reading starts before the constructor returns, so messages can arrive before callers
            // subscribe to eventQuitLogin.
            threadRead.Start();
        }

        /// <summary>
        /// 发送一条消息，末尾加分隔符；写失败时不抛出，由心跳发现并重连
        /// </summary>
        protected void Send(string msg)
        {
            var bytes = Encoding.UTF8.GetBytes(msg + _splitStr);
            // One lock around each whole write keeps messages sent from different threads from
            // interleaving on the stream.
            lock (_sendLock)
            {
                try
                {
                    _stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
                {
                }
            }
        }

        /// <summary>
        /// 关闭连接，结束接收线程
        /// </summary>
        public void ThreadDispose()
        {
            // The pending read in Read then fails or returns 0, ending that thread.
            _client.Close();
        }

        private void Read()
        {
            // StreamReader keeps a UTF-8 character that is split across two network reads intact.
            var reader = new StreamReader(_stream, new UTF8Encoding(false));
            var buffer = new char[4096];
            var text = "";
            try
            {
                int count;
                // Read returns 0 when the server closes the connection, and the loop then ends
                // without raising any event.
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    text += new string(buffer, 0, count);
                    int end;
                    // Handles several messages from one read and leaves a trailing partial one in
                    // text: with separator "|", "a x|b" dispatches "a x" and keeps "b".
                    while ((end = text.IndexOf(_splitStr, StringComparison.Ordinal)) >= 0)
                    {
                        // Dispatch runs on this thread, so handler work delays the next read, and
                        // handler exceptions of other types are not caught here.
                        Dispatch(text.Substring(0, end));
                        text = text.Substring(end + _splitStr.Length);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
            }
        }

        private void Dispatch(string msg)
        {
            // Only the first space splits, so data may hold spaces: "newPlay {"a": 1}" gives title
            // newPlay, while "heartbeat" gives empty data.
            var space = msg.IndexOf(' ');
            var title = space < 0 ? msg : msg.Substring(0, space);
            var data = space < 0 ? "" : msg.Substring(space + 1);
            if (title == "quitLogin")
            {
                // A quitLogin that arrives with no subscriber is dropped and never reaches the
                // IMsgHandler.
                eventQuitLogin?.Invoke();
                return;
            }
            _msgHandler.ReceiveAnalyticDataToView(data, title);
        }
    }
}
