// 替身（stand-in）：远程方案服务器、它的云MQTT代理和短信网关的替身，只供本机运行与测试。
// 状态全在内存；计费一律未付：只有测试自己的 AddCard / SetAccount 调用才加充值卡或余额。
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stub.Server
{
    /// <summary>
    /// 用户
    /// </summary>
    class User
    {
        public int Id;
        public string Name, Pwd, Qq, Phone, Code, Parent, SoftId, RealName;
        public DateTime OverTime, Created;
        public int Score;
        public decimal Account;
        public bool PlayLock;
        public Dictionary<string, string> Vouchers = new Dictionary<string, string>();
        public List<object> Orders = new List<object>();
        public List<object> Records = new List<object>();
    }

    /// <summary>
    /// 发出的MQTT token
    /// </summary>
    class Token
    {
        public DateTime End;
        public string ClientId;
        public bool Noticed;
    }

    /// <summary>
    /// 一个TCP连接
    /// </summary>
    class Conn
    {
        public TcpClient Client;
        public User User;
        public string SoftId;

        public void Send(string msg)
        {
            var bytes = Encoding.UTF8.GetBytes(msg + PlanServer.Split);
            lock (this)
            {
                try { Client.GetStream().Write(bytes, 0, bytes.Length); } catch (Exception) { }
            }
        }
    }

    class Refuse : Exception
    {
        public Refuse(string msg) : base(msg) { }
    }

    /// <summary>
    /// 方案服务器替身：TCP 文本协议 + MQTT 代理 + 短信网关
    /// </summary>
    public class PlanServer
    {
        public const string Split = "&sup;";
        const string Notice = "$SYS/tokenExpireNotice";
        /// <summary>
        /// 新发 token 的有效秒数，取自 data.json
        /// </summary>
        public int TokenSeconds;
        /// <summary>
        /// 有MQTT客户端连上并已替它订阅，参数为 clientId
        /// </summary>
        public event Action<string> MqttConnected;
        readonly JObject _data;
        readonly object _lock = new object();
        readonly List<User> _users = new List<User>();
        readonly List<Conn> _conns = new List<Conn>();
        readonly Dictionary<string, Token> _tokens = new Dictionary<string, Token>();
        readonly Dictionary<string, string> _sms = new Dictionary<string, string>();
        readonly Dictionary<string, int> _cards = new Dictionary<string, int>();
        readonly Dictionary<string, List<JObject>> _draws = new Dictionary<string, List<JObject>>();
        readonly Random _random = new Random();
        TcpListener _listener;
        MqttServer _mqtt;
        Timer _timer;

        public PlanServer(string dataPath)
        {
            _data = JObject.Parse(File.ReadAllText(dataPath));
            TokenSeconds = (int)_data["tokenSeconds"];
            foreach (var lottery in _data["lotteries"])
            {
                var draws = lottery["draws"].Select(d => (JObject)d.DeepClone()).ToList();
                for (int i = 0; i < draws.Count; i++)
                {
                    draws[i]["date_time"] = DateTime.Now.AddSeconds(-(int)lottery["interval"] * (draws.Count - 1 - i));
                }
                _draws[(string)lottery["Lottery_id"]] = draws;
            }
        }

        public void Start(int tcpPort, int mqttPort)
        {
            var options = new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(mqttPort).Build();
            _mqtt = new MqttServerFactory().CreateMqttServer(options);
            _mqtt.ValidatingConnectionAsync += e =>
            {
                lock (_lock)
                {
                    var pass = e.Password ?? "";
                    if (!pass.StartsWith("R|") || !_tokens.TryGetValue(pass.Substring(2), out var token) || token.End < DateTime.Now)
                    {
                        e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                        return System.Threading.Tasks.Task.CompletedTask;
                    }
                    token.ClientId = e.ClientId;
                }
                return System.Threading.Tasks.Task.CompletedTask;
            };
            // 云代理不需订阅即投递点对点消息与 token 通知，替身替每个客户端订阅
            _mqtt.ClientConnectedAsync += async e =>
            {
                await _mqtt.SubscribeAsync(e.ClientId, "demo/p2p/" + e.ClientId);
                await _mqtt.SubscribeAsync(e.ClientId, Notice);
                MqttConnected?.Invoke(e.ClientId);
            };
            _mqtt.InterceptingClientEnqueueAsync += e =>
            {
                if (e.ApplicationMessage.Topic == Notice && e.ApplicationMessage.ConvertPayloadToString() != e.ReceiverClientId)
                {
                    e.AcceptEnqueue = false;
                }
                return System.Threading.Tasks.Task.CompletedTask;
            };
            _mqtt.StartAsync().GetAwaiter().GetResult();
            _listener = new TcpListener(IPAddress.Loopback, tcpPort);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            _timer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        public void Stop()
        {
            _timer.Dispose();
            _listener.Stop();
            lock (_lock)
            {
                _conns.ForEach(c => c.Client.Close());
            }
            _mqtt.StopAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// 测试自己加一张充值卡
        /// </summary>
        public void AddCard(string code, int days)
        {
            lock (_lock) _cards[code] = days;
        }

        /// <summary>
        /// 测试自己设置用户余额
        /// </summary>
        public void SetAccount(string user, decimal amount)
        {
            lock (_lock) _users.First(u => u.Name == user).Account = amount;
        }

        /// <summary>
        /// 发给该手机的最后一条验证码（短信网关替身的收件箱）
        /// </summary>
        public string SmsCode(string phone)
        {
            lock (_lock) return _sms.GetValueOrDefault(phone);
        }

        /// <summary>
        /// 断开该用户的所有连接
        /// </summary>
        public void Kick(string user)
        {
            lock (_lock) _conns.Where(c => c.User?.Name == user).ToList().ForEach(c => c.Client.Close());
        }

        /// <summary>
        /// 该彩种立即开一期并推送
        /// </summary>
        public void Draw(string lotteryId)
        {
            lock (_lock)
            {
                var draws = _draws[lotteryId];
                var last = draws.Last();
                var number = string.Join(",", ((string)last["number"]).Split(',')
                    .Select(p => string.Concat(p.Select(_ => (char)('0' + _random.Next(10))))));
                var draw = new JObject { ["num"] = (long.Parse((string)last["num"]) + 1).ToString(), ["number"] = number, ["date_time"] = DateTime.Now };
                draws.Add(draw);
                Publish("demo/user/lottery/" + lotteryId, NextPlan(lotteryId).ToString(Formatting.None));
                var logged = _conns.Where(c => c.User != null).ToList();
                foreach (var softId in logged.Select(c => c.SoftId).Distinct())
                {
                    Publish($"demo/user/planUpdata/{softId}/{lotteryId}", "true");
                }
                var push = "planUpDate " + JsonConvert.SerializeObject(new { lid = lotteryId, plandate = DateTime.Now.ToString("yyyy-MM-dd") });
                logged.ForEach(c => c.Send(push));
            }
        }

        void Tick()
        {
            lock (_lock)
            {
                foreach (var lottery in _data["lotteries"])
                {
                    var id = (string)lottery["Lottery_id"];
                    if ((DateTime)_draws[id].Last()["date_time"] < DateTime.Now.AddSeconds(-(int)lottery["interval"]))
                    {
                        Draw(id);
                    }
                }
                foreach (var token in _tokens.Values.Where(t => t.ClientId != null && !t.Noticed && t.End.AddSeconds(-60) < DateTime.Now))
                {
                    token.Noticed = true;
                    Publish(Notice, token.ClientId);
                }
            }
        }

        void Publish(string topic, string payload)
        {
            var msg = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build();
            _ = _mqtt.InjectApplicationMessage(new InjectedMqttApplicationMessage(msg) { SenderClientId = "server" });
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var conn = new Conn { Client = _listener.AcceptTcpClient() };
                    lock (_lock) _conns.Add(conn);
                    new Thread(() => Read(conn)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        void Read(Conn conn)
        {
            var reader = new StreamReader(conn.Client.GetStream(), Encoding.UTF8);
            var text = "";
            var buffer = new char[4096];
            try
            {
                int n;
                while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    text += new string(buffer, 0, n);
                    int end;
                    while ((end = text.IndexOf(Split, StringComparison.Ordinal)) >= 0)
                    {
                        var msg = text.Substring(0, end);
                        text = text.Substring(end + Split.Length);
                        var space = msg.IndexOf(' ');
                        var title = space < 0 ? msg : msg.Substring(0, space);
                        var query = space < 0 ? new JObject() : JObject.Parse(msg.Substring(space + 1));
                        string reply;
                        lock (_lock)
                        {
                            try { reply = Handle(conn, title, query); }
                            catch (Refuse r) { reply = "error " + r.Message; }
                        }
                        if (reply != null) conn.Send(reply);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            lock (_lock) _conns.Remove(conn);
        }

        static void Check(bool ok, string msg)
        {
            if (!ok) throw new Refuse(msg);
        }

        static string MD5(string text) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.ASCII.GetBytes(text))).ToLower();

        static string Time(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss");

        static string Reply(string title, object data) => title + " " + JsonConvert.SerializeObject(data);

        string NewToken()
        {
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = new Token { End = DateTime.Now.AddSeconds(TokenSeconds) };
            return token;
        }

        User NewUser(string name, string password, string repassword, string qq, string phone, string code, string softId)
        {
            Check(_users.All(u => u.Name != name), "用户名已存在");
            Check(password == repassword, "两次输入的密码不一致");
            var user = new User { Id = _users.Count == 0 ? 1 : _users.Max(u => u.Id) + 1, Name = name, Pwd = MD5(password), Qq = qq, Phone = phone, SoftId = softId, Created = DateTime.Now, OverTime = DateTime.Now };
            user.Code = (800000 + user.Id).ToString();
            user.Parent = _users.FirstOrDefault(u => !string.IsNullOrEmpty(code) && u.Code == code)?.Name;
            _users.Add(user);
            return user;
        }

        void CheckSms(string phone, string code)
        {
            Check(code != null && _sms.GetValueOrDefault(phone) == code, "验证码错误");
            _sms.Remove(phone);
        }

        void SetPassword(User user, string password, string repassword)
        {
            Check(password == repassword, "两次输入的密码不一致");
            user.Pwd = MD5(password);
        }

        JObject NextPlan(string lotteryId)
        {
            var lottery = _data["lotteries"].First(l => (string)l["Lottery_id"] == lotteryId);
            var last = _draws[lotteryId].Last();
            return new JObject { ["num"] = last["num"], ["number"] = last["number"], ["next_time"] = ((DateTime)last["date_time"]).AddSeconds((int)lottery["interval"]), ["date_time"] = last["date_time"] };
        }

        string Handle(Conn conn, string title, JObject q)
        {
            var replies = (JObject)_data["replies"];
            if (replies[title] != null)
            {
                return title + " " + replies[title].ToString(Formatting.None);
            }
            User user;
            switch (title)
            {
                case "heartbeat":
                    return "heartbeat";
                case "LoginMQTT":
                    user = _users.FirstOrDefault(u => u.Name == (string)q["username"] && u.Pwd == (string)q["password"]);
                    Check(user != null, "用户名或密码错误");
                    foreach (var old in _conns.Where(c => c != conn && c.User == user))
                    {
                        old.User = null;
                        old.Send("quitLogin");
                    }
                    conn.User = user;
                    conn.SoftId = (string)q["soft_id"];
                    var login = (JObject)_data["login"].DeepClone();
                    login["username"] = user.Name;
                    login["code"] = user.Code;
                    login["over_time"] = Time(user.OverTime);
                    login["now_time"] = Time(DateTime.Now);
                    login["AliToken"] = NewToken();
                    login["token"] = Guid.NewGuid().ToString("N");
                    return "LoginMQTT " + login.ToString(Formatting.None);
                case "reg":
                    Check(!string.IsNullOrEmpty((string)q["username"]), "用户名不能为空");
                    NewUser((string)q["username"], (string)q["password"], (string)q["repassword"], (string)q["qq"], null, (string)q["code"], (string)q["soft_id"]);
                    return "reg";
                case "regsms":
                    var smsCode = _random.Next(100000, 1000000).ToString();
                    _sms[(string)q["phone"]] = smsCode;
                    Console.WriteLine($"短信 {q["phone"]}：验证码 {smsCode}");
                    return "regsms";
                case "phonereg":
                    CheckSms((string)q["phone"], (string)q["code"]);
                    NewUser((string)q["phone"], (string)q["password"], (string)q["repassword"], null, (string)q["phone"], (string)q["membercode"], (string)q["soft_id"]);
                    return "phonereg";
                case "retrieveThePassword":
                    user = _users.FirstOrDefault(u => u.Name == (string)q["username"]);
                    Check(user != null && user.Qq == (string)q["qq"], "用户名或QQ不正确");
                    SetPassword(user, (string)q["password"], (string)q["repassword"]);
                    return "retrieveThePassword";
                case "RetrievePassWordForPhone":
                    CheckSms((string)q["phone"], (string)q["code"]);
                    user = _users.FirstOrDefault(u => u.Phone == (string)q["phone"]);
                    Check(user != null, "该手机号未注册");
                    SetPassword(user, (string)q["password"], (string)q["repassword"]);
                    return "RetrievePassWordForPhone";
                case "getLotteryId":
                    return Reply(title, _data["lotteries"].Select(l => new { Lottery_id = l["Lottery_id"], Lottery_name = l["Lottery_name"] }));
            }
            user = conn.User;
            Check(user != null, "请先登录");
            switch (title)
            {
                case "pwd":
                    Check(user.Pwd == MD5((string)q["oldpassword"]), "原密码错误");
                    SetPassword(user, (string)q["newpassword"], (string)q["repassword"]);
                    return "pwd";
                case "membertime":
                    return Reply(title, new { over_time = Time(user.OverTime), now_time = Time(DateTime.Now), score = user.Score });
                case "rechargeCode":
                    Check(_cards.Remove((string)q["rechangecode"], out var days), "充值卡无效或已使用");
                    user.OverTime = (user.OverTime > DateTime.Now ? user.OverTime : DateTime.Now).AddDays(days);
                    _users.FirstOrDefault(u => u.Name == user.Parent)?.Records.Add(new { UserName = user.Parent, SubordinateUserName = user.Name, Amount = days.ToString(), ChangeMsg = "下级充值", CreatTime = Time(DateTime.Now) });
                    return "rechargeCode";
                case "scoreExDate":
                    var meal = _data["meals"].FirstOrDefault(m => (string)m["id"] == (string)q["mealid"]);
                    Check(meal != null, "套餐不存在");
                    Check(user.Score >= (int)meal["score"], "积分不足");
                    user.Score -= (int)meal["score"];
                    user.OverTime = (user.OverTime > DateTime.Now ? user.OverTime : DateTime.Now).AddDays((int)meal["days"]);
                    return "scoreExDate";
                case "GetMQTTToken":
                    return Reply(title, new { aliToken = NewToken() });
                case "uploadPay":
                    user.Vouchers[(string)q["topUpType"]] = (string)q["img"];
                    if (!string.IsNullOrEmpty((string)q["real"])) user.RealName = (string)q["real"];
                    return "uploadPay";
                case "returnIntegral":
                    return Reply(title, new { score = user.Score.ToString(), account = user.Account.ToString(), over_time = Time(user.OverTime), payAliUrl = user.Vouchers.GetValueOrDefault("ali"), payWechatUrl = user.Vouchers.GetValueOrDefault("wechat"), user.RealName, user.PlayLock });
                case "withdrawal":
                    var amount = decimal.Parse((string)q["amount"]);
                    Check(amount > 0 && amount <= user.Account, "余额不足");
                    user.Account -= amount;
                    user.Orders.Add(new { OrderNo = DateTime.Now.ToString("yyyyMMddHHmmss") + user.Orders.Count, Amount = amount.ToString(), OrderState = "审核中", OrderType = (string)q["topUpType"], CreateTime = Time(DateTime.Now), runChange = "-" + amount });
                    return "withdrawal";
                case "withdrawalInfors":
                    return Reply(title, user.Orders);
                case "GetSubordinateUser":
                    return Reply(title, _users.Where(u => u.Parent == user.Name).Select(u => new { Username = u.Name, Create_time = Time(u.Created) }));
                case "SubordinateUserReturnRecord":
                    return Reply(title, user.Records);
                case "LockUserPlayInfo":
                    user.PlayLock = true;
                    return "LockUserPlayInfo";
                case "batchDelete":
                    var sub = _users.FirstOrDefault(u => u.Parent == user.Name && (u.Id.ToString() == (string)q["user_id"] || u.Name == (string)q["user_id"]));
                    Check(sub != null, "该用户不是您的下级");
                    _users.Remove(sub);
                    return "batchDelete 删除成功";
            }
            Check(user.OverTime > DateTime.Now, "会员已到期");
            var lid = (string)(q["lotteryId"] ?? q["lotteryID"] ?? q["lid"]);
            Check(lid != null && _draws.ContainsKey(lid), "彩种不存在");
            switch (title)
            {
                case "newPlay":
                    return Reply(title, NextPlan(lid));
                case "historyPlay":
                case "KLineDatas":
                    return Reply(title, new { lid, historyPlay = Enumerable.Reverse(_draws[lid]).Select(d => new { num = d["num"], number = d["number"] }) });
                case "GetPlanInfoMQTT":
                    var names = JArray.Parse((string)q["planname"]).Select(n => (string)n).ToList();
                    var rows = _data["plans"].Where(p => (string)p["lid"] == lid && (string)p["planer"] == (string)q["planer"] && names.Contains((string)p["planname"]));
                    Publish("demo/p2p/" + (string)q["clientId"], Reply("getPlanResult", new { lid, planer = q["planer"], planDatas = rows, phasecount = q["phasecount"] }));
                    return null;
                case "OmissionAnalysis":
                    return Reply(title, _data["omission"].Where(p => (string)p["lid"] == lid && (string)p["planer"] == (string)q["planer"]));
            }
            throw new Refuse("未知命令 " + title);
        }
    }
}
