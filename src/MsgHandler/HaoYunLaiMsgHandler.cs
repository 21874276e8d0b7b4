/*
 * Client-side handler for a lottery plan service. Its public request methods send commands through
 * the inherited _server and return at once, and results come back later as events. Socket replies
 * are routed by title in ReceiveAnalyticDataToView. MQTT pushes arrive through ReceiveMqttMessage,
 * which the constructor registers on connRead, and are routed by topic level. The fields
 * lotteryId, Phasecount, Planner and AllDay and the PlanName list hold the current selection, and
 * the request methods record them so push handlers can send the same plan request again later. A
 * one-second timer, started by GetHisToryPlanAndNewPlan, turns the last received next draw time
 * into the countdown read through NextPlanLeftTime.
 */
using System;
using System.Collections.Generic;
using Socket.SocketBase;
using Socket.DataPackRecive;
using Socket.Server;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Socket.Tools;
using uPLibrary.Networking.M2Mqtt;

namespace Socket.MsgHandler
{
    /// <summary>
    /// Builds on UserBaseMsgHandler, whose members _server, connRead, ClientId, AliToken, Json and
    /// UserExpiry it uses. Titles it does not recognise fall back to the base routing.
    /// </summary>
    public class HaoYunLaiMsgHandler : UserBaseMsgHandler
    {
        /// <summary>
        /// 彩种ID
        /// </summary>
        public string lotteryId;
        /// <summary>
        /// 期数
        /// </summary>
        public string Phasecount;

        /// <summary>
        /// 方案人
        /// </summary>
        public string Planner;

        /// <summary>
        /// 设置的方案名称
        /// </summary>
        public List<string> PlanName { get; private set; } = new List<string>();
        /// <summary>
        /// 接收到的彩种与期数
        /// </summary>
        public List<LotteryId> LotteryAndId { get; private set; }

        /// <summary>
        /// 接收到的方案人，与方案
        /// </summary>
        public List<lotteryAndPlannerData> LotteryAndPlannerDatas { get; private set; }

        /// <summary>
        /// 当前版本
        /// </summary>
        public double Version=2.2;

        public string UserName { get { return _UserName; } }

        /// <summary>
        /// 版本更新
        /// </summary>
        public event Action<VersionNew> EventVersionUpdata;
        /// <summary>
        /// 方案人加载完成
        /// </summary>
        public event Action<PlannerAndPlan> EventPlannerLoadComPletion;
        /// <summary>
        /// 方案人加载完成201
        /// </summary>
        public event Action<List<lotteryAndPlannerData>> EventPlannerLoadComPletion201;
        /// <summary>
        /// 彩种 ID加载完成
        /// </summary>
        public event Action<List<LotteryId>> EventLotteryIdLoadComPletion;
        /// <summary>
        /// 历史计划加载完成
        /// </summary>
        public event Action<List<historyPlay>> EventHistoryPlanLoadCompletion;
        /// <summary>
        /// 新彩种加载完成
        /// </summary>
        public event Action<nextPlan> EventNewLotteryLoadComPletion;
        /// <summary>
        /// 方案加载完成
        /// </summary>
        public event Action<List<PlanResult>, List<string>> EventPlanResultLoadComPletion;
        /// <summary>
        /// 所有方案结果加载完成
        /// </summary>
        public event Action<List<PlanResult>> EventAllPlanResultLoadComPletion;
        /// <summary>
        /// 接收到广告数据
        /// </summary>
        public event Action<List<Softad>> EventSoftAdLoadComPlention;
        public event Action<CustomerServiceQQ> EventCustomerServiceQQLoadComPlention;
        /// <summary>
        /// Recreated by each GetHisToryPlanAndNewPlan call, which disposes the previous timer
        /// first, so only one countdown timer runs per handler.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Recomputed by Timer_Elapsed every second. It stays at its default zero until the timer
        /// first fires.
        /// </summary>
        private TimeSpan _nextPlanLeftTime;
        /// <summary>
        /// Last next draw time, taken from a newPlay reply or an MQTT lottery push. The countdown
        /// counts toward it.
        /// </summary>
        private DateTime _nextPlan;
        /// <summary>
        /// Formatting is left to TimeTools.LotteryTime, and the value is only as fresh as the last
        /// one-second tick.
        /// </summary>
        public string NextPlanLeftTime { get => TimeTools.LotteryTime(_nextPlanLeftTime); }
        /// <summary>
        /// Kept from the constructor to choose the planner request in GetPlanner and to build the
        /// planUpdata topic in ReceiveNewPlay.
        /// </summary>
        public string softID;
        /// <summary>
        /// 是否获取当天所有方案
        /// </summary>
        public bool AllDay;


