/*
 * Adds home page, popularity ranking, omission analysis, payment upload, withdrawal,
 * returnIntegral and subordinate-user features on top of the inherited message handler. Public
 * request methods forward to _server and return nothing; the server's answers come back as titled
 * strings to ReceiveAnalyticDataToView, which sends each known title to a parser here and every
 * other title to the base class. Parsers deserialize the payload with Json into DataPackRecive
 * types and raise the matching event, or only signal arrival when the payload is ignored. The
 * login reply is also read here to capture power data, token and group flag before the base login
 * handling.
 */
using System;
using System.Collections.Generic;

namespace Socket.MsgHandler
{
    public class CaldeToMsgHandler: CaiShenMsgHanler
    {

        /// <summary>
        /// Session token copied from the login reply in ReceiveLogin; GetReturnIntegral and
        /// XWBatchDelete take their token as an argument instead of reading this field.
        /// </summary>
        public string token;

        public CaldeToMsgHandler(string uri, int port, string softId, SocketBase.IMsgBox msgBox, string splitStr = "&sup;") : base(uri, port, softId, msgBox, splitStr)
        {

        }






        /// <summary>
        /// Most events below are raised by one parser after its reply arrives; with no subscriber
        /// the ?.Invoke calls drop the result silently.
        /// </summary>
        public event Action<DataPackRecive.HomePageData> eventRecieveHomePageData;
        public event Action<List<DataPackRecive.popularity>> eventReceivePopularityData;
        public event Action<List<DataPackRecive.Omission>> eventReceiveOmissionAnalysisData;
        public event Action<bool> eventRetrievePassWordForPhone;

        public event Action<string> eventServerFail;
        public event Action eventUpLoadPaySuccess;
        public event Action<List<DataPackRecive.WithdrawalInfors>> eventReceivewithdrawalInfors;
        public event Action<DataPackRecive.ReturnIntegral> eventReceiveReturnIntegral;
        public event Action eventReceiveWithdrawal;
        public event Action<List<DataPackRecive.ReturnRecord>> eventReceiveReturnRecord;
        public event Action<List<DataPackRecive.SubordinateUser>> eventReceiveSubordinateUser;

        #region 数据接收处理后的解析
        /// <summary>
        /// Routes a reply by title to a parser in this class and passes any other title to the base
        /// handler. Because returnIntegral is matched here, that title never reaches the base
        /// switch from this override, so only eventReceiveReturnIntegral runs for it.
        /// </summary>
        public override void ReceiveAnalyticDataToView(string data, string title)
        {
            switch (title)
            {

                case "HomePageXW":
                    ReceiveHomePageData(data);
                    break;
                case "Popularity":
                    ReceivePopularityData(data);
                    break;
                case "OmissionAnalysis":
                    ReceiveOmissionAnalysisData(data);
                    break;

                case "RetrievePassWordForPhone":
                    ReceiveRetrievePassWordForPhone(data);
                    break;
                case "uploadPay":
                    ReceiveUpLoadPaySuccess(data);
                    break;
                case "withdrawalInfors":
                    ReceivewithdrawalInfors(data);
                    break;
                case "withdrawal":
                    ReceiveWithdrawal(data);
                    break;
                case "SubordinateUserReturnRecord":
                    ReceiveReturnRecord(data);
                    break;
                case "GetSubordinateUser":
                    ReceiveSubordinateUser(data);
                    break;
                // The payload of this reply is not passed on; only a fixed confirmation is shown.
                case "LockUserPlayInfo":
                    ReceiveLockUserPlayInfo();
                    break;
                case "returnIntegral":
                    ReceiveReturnIntegral(data);
                    break;
                default:
                    base.ReceiveAnalyticDataToView(data, title);
                    break;
            }



        }

        /// <summary>
        /// Reads the same reply text twice: first as Login301 to copy the power list, power level,
        /// token and group flag, then the base handler parses it again for its own fields. These
        /// values are set before base.ReceiveLogin runs, so anything that call triggers already
        /// sees them.
        /// </summary>
        protected override void ReceiveLogin(string data)
        {
            var loginData = Json<DataPackRecive.Login301>(data);
            PowerList = loginData.powerList;
            Power = loginData.power;
            token = loginData.token;
            // A reply without qun leaves it false, so NoQun becomes true.
            NoQun = !loginData.qun;
            base.ReceiveLogin(data);
        }




        #endregion

        #region 界面接口调用




        /// <summary>
        /// The request methods below only forward to _server; their answers arrive later through
        /// ReceiveAnalyticDataToView, never as return values.
        /// </summary>
        public void GetHomePageData()
        {
            _server.HomePageData();
        }



