/*
 * Tests each client feature in a short test, using the message handlers against the PlanServer
 * started by the shared StandIn fixture. Most tests follow one pattern. A test gets a handler from
 * Handler or NewUser and sends a request. It then either waits for the handler's completion event
 * through Await, or waits in the shared Box for the prompt text the handler shows. Features that
 * need a paying member first call Paid, which recharges with a new card and waits for the MQTT
 * reconnect. Each test registers its users under names from NewName, so the tests share one server
 * without reusing a user.
 */
using Socket.DataPackRecive;
using Socket.MsgHandler;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Socket.Tests
{
    /// <summary>
    /// 每个功能一个短测试，经由调用方会用的消息处理器，连替身服务器
    /// </summary>
    [Collection("stand-in")]
    public class JobTests : Steps
    {
        public JobTests(StandIn standIn) : base(standIn)
        {
        }

        [Fact]
        public void Login_GivesMemberTimeTokenAndPowers()
        {
            // NewUser registers with password "123456" and QQ "12345" and logs in; a new user has
            // no paid time, so the expiry flag is set and the remaining-time text reads "已到期".
            var handler = NewUser();
            Assert.True(handler.UserExpiry);
            Assert.Equal("已到期", handler.StrReTime);
            Assert.False(string.IsNullOrEmpty(handler.token));
            Assert.Equal(new[] { 1, 2 }, handler.PowerList.Select(p => p.val));
            Assert.Equal(1, handler.Power);
            Assert.True(handler.NoQun);
            // ClientId is a fixed prefix plus the MD5 of soft id and name, so two different
            // Chinese names must give two different ids.
            Assert.NotEqual(ClientId("101", "张伟01"), ClientId("101", "王芳01")); // 中文用户名各有自己的 MQTT 客户端ID

            var other = Handler();
            var logged = false;
            other.eventLogin += ok => logged = true;
            // A wrong password must only show the error prompt; the flag is checked after the
            // prompt arrives, so the reply has already been handled.
            other.Login(handler.UserName, "wrong1");
            _box.Wait("error 用户名或密码错误");
            Assert.False(logged);
        }

        [Fact]
        public void Register_ValidatesAndRefusesTakenName()
        {
            var handler = Handler();
            var name = NewName();
            // Await subscribes to eventRegister before calling register, so a fast reply cannot be
            // missed.
            Assert.True(Await<bool>(h => handler.eventRegister += h, () => handler.register(name, "123456", "123456", "12345", "")));
            _box.Wait("注册成功！");

            handler.register("abc", "12345", "54321", "1234", "");
            // When every field breaks its rule, all four messages come in one prompt: name "abc"
            // is too short, password "12345" is under six characters, the repeat differs and QQ
            // "1234" is too short.
            _box.Wait("用户名要求大于4位。密码应大于等于6位！密码与重复密码不相等！QQ号应大于5位！");
            // Reusing the name registered above must be refused by the server.
            handler.register(name, "123456", "123456", "12345", "");
            _box.Wait("error 用户名已存在");
            // Only the mismatch message is expected here, because the other fields are valid.
            handler.register(NewName(), "123456", "654321", "12345", "");
            _box.Wait("密码与重复密码不相等！");
        }

        [Fact]
        public void PhoneRegister_WithAndWithoutMemberCode()
        {
            var parent = NewUser();
            var handler = Handler();
            // The prefix plus a unique NewName keeps each phone number distinct across tests.
            var phone = "138" + NewName();
            handler.sendVertifyCode("101", phone);
            // The code is sent without a reply to wait for, so the test polls the server until it
            // holds a code for this phone.
            Until(() => _standIn.Server.SmsCode(phone) != null);
            // A code that was never issued must be rejected before the real one is used.
            handler.RegisterPhone("101", phone, "000000x", "123456", "123456");
            _box.Wait("error 验证码错误");
            Assert.True(Await<bool>(h => handler.eventPhoneRegister += h, () => handler.RegisterPhone("101", phone, _standIn.Server.SmsCode(phone), "123456", "123456")));
            Login(handler, phone);

            var child = "139" + NewName();
            handler.sendVertifyCode("101", child);
            Until(() => _standIn.Server.SmsCode(child) != null);
            // Passing parent.code as the last argument makes the second phone a subordinate of
            // parent, so GetSubordinateUser on parent lists exactly that phone.
            Await<bool>(h => handler.eventPhoneRegister += h, () => handler.RegisterPhone("101", child, _standIn.Server.SmsCode(child), "123456", "123456", parent.code));
            var subs = Await<List<SubordinateUser>>(h => parent.eventReceiveSubordinateUser += h, parent.GetSubordinateUser);
            Assert.Equal(new[] { child }, subs.Select(s => s.Username));
        }

        [Fact]
        public void ChangePassword_NewOneLogsIn()
        {
            var handler = NewUser();
            // The old password is checked first, so a wrong one fails even though the new pair
            // matches.
            handler.ChangePasswork("badold", "654321", "654321");
            _box.Wait("error 原密码错误");
            Assert.True(Await<bool>(h => handler.eventChangePassWord += h, () => handler.ChangePasswork("123456", "654321", "654321")));
            // Logging in on a fresh handler with the new password shows the change was stored.
            Login(Handler(), handler.UserName, "654321");
        }

        [Fact]
        public void RetrievePasswordByQQ()
        {
            var name = NewUser().UserName;
            var handler = Handler();
            // NewUser registered QQ "12345", so "99999" must fail and "12345" must succeed.
            handler.retrieveThePassword(name, "99999", "654321", "654321");
            _box.Wait("error 用户名或QQ不正确");
            Assert.True(Await<bool>(h => handler.eventRetrieveThePassword += h, () => handler.retrieveThePassword(name, "12345", "654321", "654321")));
            Login(handler, name, "654321");
        }

        [Fact]
        public void RetrievePasswordByPhone()
        {
            var handler = Handler();
            var phone = "137" + NewName();
            handler.sendVertifyCode("101", phone);
            Until(() => _standIn.Server.SmsCode(phone) != null);
            Await<bool>(h => handler.eventPhoneRegister += h, () => handler.RegisterPhone("101", phone, _standIn.Server.SmsCode(phone), "123456", "123456"));
            // A second code is requested for the retrieval step after the phone account exists.
            handler.sendVertifyCode("101", phone);
            Until(() => _standIn.Server.SmsCode(phone) != null);
            Assert.True(Await<bool>(h => handler.eventRetrievePassWordForPhone += h, () => handler.FuncRetrievePassWordForPhone(phone, _standIn.Server.SmsCode(phone), "654321", "654321", "101")));
            Login(handler, phone, "654321");
        }

        [Fact]
        public void RechargeCard_RefreshesMemberTimeTokenAndPlays()
        {
            var handler = NewUser();
            var plays = new List<string>();
            handler.EventNewLotteryLoadComPletion += p => plays.Add("newPlay");
            handler.EventHistoryPlanLoadCompletion += p => plays.Add("historyPlay");
            // An unknown card must be refused before a real card is used.
            handler.rechargeCode("no-such-card");
            _box.Wait("error 充值卡无效或已使用");

            // A successful recharge should reload the newest and then the history plans, in that
            // order, and clear the expiry flag.
            Paid(handler);
            _box.Wait("充值成功！");
            Assert.Equal(new[] { "newPlay", "historyPlay" }, plays);
            Assert.False(handler.UserExpiry);
            // StrReTime changes without an event, so the test polls until it shows the new 30-unit
            // time minus the seconds already passed.
            Until(() => handler.StrReTime.StartsWith("29天23小时"));
        }

        [Fact]
        public void BuyCardLinks()
        {
            var handler = Handler();
            // The card links need no login, so a bare handler is enough.
            var links = Await<List<RechargeLinkList>>(h => handler.eventBuyRechangeCode += h, handler.buyRechangeCode);
            Assert.Equal(new[] { "日卡", "月卡" }, links.Select(l => l.title));
        }

        [Fact]
        public void ScoreExchange_RefusedWithoutPoints()
        {
            var handler = NewUser();
            var exchanged = false;
            handler.eventScoreExDate += () => exchanged = true;
            // A new user has no points, so the exchange must show the error and never raise
            // eventScoreExDate.
            handler.scoreExDate("1", "1", "1");
            _box.Wait("error 积分不足");
            Assert.False(exchanged);
        }

        [Fact]
        public void StartAdvert()
        {
            var handler = Handler();
            var ad = Await<StartAdvertising>(h => handler.eventAdvertisement += h, handler.Advertisement);
            Assert.Equal(new[] { "10002", "10003" }, ad.qq2);
            Assert.Equal("notice", ad.ServerConfigs[0].key);
        }

        [Fact]
        public void Heartbeat_ReconnectsAfterDroppedConnection()
        {
            var handler = NewUser();
            handler.lotteryId = "1";
            // Waits for a heartbeat reply so the connection is known to be live before the server
            // drops it.
            Until(() => handler.HeartBeatRetrun);
            _standIn.Server.Kick(handler.UserName);
            // 心跳无回应后重连、重新登录，再取最新奖期（未付费用户被拒）
            _box.Wait("error 会员已到期", timeout: TimeSpan.FromSeconds(25));
            // After the reconnect the handler must still answer requests; the server data has two
            // lotteries.
            Assert.Equal(2, Await<List<LotteryId>>(h => handler.EventLotteryIdLoadComPletion += h, handler.GetLotteryId).Count);
        }

        [Fact]
        public void ForcedLogout_AndQuitLogin()
        {
            var first = NewUser();
            var forced = false;
            // evnetUserDueHandle is a plain delegate, so it is assigned rather than added to.
            first.evnetUserDueHandle = () => forced = true;
            // Logging the same name in on a second handler should make the first handler report,
            // through evnetUserDueHandle, that it was forced out.
            var second = Login(Handler(), first.UserName);
            Until(() => forced);
            // quitLogin is expected to call the same delegate on the second handler, so the
            // wrapper completes Await with true.
            Assert.True(Await<bool>(h => second.evnetUserDueHandle = () => h(true), second.quitLogin));
        }

        [Fact]
        public void VersionCheck_OffersNewer()
        {
            var handler = Handler();
            var version = Await<VersionNew>(h => handler.EventVersionUpdata += h, handler.VersionUpdata);
            Assert.Equal(2.3, version.ver);
        }

        [Fact]
        public void Lotteries()
        {
            var handler = Handler();
            var lotteries = Await<List<LotteryId>>(h => handler.EventLotteryIdLoadComPletion += h, handler.GetLotteryId);
            Assert.Equal(new[] { "1", "2" }, lotteries.Select(l => l.Lottery_id));
            // Assert.Same checks that LotteryAndId holds the very list the event carried.
            Assert.Same(lotteries, handler.LotteryAndId);
        }

        [Fact]
        public void Planners_BySoftId()
        {
            // With soft id "105" the planners arrive as one PlannerAndPlan on
            // EventPlannerLoadComPletion; with the default "101" they arrive per lottery on
            // EventPlannerLoadComPletion201.
            var old = Handler("105");
            var planners = Await<PlannerAndPlan>(h => old.EventPlannerLoadComPletion += h, old.GetPlanner);
            Assert.Equal(new[] { "张老师", "李老师" }, planners.planer);
            var handler = Handler();
            var byLottery = Await<List<lotteryAndPlannerData>>(h => handler.EventPlannerLoadComPletion201 += h, handler.GetPlanner);
            // The handler also keeps the per-lottery data in LotteryAndPlannerDatas, which is read
            // here for lottery "2".
            Assert.Equal("冠军定位", handler.LotteryAndPlannerDatas.Single(l => l.lotteryId == "2").lotteryData.planname[0].content[0]);
        }

        [Fact]
        public void ExpiredUser_IsRefusedPlanData()
        {
            // A KLineMsgHandler is needed because GetKLineDatas is only called on that type, so
            // one unpaid user can send all four plan requests.
            var handler = new KLineMsgHandler("127.0.0.1", _standIn.Port, "101", _box);
            NewUser(handler);
            handler.lotteryId = "1";
            handler.GetHisToryPlanAndNewPlan("3", "张老师");
            handler.GetOnePlanResult("3", "张老师", "一星定位");
            handler.GetOmissionAnalysis("1", "张老师", "3");
            handler.GetKLineDatas();
            // Every refused request shows the same text, so Box.Wait counts repeats of it; here it
            // waits for five.
            _box.Wait("error 会员已到期", 5);
        }

        [Fact]
        public void LatestDrawHistoryAndCountdown()
        {
            // Paid returns its handler, so it can wrap NewUser directly.
            var handler = Paid(NewUser());
            List<historyPlay> history = null;
            handler.EventHistoryPlanLoadCompletion += h => history = h;
            var next = Await<nextPlan>(h => handler.EventNewLotteryLoadComPletion += h, () => handler.GetHisToryPlanAndNewPlan("3", "张老师"));
            Until(() => history != null);
            // The newest draw's number must equal the first history entry.
            Assert.Equal(next.num, history[0].num);
            Assert.True(next.next_time > next.date_time);
            // NextPlanLeftTime counts down without an event, so the test polls until it leaves
            // "00:00:00" and then expects under three minutes: the pattern allows 00:00:00 to
            // 00:02:59.
            Until(() => handler.NextPlanLeftTime != "00:00:00");
            Assert.Matches(@"^00:0[0-2]:\d\d$", handler.NextPlanLeftTime);
        }

        [Fact]
        public void PlanResults_OneAllAndRemove()
        {
            var handler = Paid(NewUser());
            var one = Await<List<PlanResult>>(h => handler.EventAllPlanResultLoadComPletion += h, () => handler.GetOnePlanResult("3", "张老师", "一星定位"));
            Assert.Equal("1,3,5,7,9", one.Single().plan);
            // With false as the last argument, the result arrives on
            // EventPlanResultLoadComPletion, and the wrapper drops its second argument.
            var second = Await<List<PlanResult>>(h => handler.EventPlanResultLoadComPletion += (l, n) => h(l), () => handler.GetOnePlanResult("3", "张老师", "后二组选", false));
            Assert.Equal("后二组选", second.Single().planname);
            // GetPlanResult returns every plan chosen so far, in the order they were added.
            var all = Await<List<PlanResult>>(h => handler.EventAllPlanResultLoadComPletion += h, () => handler.GetPlanResult("3", "张老师"));
            Assert.Equal(new[] { "一星定位", "后二组选" }, all.Select(p => p.planname));
            // RemoveCheckPlan changes PlanName locally, with no event to wait for.
            handler.RemoveCheckPlan("一星定位");
            Assert.Equal(new[] { "后二组选" }, handler.PlanName);
        }

        [Fact]
        public void LivePushes_NewDrawPlanUpdateAndTokenNotice()
        {
            var handler = Paid(NewUser());
            Await<List<PlanResult>>(h => handler.EventAllPlanResultLoadComPletion += h, () => handler.GetOnePlanResult("3", "张老师", "一星定位"));
            // NewPlay fetches the current draw, and Sync then makes sure earlier replies are
            // handled before the counters below are attached.
            var last = Await<nextPlan>(h => handler.EventNewLotteryLoadComPletion += h, () => handler.NewPlay(true));
            Sync(handler);
            List<historyPlay> history = null;
            handler.EventHistoryPlanLoadCompletion += h => history = h;
            var replans = 0;
            handler.EventAllPlanResultLoadComPletion += p => replans++;
            // Draw pushes a new draw for lottery "1". The client must raise the newest-draw event
            // with the next number, refresh history and reload plan results at least twice.
            var drawn = Await<nextPlan>(h => handler.EventNewLotteryLoadComPletion += h, () => _standIn.Server.Draw("1"));
            Assert.Equal(long.Parse(last.num) + 1, long.Parse(drawn.num));
            Until(() => history?[0].num == drawn.num && replans >= 2);

            // token 快到期时的通知：取新 token 并重连
            var seconds = _standIn.Server.TokenSeconds;
            // A 61-second token life applies to the next login only; it is restored right after
            // registration.
            _standIn.Server.TokenSeconds = 61;
            var name = NewName();
            var connects = 0;
            // Counts MQTT connects only for this new user's client id.
            _standIn.Server.MqttConnected += id => { if (id == ClientId("101", name)) connects++; };
            NewUser(Handler(), name);
            _standIn.Server.TokenSeconds = seconds;
            // Two connects are the first one and the reconnect with the new token.
            Until(() => connects == 2);
        }

        [Fact]
        public void NewPlay_UnsubscribesOldLottery()
        {
            var handler = Paid(NewUser());
            Await<nextPlan>(h => handler.EventNewLotteryLoadComPletion += h, () => handler.NewPlay(true));
            Sync(handler);
            // Switching lotteryId and calling NewPlay again should stop pushes for lottery "1".
            handler.lotteryId = "2";
            Await<nextPlan>(h => handler.EventNewLotteryLoadComPletion += h, () => handler.NewPlay(true));
            Sync(handler);
            var pushed = new List<string>();
            handler.EventNewLotteryLoadComPletion += p => pushed.Add(p.num);
            _standIn.Server.Draw("1");
            _standIn.Server.Draw("2");
            // Draws are pushed for both lotteries, and exactly one of them must reach the handler.
            Until(() => pushed.Count > 0);
            Assert.Single(pushed);
            Assert.DoesNotContain("2026", pushed[0]);
        }

        [Fact]
        public void SoftAds()
        {
            var handler = Handler();
            var ads = Await<List<Softad>>(h => handler.EventSoftAdLoadComPlention += h, handler.GetSoftAd);
            Assert.Equal("top", ads.Single().img_wz);
        }

        [Fact]
        public void CustomerServiceQQ()
        {
            var handler = Handler();
            var qq = Await<CustomerServiceQQ>(h => handler.EventCustomerServiceQQLoadComPlention += h, handler.GetCustomerServiceQQ);
            Assert.Equal("20001", qq.Qgroup);
        }

        [Fact]
        public void HomePage()
        {
            var handler = Handler();
            var page = Await<HomePageData>(h => handler.eventRecieveHomePageData += h, handler.GetHomePageData);
            Assert.Equal("公告", page.Notice.Single().NoticeName);
        }

        [Fact]
        public void Popularity()
        {
            var handler = Handler();
            var list = Await<List<popularity>>(h => handler.eventReceivePopularityData += h, handler.GetPopularityData);
            Assert.Equal(128, list.Single().Popularity);
        }

        [Fact]
        public void OmissionAnalysis()
        {
            var handler = Paid(NewUser());
            var rows = Await<List<Omission>>(h => handler.eventReceiveOmissionAnalysisData += h, () => handler.GetOmissionAnalysis("2", "李老师", "3"));
            Assert.Equal("冠军定位", rows.Single().planName);
        }

        [Fact]
        public void UploadPayVoucher_AndPointsRebateInfo()
        {
            var handler = NewUser();
            var info = Await<ReturnIntegral>(h => handler.eventReceiveReturnIntegral += h, () => handler.GetReturnIntegral(handler.token, handler.UserName, "101"));
            // A new user has a score of "0", a balance of "0", no lock and no real name.
            Assert.Equal(("0", "0", false, null), (info.score, info.account, info.PlayLock, info.RealName));
            // eventUpLoadPaySuccess carries no value, so the wrapper completes Await with true.
            Assert.True(Await<bool>(h => handler.eventUpLoadPaySuccess += () => h(true), () => handler.uploadPay("img-base64", "ali", "张三")));
            info = Await<ReturnIntegral>(h => handler.eventReceiveReturnIntegral += h, () => handler.GetReturnIntegral(handler.token, handler.UserName, "101"));
            // The uploaded name and image must come back in the rebate info.
            Assert.Equal(("张三", "img-base64"), (info.RealName, info.payAliUrl));
        }

        [Fact]
        public void Withdrawal_AndItsRecords()
        {
            var handler = NewUser();
            // With a balance of 100, withdrawing 30 succeeds and then 80 is refused, because only
            // 70 is left.
            _standIn.Server.SetAccount(handler.UserName, 100);
            Assert.True(Await<bool>(h => handler.eventReceiveWithdrawal += () => h(true), () => handler.Withdrawal("30", "ali")));
            handler.Withdrawal("80", "ali");
            _box.Wait("error 余额不足");
            // Only the accepted withdrawal of 30 is recorded.
            var orders = Await<List<WithdrawalInfors>>(h => handler.eventReceivewithdrawalInfors += h, handler.withdrawalInfors);
            Assert.Equal("30", orders.Single().Amount);
        }

        [Fact]
        public void Subordinates_AndRebateRecords()
        {
            var parent = NewUser();
            // The child registers with the parent's code and then pays with a 30 card; the parent
            // then sees one rebate record of "30" for that child.
            var child = Paid(NewUser(Handler(), code: parent.code));
            var subs = Await<List<SubordinateUser>>(h => parent.eventReceiveSubordinateUser += h, parent.GetSubordinateUser);
            Assert.Equal(new[] { child.UserName }, subs.Select(s => s.Username));
            var records = Await<List<ReturnRecord>>(h => parent.eventReceiveReturnRecord += h, parent.SubordinateUserReturnRecord);
            Assert.Equal((child.UserName, "30"), (records.Single().SubordinateUserName, records.Single().Amount));
        }

        [Fact]
        public void LockPlayInfo()
        {
            var handler = NewUser();
            // The lock shows up as PlayLock in the rebate info.
            handler.LockUserPlayInfo();
            _box.Wait("锁定成功！");
            Assert.True(Await<ReturnIntegral>(h => handler.eventReceiveReturnIntegral += h, () => handler.GetReturnIntegral(handler.token, handler.UserName, "101")).PlayLock);
        }

        [Fact]
        public void BatchDelete_RemovesSubordinate()
        {
            var parent = NewUser();
            var child = NewUser(Handler(), code: parent.code).UserName;
            // Deleting oneself is refused because a user is not their own subordinate; deleting
            // the real child succeeds and empties the list.
            parent.XWBatchDelete(parent.UserName, parent.token, "101", parent.UserName);
            _box.Wait("error 该用户不是您的下级");
            parent.XWBatchDelete(parent.UserName, parent.token, "101", child);
            _box.Wait("batchDelete 删除成功");
            Assert.Empty(Await<List<SubordinateUser>>(h => parent.eventReceiveSubordinateUser += h, parent.GetSubordinateUser));
        }

        [Fact]
        public void KLineData()
        {
            // NewUser and Paid are generic, so the KLineMsgHandler type is kept and GetKLineDatas
            // can be called.
            var handler = Paid(NewUser(new KLineMsgHandler("127.0.0.1", _standIn.Port, "101", _box)));
            var plays = Await<historyPlays>(h => handler.eventReceiveHistoryPlay += h, handler.GetKLineDatas);
            // The K-line data is for lottery "1", the id Paid sets.
            Assert.Equal("1", plays.lid);
            Assert.NotEmpty(plays.historyPlay);
        }
    }
}