        public HaoYunLaiMsgHandler(string uri, int port, string softId, IMsgBox msgBox, string splitStr = "&sup;") : base(uri, port, softId, msgBox, splitStr)
        {
            softID = softId;
            // Without this subscription, MQTT pushes (new draws, plan update notices, token expiry
            // and p2p plan results) would never reach ReceiveMqttMessage.
            connRead.CommLineEvent += ReceiveMqttMessage;
        }

   

        /// <summary>
        /// Dispatches a socket reply by its title. The two plan result titles are deserialized to
        /// PlanResultData here, the other handlers receive the raw JSON string, and any title not
        /// listed goes to the base class.
        /// </summary>
        public override void ReceiveAnalyticDataToView(string data, string title)
        {
            switch (title)
            {
                case "version"://接收版本号
                    ReceiveVersion(data);
                    break;
                case "getPlanner"://接收方案发表人
                    ReceiveGetPlanner(data);
                    break;
                case "newGetPlanner"://接收方案发表人
                    ReceiveNewGetPlanner(data);
                    break;
                case "newPlay":  //获取最新奖期
                    ReceiveNewPlay(data);
                    break;
                case "softad"://广告
                    ReceiveSoftad(data);
                    break;
                case "customerServiceQQ"://客服QQ
                    ReceiveGetCustomerServiceQQ(data);
                    break;
                case "getLotteryId":   //查询彩种ID
                    ReceiveGetLotteryId(data);
                    break;
                case "getPlanResult":  //获取彩期方案
                    ReceiveGetPlanResult(Json<PlanResultData>(data));
                    break;
                case "getPlanResult2"://获取彩期一个计划方案
                    ReceiveGetOnePlanResult(Json<PlanResultData>(data));
                    break;
                case "historyPlay":  //获取历史计划表
                    ReceiveHistoryPlay(data);
                    break;
                case "planUpDate":
                    ReceivePlanUpdatePush(data);
                    break;
                case "GetMQTTToken":
                    ReceiveGetMQTTToken(data);
                    break; 
                default:
                    base.ReceiveAnalyticDataToView(data,title);
                    break;
            }
        }

        /// <summary>
        /// 更新版本
        /// </summary>
        public void VersionUpdata()
        {
            this._server.version();
        }

        /// <summary>
        /// 查询彩种ID
        /// </summary>
        public void GetLotteryId()
        {
            this._server.GetLotteryId();
        }

        /// <summary>
        /// 查询最新计划与历史计划
        /// </summary>
        public void GetHisToryPlanAndNewPlan(string phasecount, string planner)
        {
            // Both requests use the lotteryId field. Their replies arrive separately, titled
            // newPlay and historyPlay, and raise EventNewLotteryLoadComPletion and
            // EventHistoryPlanLoadCompletion.
            this._server.newPlay(lotteryId);
            this._server.historyPlay(lotteryId);
            // Disposing first keeps repeated calls from leaving older timers running that would
            // all write the same field.
            timer?.Dispose();
            timer = new System.Timers.Timer();
            timer.Elapsed += Timer_Elapsed;
            // Ticks every second. Elapsed runs on a thread-pool thread, so _nextPlanLeftTime is
            // written off the caller's thread.
            timer.Interval = 1000;
            timer.Start();
        }

        /// <summary>
        /// 获取广告数据
        /// </summary>
        public void GetSoftAd()
        {
            _server.softad();
        }
        /// <summary>
        /// 获取客服QQ
        /// </summary>
        public void GetCustomerServiceQQ()
        {
            _server.GetCustomerServiceQQ();

        }


