/*
 * Tests the handlers' TCP layer without the shared server. A connection to a port nobody listens
 * on must throw SockQuitException. A reply split inside a UTF-8 character must still be joined.
 * The second test uses a bare TcpListener, so it controls exactly how the bytes arrive.
 */
using Socket.MsgHandler;
using Socket.SocketBase;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Socket.Tests
{
    /// <summary>
    /// TCP 连接：连不上时的异常，跨两次读取的消息
    /// </summary>
    public class SocketHandlerTests
    {
        [Fact]
        public void UnreachableServer_ThrowsSockQuitException()
        {
            // FreePort releases the port before returning it, so nothing is listening there.
            Assert.Throws<SockQuitException>(() => new CaldeToMsgHandler("127.0.0.1", StandIn.FreePort(), "101", new Box()));
        }

        [Fact]
        public void MessageCutInsideChineseCharacter_IsJoined()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var box = new Box();
            new CaldeToMsgHandler("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "101", box);
            using var client = listener.AcceptTcpClient();
            // Each message ends in "&sup;"; the second one, "reg", should be shown as "注册成功！".
            var bytes = Encoding.UTF8.GetBytes("error 会员已到期&sup;reg&sup;");
            // 第一段止于“会”字的第二个字节，稍等让客户端分两次读到
            client.GetStream().Write(bytes, 0, 8);
            // The pause lets the client read the first eight bytes by themselves.
            Thread.Sleep(300);
            client.GetStream().Write(bytes, 8, bytes.Length - 8);
            box.Wait("error 会员已到期");
            box.Wait("注册成功！");
            listener.Stop();
        }
    }
}
