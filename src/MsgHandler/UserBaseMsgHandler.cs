/*
 * Manages a user session over a socket server connection plus an MQTT link. Login derives an MQTT
 * client id and sends credentials; replies come back as titled strings to
 * ReceiveAnalyticDataToView, which parses them into DataPackRecive shapes, updates expiry time and
 * clock offset, shows messages and raises events. A first login reply starts a heartbeat thread,
 * which rebuilds the server connection and logs in again when a heartbeat goes unanswered, and a
 * timer thread that keeps the remaining time current and asks for member time once it runs out.
 * ExitLogin sets a flag that stops the timer and makes later login replies be ignored.
 */
using Newtonsoft.Json;
using Socket.SocketBase;
using Socket.Server;
using Socket.Tools;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Socket.MsgHandler
{
    public partial class UserBaseMsgHandler : IMsgHandler
    {
        /// <summary>
        /// Raised by ExitLogin right after the exit flag is set.
        /// </summary>
        public Action evnetUserDueHandle;
        private DateTime _ExpiryTime;
        private DateTime _NowServerTime;
        /// <summary>
        /// Added to DateTime.Now wherever a time is compared with _ExpiryTime; refreshed from each
        /// login or member-time reply.
        /// </summary>
        protected TimeSpan _ServerTimeAndLocalTimeDifference;
        private Thread threadRefRemainingTime;
        private Thread threadHeartbeat;
        protected string _UserName;
        private TimeSpan _RemainingTime;
        /// <summary>
        /// Set by ExitLogin and never cleared in this class; the timer loop and ReceiveLogin both
        /// stop on it.
        /// </summary>
        bool threadExit;
        /// <summary>
        /// Replaced by Heartbeat on reconnect; each forwarding method reads this field at call
        /// time, so it uses the newest instance.
        /// </summary>
        internal ServerApi _server;
        private System.Threading.Timer HeartTimer;
        /// <summary>
        /// Cleared before each heartbeat is sent and set by ReceiveHeartbeat; still false after the
        /// 9-second wait means no reply came.
        /// </summary>
        public bool HeartBeatRetrun;

        /// <summary>
        /// Set by Heartbeat just before it logs in again, so the next login reply takes the short
        /// path and clears it.
        /// </summary>
        bool _heartbeatReconnect;
        public string code;
        internal string ClientId;
        internal string AliToken;
        private string _uri;
        private int _port;
        private string _softId;
        private string _splitStr;
        protected IMsgBox _msgbox;
        private string _userid;
        /// <summary>
        /// Kept so Heartbeat can log in again with the same password after a reconnect.
        /// </summary>
        private string _password;
        internal uPLibrary.Networking.M2Mqtt.MqttInit init;
        internal uPLibrary.Networking.M2Mqtt.MqttConn connRead;

        #region 属性


        /// <summary>
        /// 获取 集成万联到期时间
        /// </summary>
        public bool UserExpiry { get { return _ExpiryTime < DateTime.Now + _ServerTimeAndLocalTimeDifference; } }


        /// <summary>
        /// 距离集成万联到期是否不足1小时
        /// </summary>
        public bool UserExpiryFor1Hours { get { return (DateTime.Now + _ServerTimeAndLocalTimeDifference - _ExpiryTime) > TimeSpan.Parse("-01:00:00"); } }

        /// <summary>
        /// Same test as the one-hour check above but with a threshold of -23:59, so it is true when
        /// expiry is under 23 hours 59 minutes ahead of the shifted clock; e.g. 10 hours ahead
        /// gives -10:00, which exceeds -23:59.
        /// </summary>
        public bool UserExpiryFor2Hours { get { return (DateTime.Now + _ServerTimeAndLocalTimeDifference - _ExpiryTime) > TimeSpan.Parse("-23:59:00"); } }



        /// <summary>
        /// 获取 集成万联剩余时间
        /// </summary>
        public string StrReTime { get { return TimeTools.RemainingTimeShow(_RemainingTime); } }




        #endregion

        /// <summary>
        /// Stores the connection parameters so Heartbeat can build a replacement ServerApi with the
        /// same values, and routes the server's quit event to ExitLogin.
        /// </summary>
        public UserBaseMsgHandler(string uri, int port, string softId, IMsgBox msgBox, string splitStr = "&sup;")
        {
            _server = new ServerApi(uri, port, softId, this, msgBox, splitStr);
            _msgbox = msgBox;
            _splitStr = splitStr;
            _softId = softId;
            _port = port;
            _uri = uri;


            _server.eventQuitLogin += ExitLogin;

            // ClientId is still null at this point; Login writes the real id into connRead.init
            // before sending credentials.
            init = new uPLibrary.Networking.M2Mqtt.MqttInit(
                  "YOUR_INSTANCE_ID",
                    "YOUR_INSTANCE_ID.mqtt.aliyuncs.com",
                    "YOUR_ACCESS_KEY_ID",
                    "",
                    "demo",
                    ClientId);
            connRead = new uPLibrary.Networking.M2Mqtt.MqttConn(init);


        }



        /// <summary>
        /// Every Action&lt;bool&gt; event below is raised only with true in this class; a failed
        /// request raises nothing from here.
        /// </summary>
        public event Action<bool> eventLogin;
        public event Action<bool> eventPhoneRegister;
        public event Action<bool> eventRegister;
        public event Action<bool> eventChangePassWord;

        public event Action<bool> eventRetrieveThePassword;
        public event Action eventRechargeSuccess;
        public event Action eventScoreExDate;
        public event Action eventAmountExDate;
        public event Action<DataPackRecive.StartAdvertising> eventAdvertisement;
        public event Action<List<DataPackRecive.RechargeLinkList>> eventBuyRechangeCode;

        public event Action<List<string>, string, bool> EventPlanResultUserExpired;



        #region 数据接收处理

        /// <summary>
        /// Virtual so subclasses can handle their own titles first and pass the rest here.
        /// </summary>
        public virtual void ReceiveAnalyticDataToView(string data, string title)
        {

            switch (title)
            {

                case "login":
                    ReceiveLogin(data);
                    break;
                // An MQTT-delivered login reply goes through the same path as the socket one.
                case "LoginMQTT":
                    ReceiveLogin(data);
                    break;
                case "reg":
                    ReceiveRegister(data);
                    break;
                case "pwd":
                    ReceiveChangePassWord(data);
                    break;
                case "retrieveThePassword":
                    ReceiveRetrieveThePassword(data);
                    break;
                case "membertime":
                    ReceiveMembertime(data);
                    break;
                case "scoreExDate":
                    ReceiveScoreExDate(data);
                    break;
                case "amountExDate":
                    ReceiveAmountExDate(data);
                    break;
                case "rechargeCode":
                    ReceiveRechargeCode(data);
                    break;
                case "returnIntegral":
                    ReceiveReturnIntegral(data);
                    break;
                case "ad":
                    ReceiveAdvertisement(data);
                    break;
                case "buyRechangeCode":
                    ReceiveBuyRechangeCode(data);
                    break;
                case "phonereg":
                    ReceivePhoneRegister(data);
                    break;
                case "heartbeat":
                    ReceiveHeartbeat(data);
                    break;

                // Accepted with no action, so it does not reach the default message box.
                case "regsms":
                    break;
                default:
                    // Unknown titles are shown raw together with their payload instead of being
                    // dropped.
                    _msgbox.Show(title, data, "");
                    break;
            }



        }



        #endregion

        #region 界面接口调用
        /// <summary>
        /// Saves the credentials for reconnects, sets the MQTT client id, then sends the login; the
        /// answer arrives later as a login reply.
        /// </summary>
        public void Login(string userid, string pass)
        {
            _userid = userid;
            _password = pass;

            // Fixed prefix plus the lowercase hex MD5 of softId followed by userid; e.g. softId 7
            // and user abc hash the text 7abc into 32 hex characters, so one user on one softId
            // always gets the same id.
            ClientId = "GID_demo@@@" + MD5($"{_softId}{userid}");
            connRead.init.clientId = ClientId;
            _server.Login(userid, pass);


        }
        public void sendVertifyCode(string soft_id,string phone)
        {
            _server.vertifyCode(soft_id, phone);
        }

        public void RegisterPhone(string soft_id, string phone, string code, string password, string repassword)
        {
            _server.registerPhone(soft_id, phone, code, password, repassword, "");
        }

        public void RegisterPhone(string soft_id, string phone, string code, string password, string repassword, string membercode)
        {
            _server.registerPhone(soft_id, phone, code, password,
                                  repassword,membercode
                                  );
        }

        public void Advertisement()
        {
            _server.Advertisement();
        }

        public void ChangePasswork(string oldpassword, string newpassword, string repassword)
        {
            // Uses _UserName from the last login reply, so before a completed login it sends null.
            _server.pwd(_UserName, oldpassword, newpassword, repassword);
        }

        public void retrieveThePassword(string userName, string QQ, string passWord, string rePassWord)
        {
            _server.retrieveThePassword(userName, QQ, passWord, rePassWord);
        }
        public void register(string userName, string passWord, string repassword, string QQ, string code)
        {
            _server.register(userName, passWord, repassword, QQ, code);
        }

        public void buyRechangeCode()
        {
            _server.BuyRechangeCode();
        }
        public void rechargeCode(string text)
        {
            _server.rechargeCode(text);
        }

        public void scoreExDate(string days, string flag, string mealid)
        {
            _server.scoreExDate(days, flag, mealid);
        }

        #endregion

        #region 处理逻辑

        private void ReceiveHeartbeat(string data)
        {
            HeartBeatRetrun = true;
        }



        /// <summary>
        /// Handles first logins and heartbeat relogins alike, and ignores every reply once
        /// ExitLogin has run. Any failure, such as a null or unreadable time string, is caught and
        /// shown with the raw reply, and no login event fires.
        /// </summary>
        protected virtual void ReceiveLogin(string msg)
        {

            try
            {
                if (threadExit)
                {
                    return;
                }

                DataPackRecive.login loginData = Json<DataPackRecive.login>(msg);
                _ExpiryTime = DateTime.Parse(loginData.over_time);
                _NowServerTime = DateTime.Parse(loginData.now_time);
                // Local time minus server time plus five seconds; e.g. local 12:00:00 and server
                // 11:59:50 give an offset of 00:00:15.
                _ServerTimeAndLocalTimeDifference = DateTime.Now- _NowServerTime+ TimeSpan.Parse("00:00:05");
                code = loginData.code;
                AliToken = loginData.AliToken;
                // MQTT connects only when the reply's token differs from the empty string.
                if (AliToken!="")
                {
                    connRead.Connect(AliToken, false);
                }

                // A new heartbeat thread starts on every login reply that gets this far, including
                // relogin replies sent by Heartbeat.
                threadHeartbeat = new Thread(() =>
                {
                    Heartbeat();
                });
                threadHeartbeat.IsBackground = true;
                threadHeartbeat.Name = "心跳线程";
                threadHeartbeat.Start();

                // Relogin path: clears the flag and returns, so the timer thread, _UserName,
                // LoginSuccessful and eventLogin are left untouched.
                if (_heartbeatReconnect)
                {
                    _heartbeatReconnect = false;
                    Console.WriteLine("connet 重连成功！");
                    return;
                }
                //开启计时线程
                if (threadRefRemainingTime == null || !threadRefRemainingTime.IsAlive)
                {
                    // A timer thread is created only when none exists or the previous one has
                    // ended.
                    threadRefRemainingTime = new Thread(() =>
                    {
                        RefUserRemainingTime();
                    }
                       );
                    threadRefRemainingTime.IsBackground = true;
                    threadRefRemainingTime.Name = "计时线程";
                    threadRefRemainingTime.Start();
                }

                // Set before LoginSuccessful so subclass hooks and later requests see the name.
                _UserName = loginData.username;
                //完成初始化
                LoginSuccessful();
                eventLogin?.Invoke(true);

            }
            catch (Exception ex)
            {
                _msgbox.Show(ex.ToString(), "login", msg);
            }
        }

        private void RefMemberTime(string data)
        {
            try
            {
                DataPackRecive.UseTimeEnd loginData = Json<DataPackRecive.UseTimeEnd>(data);
                if (loginData.over_time > loginData.now_time)
                {
                    _ExpiryTime = loginData.over_time;
                    _NowServerTime = loginData.now_time;
                    _ServerTimeAndLocalTimeDifference = DateTime.Now - _NowServerTime;
                }
                else
                {
                    UserExpiredProcessing();
                }

            }
            catch (Exception ex)
            {


            }
        }


        private void ReceiveRegister(string data)
        {


            _msgbox.Show("注册成功！");
            eventRegister?.Invoke(true);

        }
        private void ReceivePhoneRegister(string data)
        {


            _msgbox.Show("注册成功！");
            eventPhoneRegister?.Invoke(true);

        }
        private void ReceiveChangePassWord(string data)
        {


            _msgbox.Show("修改密码成功！");
            eventChangePassWord?.Invoke(true);

        }
        private void ReceiveRetrieveThePassword(string data)
        {


            _msgbox.Show("修改成功！");
            eventRetrieveThePassword?.Invoke(true);

        }


        /// <summary>
        /// The subclass hook runs before subscribers hear of success; then member time and a fresh
        /// MQTT token are requested, and both answers arrive later as separate replies.
        /// </summary>
        private void ReceiveRechargeCode(string data)
        {


            _msgbox.Show("充值成功！");

            OverdueUserRecharge();

            eventRechargeSuccess?.Invoke();


            UserLeftTime();
            GetMQTTToken();



        }

        private void ReceiveScoreExDate(string data)
        {


            _msgbox.Show("充值成功！");


            eventScoreExDate?.Invoke();

            UserLeftTime();

        }

        private void ReceiveAmountExDate(string data)
        {


            _msgbox.Show("充值成功！");


            eventAmountExDate?.Invoke();
            UserLeftTime();
        }

        /// <summary>
        /// 积分变动，刷新会员时间
        /// </summary>
        private void ReceiveReturnIntegral(string data)
        {
            UserLeftTime();
        }

        private void ReceiveAdvertisement(string data)
        {
           var adverts=Json<DataPackRecive.StartAdvertising>(data);
            eventAdvertisement?.Invoke(adverts);
        }

        private void ReceiveBuyRechangeCode(string data)
        {
            var buyLinks = Json<List<DataPackRecive.RechargeLinkList>>(data);
            eventBuyRechangeCode?.Invoke(buyLinks);
        }

        /// <summary>
        /// Unlike ReceiveLogin, no five-second allowance is added to the offset here.
        /// </summary>
        protected virtual void ReceiveMembertime(string data)
        {
            // A missing over_time leaves DateTime.MinValue, which makes the user count as expired
            // on the next timer pass.
            var time = Json<DataPackRecive.Membertime>(data);

            _ExpiryTime = time.over_time;
            _NowServerTime = time.now_time;
            _ServerTimeAndLocalTimeDifference = DateTime.Now - _NowServerTime;




        }


        /// <summary>
        /// LoginSuccessful runs on each first-path login reply before eventLogin; ConnetNewPlay
        /// runs from Heartbeat two seconds after a relogin is sent.
        /// </summary>
        protected virtual void LoginSuccessful() { }

        /// <summary>
        /// 充值成功后，到期用户重新获取数据
        /// </summary>
        protected virtual void OverdueUserRecharge() { }

        /// <summary>
        /// 断线重连后重新获取最新奖期
        /// </summary>
        protected virtual void ConnetNewPlay() { }

        /// <summary>
        /// Runs one pass every refTime milliseconds until ExitLogin, or a single pass when loop is
        /// false. Once expired, each pass requests member time and waits 10 seconds more, so
        /// requests go out about every 11 seconds until a reply moves _ExpiryTime forward;
        /// _RemainingTime turns negative meanwhile.
        /// </summary>
        private void RefUserRemainingTime(bool loop = true)
        {
            do
            {

                if (threadExit) break;
                Thread.Sleep(refTime);

                var Now = DateTime.Now + _ServerTimeAndLocalTimeDifference;

                if (_ExpiryTime < Now)
                {
                    UserExpiration();
                    Thread.Sleep(10000);
                }

                _RemainingTime = _ExpiryTime - Now;
            } while (loop);
        }

        public void UserExpiration()
        {
            UserLeftTime();

        }





        /// <summary>
        /// Timer period in milliseconds for RefUserRemainingTime.
        /// </summary>
        private int refTime = 1000;

        /// <summary>
        /// Only sends the request; the membertime reply updates expiry through ReceiveMembertime.
        /// </summary>
        protected void UserLeftTime()
        {
            _server.membertime();

        }

        internal void GetMQTTToken()
        {
            _server.GetMQTTToken();
        }

        protected virtual void UserExpiredProcessing()
        {
        }

        /// <summary>
        /// Triggered by the server's quit event; the flag stops the timer thread and makes
        /// ReceiveLogin ignore later replies.
        /// </summary>
        public void ExitLogin()
        {
            threadExit = true;
            evnetUserDueHandle?.Invoke();
        }

        /// <summary>
        /// Sends a heartbeat every 9 seconds and treats a missing reply within that wait as a lost
        /// connection, then builds a new ServerApi. If the constructor throws SockQuitException the
        /// loop goes on, sending the next heartbeat through the current _server and trying again
        /// after another 9 seconds. Once built, it logs in again with the saved name and password,
        /// waits 2 seconds, calls ConnetNewPlay and the thread ends; the login reply starts a fresh
        /// heartbeat thread.
        /// </summary>
        private  void Heartbeat()
        {

            while(true)
            {

                HeartBeatRetrun = false;

                _server.Heartbeat();
                Thread.Sleep(9000);

                if (HeartBeatRetrun == false)
                {


                    // Detached first, so a quit raised by the old connection no longer reaches
                    // ExitLogin.
                    _server.eventQuitLogin -= ExitLogin;
                    _server.ThreadDispose();
                    Thread.Sleep(100);
                    try
                    {
                        _server = new ServerApi(_uri, _port, _softId, this, _msgbox, _splitStr);
                    }
                    catch (SockQuitException)
                    {
                        continue;
                    }
                    break;
                }
            }

            _server.eventQuitLogin += ExitLogin;
            // Set before the login is sent so its reply takes the short relogin path in
            // ReceiveLogin.
            _heartbeatReconnect = true;

            _server.Login(_UserName, _password);


            Thread.Sleep(2000);


            ConnetNewPlay();
        }


        #endregion

        #region 注册

        /// <summary>
        /// Hashes the UTF-8 bytes of text and writes each of the 16 digest bytes as two lowercase
        /// hex digits, giving 32 characters.
        /// </summary>
        public static  string MD5(string text)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] originBytes = Encoding.UTF8.GetBytes(text);
            byte[] encodedBytes = md5.ComputeHash(originBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < encodedBytes.Length; i++)
            {
                sb.AppendFormat("{0:x2}", encodedBytes[i]);
            }
            return sb.ToString();
        }



        #endregion



        /// <summary>
        /// Thin wrapper over Json.NET; literal null yields the type's default and malformed text
        /// throws a JsonException to the caller.
        /// </summary>
        protected T Json<T>(string data)
        {

            return JsonConvert.DeserializeObject<T>(data);
        }

    }
}