        /// <summary>
        /// 获取最新奖期数据
        /// </summary>
        public void NewPlay(bool v)
        {
            // Drops the current topic subscriptions before asking for the new draw. ReceiveNewPlay
            // then subscribes again with the current lotteryId, so after a lottery switch no
            // pushes for the previous lottery arrive.
            if (connRead.topics.Count != 0)
            {
                connRead.UnSubscribe();
            }
            this._server.newPlay(lotteryId);
        }

        /// <summary>
        /// 获取方案发表人
        /// </summary>
        public void GetPlanner()
        {
            // Soft IDs 104, 105 and 106 use the getPlanner command, whose reply ReceiveGetPlanner
            // turns into a PlannerAndPlan. Every other ID uses newGetPlanner, whose reply
            // ReceiveNewGetPlanner turns into a list that is also stored in
            // LotteryAndPlannerDatas.
            if (softID == "104" || softID == "105" || softID == "106")
            {
                this._server.getPlanner();
            }
            else
            {
                this._server.getPlanners();
            }
        }

        /// <summary>
        /// 获取方案
        /// </summary>
        /// <param name="phasecount">期数</param>
        /// <param name="planer">计划方案</param>
        public void GetPlanResult(string phasecount, string planer)
        {
            // The phase count and planner are recorded even when nothing is sent, so a later
            // GetNewPlans or ReceivePlanUpdatePush refresh uses them.
            Phasecount = phasecount;
            Planner = planer;
            // With no selected plan names, no request goes out and no result event follows.
            if (PlanName.Count == 0)
            {
                return;
            }
            // All selected names travel as one JSON array string in the planname field; for
            // example, PlanName A and B becomes ["A","B"].
            var str = JsonConvert.SerializeObject(PlanName);
            // This overload sends AllDay as false but leaves the AllDay field unchanged.
            this._server.getPlanInfoMQTT(phasecount, planer, str, lotteryId, ClientId, false);
        }


        /// <summary>
        /// 获取方案
        /// </summary>
        /// <param name="phasecount">期数</param>
        /// <param name="planer">计划方案</param>
        /// <param name="isAllDay">是否全部</param>
        public void GetPlanResult(string phasecount, string planer,bool isAllDay)
        {
            Phasecount = phasecount;
            Planner = planer;
            // Stored because push-driven refreshes call this overload with the field, which keeps
            // the same whole-day choice.
            AllDay = isAllDay;
            if (PlanName.Count == 0)
            {
                return;
            }

            var str = JsonConvert.SerializeObject(PlanName);
            this._server.getPlanInfoMQTT( phasecount, planer, str, lotteryId, ClientId,AllDay);

        }

        /// <summary>
        /// 获取一个方案
        /// </summary>
        /// <param name="phasecount"></param>
        /// <param name="planer"></param>
        /// <param name="planname"></param>
        /// <param name="isAllDay"></param>
        public void GetOnePlanResult(string phasecount, string planer, string planname,bool isAllDay)
        {
            Phasecount = phasecount;
            Planner = planer;
            AllDay = isAllDay;
            // The name is appended to the selection so later full refreshes include it, while this
            // request carries only that one name. List.Add keeps duplicates.
            PlanName.Add(planname);
            var str = JsonConvert.SerializeObject(new List<string> { planname });
            this._server.getPlanInfoMQTT(phasecount, planer, str, lotteryId, ClientId, AllDay);
        }

        public void GetOnePlanResult(string phasecount, string planer,string planname)
        {
            Phasecount = phasecount;
            Planner = planer;

            // Works like the four-argument overload, but sends AllDay as false and does not touch
            // the AllDay field.
            PlanName.Add(planname);
            var str = JsonConvert.SerializeObject(new List<string> { planname });
            this._server.getPlanInfoMQTT(phasecount, planer, str, lotteryId, ClientId, false);
        }
        public void RemoveCheckPlan(string name)
        {
            // List.Remove takes out only the first matching entry, so a name added twice stays
            // selected once.
            PlanName.Remove(name);
        }
        /// <summary>
        /// 移除所有check
        /// </summary>
        public void RemoveCheckPlanAll()
        {
            // After clearing, GetPlanResult sends nothing until a name is added again.
            PlanName.Clear();
        }
        /// <summary>
        /// 退出登录
        /// </summary>
        public void quitLogin()
        {
            ExitLogin();
        }

