/*
 * Builds and sends the text commands of the client protocol. Each public method packs its
 * arguments into an anonymous object or a request class, and sendMsg turns that into a command
 * word, a space and Json.NET output, which it hands to the inherited Send. Methods without data
 * send the bare command word. Nothing here waits for an answer: replies go to the IMsgHandler
 * given to the base constructor, and HaoYunLaiMsgHandler handles titles that match several of
 * these command words.
 */
using Socket.SocketBase;
using Socket.DataPackSend;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Text;


namespace Socket.Server
{
    /// <summary>
    /// Defines the methods that HaoYunLaiMsgHandler calls through _server, such as version,
    /// newPlay, historyPlay and getPlanInfoMQTT.
    /// </summary>
    internal class ServerApi : SocketHandler
    {
        /// <summary>
        /// Copied into the soft_id field of the requests that carry one. Some methods take their
        /// own soft ID parameter instead.
        /// </summary>
        protected string softId;
        public ServerApi(string uri, int port, string softId, IMsgHandler msgHandler, IMsgBox msgBox, string splitStr = "&sup;") : base(uri, port, msgHandler, msgBox, splitStr)
        {
            this.softId = softId;
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="pass"></param>
        public void Login(string userid, string pass)
        {
            // Anonymous object property names become the JSON keys, so renaming a property changes
            // the wire format. The password leaves as the lowercase hex MD5 of the input, and
            // devtype is a fixed value.
            var temp = new
            {
                username = userid,
                password = MD5(pass),
                devtype = "2",
                soft_id = softId
            };
            sendMsg("LoginMQTT", temp);
        }

        /// <summary>
        /// 注册
        /// </summary>
        /// <param name="userName">用户名</param>
        /// <param name="passWord">密码</param>
        /// <param name="QQ">QQ号</param>
        public void register(string userName, string passWord,string repassword,string QQ,string code)
        {

            StringBuilder sb = new StringBuilder();

            // Every check runs and each failing message is appended, so one box lists all
            // problems. For example, user abc (3 characters) with password 12345 adds both the
            // user name and the password message. A null argument throws on Length first.
            if (userName.Length < 4)
            {
                sb.Append("用户名要求大于4位。");
            }

            if (passWord.Length < 6)
            {
                sb.Append("密码应大于等于6位！");
            }
            if (repassword != passWord)
            {
                sb.Append("密码与重复密码不相等！");
            }

            if (QQ.Length < 5)
            {
                sb.Append("QQ号应大于5位！");
            }

            // If any check failed, the messages are shown through _msgBox and nothing is sent.
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                _msgBox.Show(sb.ToString());
                return;
            }

            // The password fields go out as entered, not through MD5 as in Login.
            var data = new Register()
            {
                username = userName,
                password = passWord,
                repassword=repassword,
                qq = QQ,
                code = code,
                soft_id = this.softId

            };
            sendMsg("reg", data);
        }

        /// <summary>
        /// 动态验证码
        /// </summary>
        /// <param name="soft_id"></param>
        /// <param name="phone"></param>
        public void vertifyCode(string soft_id,string phone)
        {
            // Uses the soft_id argument rather than the stored softId.
            var data = new
            {
                soft_id = soft_id,
                phone = phone
            };
            sendMsg("regsms", data);
        }

        /// <summary>
        /// 手机注册
        /// </summary>
        /// <param name="soft_id"></param>
        /// <param name="phone"></param>
        /// <param name="code"></param>
        /// <param name="password"></param>
        /// <param name="repassword"></param>
        /// <param name="membercode"></param>
        public void registerPhone(string soft_id, string phone, string code, string password, string repassword, string membercode)
        {
            // Also uses the soft_id argument rather than the stored softId. All six values are
            // sent as given strings.
            var data = new
            {
                soft_id = soft_id,
                phone = phone,
                code = code,
                password = password,
                repassword = repassword,
                membercode = membercode
            };
            sendMsg("phonereg", data);
        }

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="oldpassword"></param>
        /// <param name="newpassword"></param>
        /// <param name="repassword"></param>
        public void pwd(string userName,string oldpassword, string newpassword, string repassword)
        {
            // The payload holds only the three password fields.
            var data = new
            {
                oldpassword = oldpassword,
                newpassword = newpassword,
                repassword = repassword
            };
            sendMsg("pwd", data);
        }


