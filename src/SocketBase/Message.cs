/*
 * Contracts between the network layer, reply handlers and user-facing message display.
 */
namespace Socket.SocketBase
{
    interface IMsgHandler
    {
        void ReceiveAnalyticDataToView(string data, string title);
    }



    public interface IMsgBox
    {
        void Show(string msg);
        void Show(string v1, string v2, string msg);
    }



}