        private void ReceiveVersion(string data)
        {
            var temp = Json<VersionNew>(data);
            // Only a strictly higher server version raises the update event. For example, ver 2.3
            // against 2.2 raises it, while 2.2 does not.
            if (temp.ver > Version)
            {
                EventVersionUpdata?.Invoke(temp);
            }
        }

        /// <summary>
        /// 接收方案发表人
        /// </summary>
        /// <param name="data"></param>
        private void ReceiveGetPlanner(string data)
        {
            var temp = Json<PlannerAndPlan>(data);
            EventPlannerLoadComPletion?.Invoke(temp);
        }


        /// <summary>
        /// 接收方案发表人
        /// </summary>
        /// <param name="data"></param>
        private void ReceiveNewGetPlanner(string data)
        {
            var temp = Json<List< lotteryAndPlannerData>>(data);
            // Stored before the event is raised, so handlers can read LotteryAndPlannerDatas as
            // well as the argument.
            LotteryAndPlannerDatas = temp;
           
            EventPlannerLoadComPletion201?.Invoke(temp);
        }

        /// <summary>
        /// 获取历史计划
        /// </summary>
        public void HistoryPlay()
        {
            this._server.historyPlay(lotteryId);
        }

        /// <summary>
        /// 计划返回
        /// </summary>
        /// <param name="data"></param>
        private void ReceiveNewPlay(string data)
        {
            var temp = Json<nextPlan>(data);
            // Stored for the countdown computed in Timer_Elapsed.
            _nextPlan = temp.next_time;
            EventNewLotteryLoadComPletion?.Invoke(temp);
            // Topics are subscribed only once a token is held. One topic carries new draws for
            // this lottery; the other carries plan update notices for this soft ID and lottery.
            if (this.AliToken != "")
            {
                connRead?.Subscribe(new string[] { init.parentTopic + "/user/lottery/" + lotteryId });
                connRead?.Subscribe(new string[] { init.parentTopic +"/user/planUpdata/"+softID + "/" + lotteryId });

            }
        }

        /// <summary>
        /// Routes a push by topic level: level 1 selects p2p plan results or token expiry, and
        /// level 2 selects lottery draws or plan update notices. With a single-level parentTopic P,
        /// the topic P/user/lottery/7 splits into P, user, lottery and 7, so the first switch
        /// matches nothing and the second calls NewLotteryNum.
        /// </summary>
        private void ReceiveMqttMessage(string topic, string commLine)
        {
            var topicLevels = topic.Split('/');

            switch (topicLevels[1])
            {
                case "p2p":
                    // Breaks rather than returns, so level 2 of the same topic is still examined
                    // after a p2p message.
                    ReceiveNewPlans(commLine);
                    break;
                case "tokenExpireNotice":
                    // Asks for a fresh token and returns before the level 2 check. A reply titled
                    // GetMQTTToken reaches ReceiveGetMQTTToken, which reconnects.
                    GetMQTTToken();
                    Console.WriteLine("token过期");
                    return;
            }

            // A topic with fewer than three levels makes this index throw
            // IndexOutOfRangeException.
            switch (topicLevels[2])
            {
                case "lottery":
                    NewLotteryNum(commLine);
                    break;
                case "planUpdata":
                    GetNewPlans(commLine);
                    break;
            }

        }

        private void ReceiveGetMQTTToken(string data)
        {
            // Reconnects the MQTT connection with the aliToken field of the reply. If that field
            // is missing, ToString is called on null and throws.
            connRead.ReConnect(JObject.Parse(data)["aliToken"].ToString());
        }

        private void NewLotteryNum(string commLine)
        {
            // Handles a pushed draw the same way ReceiveNewPlay handles a reply, but without
            // subscribing again.
            var temp = Json<nextPlan>(commLine);
            _nextPlan = temp.next_time;
            EventNewLotteryLoadComPletion?.Invoke(temp);
        }