        /// <summary>
        /// 找回密码
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="QQ"></param>
        /// <param name="passWord"></param>
        /// <param name="rePassWord"></param>
        public void retrieveThePassword(string userName,string QQ, string passWord,string rePassWord)
        {
            // The soft_id value comes from the stored field, not from an argument.
            var data = new RetrieveThePassword()
            {
                username = userName,
                qq =QQ,
                password = passWord,
                repassword = rePassWord,
                soft_id = softId

            };

            sendMsg("retrieveThePassword", data);
        }



        /// <summary>
        /// 会员到期时间
        /// </summary>
        public void membertime()
        {
            // No payload: the command word goes out alone.
            sendMsg("membertime");
        }

        /// <summary>
        /// 积分兑换天数
        /// </summary>
        /// <param name="days"></param>
        /// <param name="flag"></param>
        public void scoreExDate(string days,  string flag,string mealid)
        {
            // All three values stay JSON strings, because they are passed as strings.
            var data = new
            {
                days = days,
                flag = flag,
                mealid = mealid

            };
            sendMsg("scoreExDate", data);
        }


        /// <summary>
        /// 储值兑换天数
        /// </summary>
        /// <param name="username"></param>
        /// <param name="days"></param>
        /// <param name="flag"></param>
        /// <param name="mealid"></param>
        public void amountExDate(string username, string days, string flag, string mealid)
        {
            // The payload carries only days, flag and mealid.
            var data = new
            {
                days = days,
                flag = flag,
                mealid = mealid

            };
            sendMsg("amountExDate", data);
        }

        /// <summary>
        /// 充值卡兑换
        /// </summary>
        /// <param name="rechangecode"></param>
        public void rechargeCode(string rechangecode)
        {
            // The key is spelled rechangecode, matching the property name.
            var data = new
            {
                rechangecode = rechangecode
            };
            sendMsg("rechargeCode", data);
        }  

        /// <summary>
        /// 充值卡兑换
        /// </summary>
        /// <param name="rechangecode">充值卡</param>
        /// <param name="qq">绑定QQ</param>
        public void rechargeCode(string rechangecode,string qq)
        {
            var data = new
            {
                rechangecode = rechangecode,
                qq= qq
            };
            // Both rechargeCode overloads send the same command word; this one adds a qq key.
            sendMsg("rechargeCode", data);
        }




        /// <summary>
        /// 积分返回
        /// </summary>
        /// <param name="username"></param>
        public void returnIntegral(string username)
        {
            // Sends the bare command. The three-argument overload sends the same word with token,
            // username and soft_id.
            sendMsg("returnIntegral");
        }



        /// <summary>
        /// 获取广告
        /// </summary>
        public void Advertisement()
        {
            // classid 2 and limit 1 are ints, so they serialize as unquoted JSON numbers, unlike
            // the string arguments of most other requests.
            var data = new
            {
                classid = 2,
                soft_id = softId,
                limit =1
            };
            sendMsg("ad", data);
        }


        /// <summary>
        /// 购买充值卡
        /// </summary>
        public void BuyRechangeCode()
        {
            sendMsg("buyRechangeCode");
        }

        /// <summary>
        /// 心跳
        /// </summary>
        public void Heartbeat()
        {
            sendMsg("heartbeat");
        }

        public void softad()
        {
            // The key is class1, not classid as in Advertisement, because JSON keys follow the
            // property names exactly.
            var data = new
            {
                class1 = 2,
                soft_id = softId

            };
            sendMsg("softad", data);
        }

        public void version()
        {
            var data = new
            {
                class1 = 2,
                soft_id = softId

            };
            // A reply titled version is handled by HaoYunLaiMsgHandler.ReceiveVersion, which
            // compares its ver with the client's Version.
            sendMsg("version", data);

        }

        public void mainFrom(string city)
        {
            var temp = new
            {
                city = city
            };

            // The command word homepage differs from the method name.
            sendMsg("homepage", temp);

        }

        /// <summary>
        /// 获得单式
        /// </summary>
        /// <param name="city"></param>
        /// <param name="days"></param>
        public void historyticket(string city, string days)
        {
            var temp = new
            {
                city = city,
                days = days
            };
            // Both values are sent as strings under the historyticket command.
            sendMsg("historyticket", temp);
        }

        /// <summary>
        /// 获得历史计划
        /// </summary>
        /// <param name="city"></param>
        /// <param name="days"></param>
        public void HistoryPlan(string city, string days)
        {
            var data = new
            {
                city = city,
                days = days
            };
            // The command word historyplan is lowercase and differs from the historyPlay command
            // below.
            sendMsg("historyplan", data);
        }