        public void GetPopularityData()//获取人气榜
        {
            _server.PopularityData();
        }

        public void GetOmissionAnalysis(string lid, string planner, string phasecount)
        {
            _server.OmissionAnalysisData(lid, planner, phasecount);
        }




        public void FuncRetrievePassWordForPhone(string Phone, string Code, string Password, string RePassword, string SoftId)
        {
            _server.RetrievePassWordForPhone(Phone, Code, Password, RePassword, SoftId);
        }


        /// <summary>
        /// Sends an empty RealName, the same as calling the three-argument overload with an empty
        /// string.
        /// </summary>
        public void uploadPay(string img,string topUpType)
        {
            _server.UploadPay(img,topUpType,"");
        }
        public void uploadPay(string img, string topUpType,string RealName)
        {
            _server.UploadPay(img, topUpType, RealName);
        }

        public void withdrawalInfors()
        {
            _server.withdrawalInfors();
        }


        public void GetReturnIntegral(string token, string username, string soft_id)
        {
            _server.returnIntegral(token, username, soft_id);
        }



        public void Withdrawal(string amount,string topUpType)
        {
            _server.withdrawal(amount, topUpType);
        }


        public void SubordinateUserReturnRecord()
        {
            _server.SubordinateUserReturnRecord();
        }

        public void GetSubordinateUser()
        {
            _server.GetSubordinateUser();
        }

        public void LockUserPlayInfo()
        {
            _server.LockUserPlayInfo();
        }

        /// <summary>
        /// Raises no event, so subscribers learn of a lock result only through the message box.
        /// </summary>
        public void ReceiveLockUserPlayInfo()
        {
            _msgbox.Show("锁定成功！");
        }


        public void XWBatchDelete(string username,string token ,string softid,string user_id)
        {
            _server.XWbatchDelete(username, token, softid,user_id);
        }


        #endregion

        #region 处理逻辑
        /// <summary>
        /// Deserializes the payload into HomePageData; a payload of literal null yields null, which
        /// is passed to subscribers as is.
        /// </summary>
        private void ReceiveHomePageData(string data)
        {
            var HomePageData = Json<DataPackRecive.HomePageData>(data);
            eventRecieveHomePageData?.Invoke(HomePageData);
        }



        private void ReceivePopularityData(string data)
        {
            var PopularityData = Json<List<DataPackRecive.popularity>>(data);
            eventReceivePopularityData?.Invoke(PopularityData);
        }

        private void ReceiveOmissionAnalysisData(string data)
        {
            var OmissionAnalysisData = Json<List<DataPackRecive.Omission>>(data);

            eventReceiveOmissionAnalysisData?.Invoke(OmissionAnalysisData);
        }

        /// <summary>
        /// The payload is ignored and the event always receives true; the arrival of a reply with
        /// this title is the only success signal.
        /// </summary>
        private void ReceiveRetrievePassWordForPhone(string data)
        {
            eventRetrievePassWordForPhone?.Invoke(true);
        }

        /// <summary>
        /// The payload is ignored; the reply's arrival alone raises the event.
        /// </summary>
        public void ReceiveUpLoadPaySuccess(string data)
        {

            eventUpLoadPaySuccess?.Invoke();
        }

        public void ReceivewithdrawalInfors(string data)
        {
            var withdrawalInfors = Json<List<DataPackRecive.WithdrawalInfors>>(data);
            eventReceivewithdrawalInfors?.Invoke(withdrawalInfors);
        }

        /// <summary>
        /// Payload ignored here as well; subscribers get only the notice that the withdrawal reply
        /// came.
        /// </summary>
        private void ReceiveWithdrawal(string data)
        {
            eventReceiveWithdrawal?.Invoke();
        }


        private void ReceiveReturnRecord(string data)
        {
            var ReturnRecord = Json<List<DataPackRecive.ReturnRecord>>(data);
            eventReceiveReturnRecord?.Invoke(ReturnRecord);
        }

        private void ReceiveSubordinateUser(string data)
        {
            var SubordinateUser = Json<List<DataPackRecive.SubordinateUser>>(data);
            eventReceiveSubordinateUser?.Invoke(SubordinateUser);
        }
        /// <summary>
        /// Handles the returnIntegral title for this class by raising the parsed record.
        /// </summary>
        private void ReceiveReturnIntegral(string data)
        {
            var ReturnIntegral = Json<DataPackRecive.ReturnIntegral>(data);
            eventReceiveReturnIntegral?.Invoke(ReturnIntegral);
        }
        #endregion
    }
}