        private void GetNewPlans(string commLine)
        {
            // A push body of the literal text false means there is nothing to refresh. Any other
            // body triggers a full plan request with the stored phase count, planner, selection
            // and AllDay.
            if (commLine == "false")
            {
                return;
            }

            this.GetPlanResult(Phasecount, Planner,AllDay);
        }

        private void ReceiveNewPlans(string commLine)
        {
            // The JSON starts at the first space, which drops the leading word of the message; the
            // deserializer ignores the space that is kept. If there is no space, IndexOf gives -1
            // and Substring throws.
            var temp = JsonConvert.DeserializeObject<PlanResultData>(commLine.Substring(commLine.IndexOf(' ')));
            // With exactly one selected name, the result goes to the all-results event. Otherwise,
            // a single returned plan goes to the one-plan event with a null second argument, and
            // several plans go to the all-results event.
            if (PlanName.Count == 1)
            {
                EventAllPlanResultLoadComPletion?.Invoke(temp.planDatas);
                return;
            }

            if (temp.planDatas.Count == 1)
            {
                EventPlanResultLoadComPletion?.Invoke(temp.planDatas, null);
            }
            else
            {
                EventAllPlanResultLoadComPletion?.Invoke(temp.planDatas);
            }
        }

        /// <summary>
        /// 接收广告数据
        /// </summary>
        private void ReceiveSoftad(string data)
        {
            var temp = Json<List<Softad>>(data);
            EventSoftAdLoadComPlention?.Invoke(temp);
        }

        /// <summary>
        /// 接收客服QQ
        /// </summary>
        /// <param name="data"></param>
        private void ReceiveGetCustomerServiceQQ(string data)
        {
            var temp = Json<CustomerServiceQQ>(data);

            EventCustomerServiceQQLoadComPlention?.Invoke(temp);
        }

        /// <summary>
        /// 接收LotteryId
        /// </summary>
        /// <param name="data"></param>
        private void ReceiveGetLotteryId(string data)
        {
            var temp = Json<List<LotteryId>>(data);
            // Kept so callers can look up lottery IDs later without another request.
            LotteryAndId = temp;
            EventLotteryIdLoadComPletion?.Invoke(temp);
        }

        protected void ReceiveGetPlanResult(PlanResultData data)
        {
            EventAllPlanResultLoadComPletion?.Invoke(data.planDatas);
        }

        private void ReceiveGetOnePlanResult(PlanResultData data)
        {
            EventPlanResultLoadComPletion?.Invoke(data.planDatas, null);
        }
        /// <summary>
        /// 接收历史计划返回json
        /// </summary>
        /// <param name="data">json字符串</param>
        private void ReceiveHistoryPlay(string data)
        {

            var temp = Json<historyPlays>(data);

            // Only the historyPlay list inside the reply object is passed on.
            EventHistoryPlanLoadCompletion?.Invoke(temp.historyPlay);
        }

        /// <summary>
        /// 计划更新推送
        /// </summary>
        /// <param name="data"></param>
        protected virtual void ReceivePlanUpdatePush(string data)
        {
            var temp = Json<PlanUpdatePush>(data);

            // Pushes for other lotteries are ignored. A match refreshes the history and requests
            // the plan results again with the stored selection.
            if (temp.lid == lotteryId)
            {
                HistoryPlay();
                this.GetPlanResult(Phasecount, Planner,AllDay);
            }
        }


        private void _server_eventQuitLogin()
        {
            evnetUserDueHandle?.Invoke();
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Server time is taken as local time minus the stored difference. For example, a next
            // draw at 12:05:00 with local time 12:03:30 and a 30 s difference gives a server time
            // of 12:03:00 and 2 minutes left. Past the draw time, the span goes negative.
            _nextPlanLeftTime = _nextPlan - (DateTime.Now - _ServerTimeAndLocalTimeDifference);

        }

        protected override void OverdueUserRecharge()
        {
            // The new draw and history are requested again for the current lottery only when
            // UserExpiry is set.
            if (UserExpiry)
            {
                _server.newPlay(lotteryId);
                _server.historyPlay(lotteryId);
            }
        }

        protected override void ConnetNewPlay()
        {
            // Override of a base hook that requests the current draw for lotteryId again.
            _server.newPlay(lotteryId);

        }
    }
}