        /// <summary>
        /// 近10期开奖结果
        /// </summary>
        /// <param name="city"></param>
        public void chart(string city)
        {
            var temp = new
            {
                city = city
            };
            
            sendMsg("chart", temp);
        }



        /// <summary>
        /// 双最大耦合
        /// </summary>
        /// <param name="city"></param>
        /// <param name="coupling">耦合数</param>
        public void maxCoupling(string city,string coupling,string page)
        {
            var data = new
            {
                city = city,
                coupling = coupling,
                page = page
            };

            // The page argument is passed through as a string, the same as city and coupling.
            sendMsg("maxCoupling", data);
        }

        /// <summary>
        /// 今日最新返奖
        /// </summary>
        public void newPlayProving(string flag,string lotteryId)
        {
            var data = new
            {
                flag = flag,
                lotteryId = lotteryId
            };
            sendMsg("newPlayProving", data);
        }

        /// <summary>
        /// 历史计划
        /// </summary>
        public void historyPlay(string lotteryId)
        {
            var data = new
            {
                lotteryId = lotteryId
            };
            // HaoYunLaiMsgHandler sends this with its lotteryId. A reply titled historyPlay goes
            // to ReceiveHistoryPlay.
            sendMsg("historyPlay", data);
        }

        /// <summary>
        /// 获取方案发表人
        /// </summary>
        public void getPlanner()
        {
            sendMsg("getPlanner");
        }
        public void getPlanners()
        {
            // HaoYunLaiMsgHandler.GetPlanner chooses between getPlanner and newGetPlanner by soft
            // ID.
            sendMsg("newGetPlanner");
        }


        /// <summary>
        /// 最新奖期
        /// </summary>
        /// <param name="choose_id"></param>
        public void newPlay(string choose_id)
        {
            var data = new
            {
                lotteryId = choose_id
            };
            // The parameter is named choose_id, but it goes out under the key lotteryId.
            sendMsg("newPlay", data);
        }

        /// <summary>
        /// 获取方案
        /// </summary>
        /// <param name="phasecount">期数</param>
        /// <param name="planer">发表人</param>
        /// <param name="planname">方案名称</param>
        /// <param name="lotteryId">彩种ID</param>
        /// <param name="ClientId">客户端唯一ID</param>
        public void getPlanResult(string phasecount, string planer, string planname, string lotteryId, string ClientId, bool AllDay)
        {
            // The key is lotteryID with a capital D, unlike lotteryId in newPlay and historyPlay.
            // The bool AllDay serializes as true or false.
            var data = new
            {
                phasecount = phasecount,
                planer = planer,
                planname = planname,
                lotteryID = lotteryId,
                AllDay = AllDay,
                clientId= ClientId
            };
            sendMsg("getPlanResult", data);
        }



        /// <summary>
        /// 获取一个方案结果
        /// </summary>
        /// <param name="phasecount"></param>
        /// <param name="planer"></param>
        /// <param name="planname"></param>
        /// <param name="lotteryId"></param>
        /// <param name="ClientId"></param>
        /// <param name="AllDay"></param>
        public void getOnePlanResult(string phasecount, string planer, string planname, string lotteryId, string ClientId, bool AllDay)
        {
            var data = new
            {
                phasecount = phasecount,
                planer = planer,
                planname = planname,
                lotteryID = lotteryId,
                AllDay = AllDay,
                clientId = ClientId
            };
            // Same payload as getPlanResult under the getPlanResult2 command. A reply with that
            // title goes to ReceiveGetOnePlanResult.
            sendMsg("getPlanResult2", data);
        }

        public void getPlanInfoMQTT(string phasecount, string planer, string planname, string lotteryId, string ClientId, bool AllDay)
        {
            var data = new
            {
                phasecount = phasecount,
                planer = planer,
                planname = planname,
                lotteryID = lotteryId,
                AllDay = AllDay,
                clientId = ClientId
            };
            // Same payload under GetPlanInfoMQTT, which is the request HaoYunLaiMsgHandler sends.
            // It passes a JSON array string as planname, so that string is encoded a second time;
            // ["A"] becomes "planname":"[\"A\"]".
            sendMsg("GetPlanInfoMQTT", data);
        }
        /// <summary>
        /// 获取方案进QQ群
        /// </summary>
        /// <param name="phasecount">期数</param>
        /// <param name="planer">发表人</param>
        /// <param name="planname">方案名称</param>
        /// <param name="lotteryId">彩种ID</param>
        public void GetPlanResultForQQ( string phasecount, string planer, string planname, string lotteryId)
        {
            var data = new
            {
                phasecount = phasecount,
                planer = planer,
                planname = planname,
                lotteryID = lotteryId
               
            };
            // Carries no AllDay or clientId keys, unlike the other plan requests.
            sendMsg("getPlanResultQqGroup", data);
        }

