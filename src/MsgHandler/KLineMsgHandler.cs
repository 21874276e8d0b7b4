/*
 * Adds K-line history on top of CaldeToMsgHandler. GetKLineDatas sends a KLineDatas request for
 * the current lotteryId, and a reply with that title is deserialized to historyPlays and raised
 * through eventReceiveHistoryPlay; all other titles go to the base routing.
 */
using Socket.DataPackRecive;
using Socket.SocketBase;
using System;

namespace Socket.MsgHandler
{
   public class KLineMsgHandler: CaldeToMsgHandler
    {
        public KLineMsgHandler(string uri, int port, string softId, IMsgBox msgBox, string splitStr = "&sup;") : base(uri, port, softId, msgBox, splitStr)
        {
        }

        public event Action<historyPlays> eventReceiveHistoryPlay;
        public override void ReceiveAnalyticDataToView(string data, string title)
        {
            if (title == "KLineDatas")
            {
                ReceiveHistoryPlays(data);
            }else
            {
                base.ReceiveAnalyticDataToView(data, title);
            }
        }

        public void GetKLineDatas()
        {
            // int.Parse throws FormatException for a non-numeric lotteryId and
            // ArgumentNullException when it is null.
            _server.GetKLineDatas(int.Parse(lotteryId));
        }

        private void ReceiveHistoryPlays(string data)
        {

            var temp = Json<historyPlays>(data);

            eventReceiveHistoryPlay?.Invoke(temp);
        }
    }
}