        /// <summary>
        /// 获取客服QQ
        /// </summary>
        public void GetCustomerServiceQQ()
        {
             // The command word goes out with no payload. A reply titled customerServiceQQ is
             // routed to ReceiveGetCustomerServiceQQ.
             sendMsg("customerServiceQQ");
        }

        /// <summary>
        /// 获取彩种ID
        /// </summary>
        public void GetLotteryId()
        {
            // A reply titled getLotteryId fills LotteryAndId in HaoYunLaiMsgHandler.
            sendMsg("getLotteryId");
        }

        /// <summary>
        /// 申请管理员
        /// </summary>
        public void PostAdminQun()
        {
            sendMsg("postAdminQun");
        }

        /// <summary>
        /// 发现加群列表
        /// </summary>
        public void foundQunList()
        {
            sendMsg("foundQunList");
        }

        /// <summary>
        /// 首页活动
        /// </summary>
        public void HomePageData()
        {
            sendMsg("HomePageXW");
        }

        /// <summary>
        /// 人气榜
        /// </summary>
        public void PopularityData()
        {
            sendMsg("Popularity");
        }


        /// <summary>
        /// 找回密码通过手机
        /// </summary>
        /// <param name="Phone"></param>
        /// <param name="Code"></param>
        /// <param name="Password"></param>
        /// <param name="RePassword"></param>
        /// <param name="SoftId"></param>
        public void RetrievePassWordForPhone(string Phone,string Code,string Password,string RePassword,string SoftId)
        {
            var data = new
            {
                phone = Phone,
                code = Code,
                password = Password,
                repassword= RePassword,
                softId = SoftId
            };

            // The key is softId here, where other requests use soft_id.
            sendMsg("RetrievePassWordForPhone", data);
        }

        /// <summary>
        /// 遗漏分析数据
        /// </summary>
        /// <param name="lid"></param>
        /// <param name="planner"></param>
        /// <param name="phasecount"></param>
        public void OmissionAnalysisData(string lid,string planner,string phasecount)
        { 
            var data = new
            {
                lid = lid,
                planer=planner,
                phasecount=phasecount
            };

            // The planner argument goes out under the key planer.
            sendMsg("OmissionAnalysis", data);
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="user_id"></param>
        public void batchDelete(string user_id)
        {
            var data = new
            {
                user_id = user_id
            };

            // Only user_id is sent. XWbatchDelete uses the same command word with more keys.
            sendMsg("batchDelete", data);
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="username"></param>
        /// <param name="token"></param>
        /// <param name="softid"></param>
        /// <param name="user_id"></param>
        public void XWbatchDelete(string username,string token,string softid,string user_id)
        {
            var data = new
            {
                username=username,
                token=token,
                softid=softid,
                user_id = user_id
            };

            // Uses the same batchDelete command as the one-argument method, adding username, token
            // and softid.
            sendMsg("batchDelete", data);
        }


        /// <summary>
        /// 在线管理
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="flag"></param>
        public void managementOnline(string user_id,string flag)
        {
            var data = new
            {
                user_id = user_id,
                flag = flag
            };

            sendMsg("managementOnline", data);
        }

        /// <summary>
        /// 兑换QQ群
        /// </summary>
        /// <param name="mealid"></param>
        public void exchangeQun(string mealid)
        {
            var data = new
            {
                mealid = mealid
            };

            sendMsg("exchangeQun", data);
        }


        /// <summary>
        /// 多级代理开户
        /// </summary>
        /// <param name="regUsername"></param>
        /// <param name="password"></param>
        /// <param name="repassword"></param>
        /// <param name="expire_time"></param>
        /// <param name="power"></param>
        public void newReg(string regUsername, string password, string repassword, string expire_time, string power)
        {
            var data = new
            {
                username=regUsername,
                password= password,
                repassword = repassword,
                expire_time = expire_time,
                power = power
            };

            // regUsername is sent under username. expire_time and power go out as the given
            // strings.
            sendMsg("newReg", data);
        }


        /// <summary>
        /// 上传支付凭证
        /// </summary>
        /// <param name="img"></param>
        /// <param name="topUpType"></param>
        /// <param name="RealName"></param>
        public void UploadPay(string img,string topUpType,string RealName)
        {
            var data = new
            {
                img= img,
                topUpType= topUpType,
                real= RealName
            };

            // RealName goes out under the key real. img is sent as the given string.
            sendMsg("uploadPay", data);
        }

        /// <summary>
        /// 获取会员轨迹数据
        /// </summary>
        public void LockUserPlayInfo()
        {
            sendMsg("LockUserPlayInfo");
        }

        /// <summary>
        /// 积分返水
        /// </summary>
        /// <param name="token"></param>
        /// <param name="username"></param>
        /// <param name="soft_id"></param>
        public void returnIntegral(string token, string username, string soft_id)
        {
            var data = new
            {
                token = token,
                username = username,
                soft_id = soft_id
            };


            // Same command word as the bare returnIntegral overload, but with a payload.
            sendMsg("returnIntegral", data);
        }

        /// <summary>
        /// 获取积分版提现数据
        /// </summary>
        public void withdrawalInfors()
        {
            sendMsg("withdrawalInfors");
        }

        /// <summary>
        /// 提现
        /// </summary>
        /// <param name="amount">数额</param>
        /// <param name="topUpType">充值方式</param>
        public void withdrawal(string amount,string topUpType)
        {
            var data = new
            {
                amount = amount,
                topUpType = topUpType
            };
            // amount stays a JSON string, because it is passed as a string.
            sendMsg("withdrawal", data);
        }

        #region 代理部分

        /// <summary>
        /// 返水记录
        /// </summary>
        public void SubordinateUserReturnRecord()
        {
            sendMsg("SubordinateUserReturnRecord");
        }

        /// <summary>
        /// 获取下级会员数据
        /// </summary>
        public void GetSubordinateUser()
        {
            sendMsg("GetSubordinateUser");
        }

        /// <summary>
        /// 设置公告
        /// </summary>
        /// <param name="notice"></param>
        public void updateProclamation(string notice)
        {
            var data = new
            {
                notice=notice
            };

            // The notice text is passed through unchanged under the key notice.
            sendMsg("updateProclamation",data);
        }


        /// <summary>
        /// 分享
        /// </summary>
        public void sharePlanResult()
        {
        }


        /// <summary>
        /// 编辑权限
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="power"></param>
        /// <param name="time"></param>
        public void editPermissions(string user_id,string power,string time)
        {
            var data = new
            {
                user_id = user_id,
                power = power,
                time = time
            };
            // All three values are sent as strings under the editPermissions command.
            sendMsg("editPermissions", data);
        }
        #endregion

        public void SelectScoreEx()
        {
            sendMsg("selectScoreEx");
        }

        /// <summary>
        /// 添加列表
        /// </summary>
        /// <param name="lids"></param>
        public void addLidListToQQPush(System.Collections.Generic.List<int> lids)
        {
            var data = new
            {
                lids = lids
            };

            // A List<int> serializes as a JSON array of numbers, for example [1,5].
            sendMsg("addLidList", data);
        }

        public void GetKLineDatas(int lotteryId)
        {
            var data = new
            {
                lotteryId = lotteryId
            };

            // lotteryId is an int here, so it serializes without quotes, as in KLineDatas
            // {"lotteryId":7}.
            sendMsg("KLineDatas", data);
        }

        public void GetMQTTToken()
        {
            // A reply titled GetMQTTToken is handled by HaoYunLaiMsgHandler.ReceiveGetMQTTToken,
            // which reconnects MQTT with the new token.
            sendMsg("GetMQTTToken");
        }

        /// <summary>
        /// 发送消息重载
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="order"></param>
        /// <param name="data"></param>
        private  void sendMsg<T>(string order, T data)
        {
            // One space separates the command from the JSON, so newPlay("5") sends newPlay
            // {"lotteryId":"5"}. Json.NET writes anonymous object properties in declaration order.
            Send(order + " " + JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// 重载
        /// </summary>
        /// <param name="order"></param>
        private void sendMsg(string order)
        {
            // No trailing space or JSON is added, so the server sees the command word alone.
            Send(order);
        }


        public static string MD5(string text)
        {
            // Encoding.ASCII replaces each non-ASCII character with a question mark before
            // hashing, so such characters all hash as ?.
            byte[] hash = System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // x2 writes each of the 16 hash bytes as two lowercase hex digits, so 10 becomes
                // 0a, giving 32 characters in all.
                sb.AppendFormat("{0:x2}", hash[i]);
            }
            return sb.ToString();
        }
    }
}
