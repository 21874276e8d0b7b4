using Socket.MsgHandler;
using Socket.SocketBase;
using Stub.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Socket.Tests
{
    /// <summary>
    /// 进程内启动替身服务器，MQTT_BROKER 指向它；所有测试共用
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// The server reads its data from data.json in the test output folder.
        /// </summary>
        public readonly PlanServer Server = new PlanServer(Path.Combine(AppContext.BaseDirectory, "data.json"));
        public readonly int Port = FreePort();

        public StandIn()
        {
            var mqttPort = FreePort();
            Server.Start(Port, mqttPort);
            // This is set in the fixture constructor, before any test makes a handler.
            Environment.SetEnvironmentVariable("MQTT_BROKER", "127.0.0.1:" + mqttPort);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => Server.Stop();
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }

    /// <summary>
    /// 记下显示过的每条提示
    /// </summary>
    public class Box : IMsgBox
    {
        readonly List<string> _shown = new List<string>();

        public void Show(string msg)
        {
            lock (_shown)
            {
                _shown.Add(msg);
                // PulseAll wakes every waiter, so each one rechecks its own text and count.
                Monitor.PulseAll(_shown);
            }
        }

        /// <summary>
        /// Only the first two parts are kept, joined by a space, which gives prompts like "error
        /// 用户名已存在".
        /// </summary>
        public void Show(string v1, string v2, string msg) => Show(v1 + " " + v2);

        /// <summary>
        /// 等到第 count 条含 text 的提示
        /// </summary>
        public void Wait(string text, int count = 1, TimeSpan? timeout = null)
        {
            // The deadline is fixed once, so repeated wakeups do not extend the wait.
            var end = DateTime.Now + (timeout ?? Steps.Timeout);
            lock (_shown)
            {
                while (_shown.Count(s => s.Contains(text)) < count)
                {
                    // Monitor.Wait releases the lock while waiting; on timeout it returns false,
                    // and the assertion fails listing every prompt seen so far.
                    Assert.True(Monitor.Wait(_shown, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero), $"没有提示“{text}”，只有：{string.Join(" | ", _shown)}");
                }
            }
        }

        public bool Has(string text)
        {
            lock (_shown) return _shown.Any(s => s.Contains(text));
        }
    }

    /// <summary>
    /// 测试步骤：注册登录、等事件
    /// </summary>
    public abstract class Steps
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Shared by all test classes; Interlocked keeps names unique even if collections run in
        /// parallel.
        /// </summary>
        static int _count;
        protected readonly StandIn _standIn;
        /// <summary>
        /// xUnit makes a new instance per test, so each test counts only its own prompts.
        /// </summary>
        protected readonly Box _box = new Box();

        protected Steps(StandIn standIn)
        {
            _standIn = standIn;
        }

        protected static string NewName() => "user" + Interlocked.Increment(ref _count);

        /// <summary>
        /// 订阅事件，调用，等事件带回的值
        /// </summary>
        protected static T Await<T>(Action<Action<T>> subscribe, Action call, TimeSpan? timeout = null)
        {
            // RunContinuationsAsynchronously keeps continuations off the thread that raised the
            // event.
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult keeps the first value, and later raises of the same event are ignored.
            subscribe(v => result.TrySetResult(v));
            call();
            Assert.True(result.Task.Wait(timeout ?? Timeout), "事件没有到");
            return result.Task.Result;
        }

        /// <summary>
        /// 等到条件成立（没有事件可等的状态）
        /// </summary>
        protected static void Until(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, Timeout), "条件没有成立");
        }

        protected CaldeToMsgHandler Handler(string softId = "101") => new CaldeToMsgHandler("127.0.0.1", _standIn.Port, softId, _box);

        protected T Login<T>(T handler, string name, string password = "123456") where T : UserBaseMsgHandler
        {
            Assert.True(Await<bool>(h => handler.eventLogin += h, () => handler.Login(name, password)));
            return handler;
        }

        /// <summary>
        /// 注册一个新用户并登录
        /// </summary>
        protected T NewUser<T>(T handler, string name = null, string code = "") where T : UserBaseMsgHandler
        {
            name ??= NewName();
            Assert.True(Await<bool>(h => handler.eventRegister += h, () => handler.register(name, "123456", "123456", "12345", code)));
            return Login(handler, name);
        }

        protected CaldeToMsgHandler NewUser() => NewUser(Handler());

        /// <summary>
        /// The prefix plus the MD5 of soft id and name is the id compared with the ids the server
        /// reports on MQTT connect.
        /// </summary>
        protected static string ClientId(string softId, string name) => "GID_demo@@@" + UserBaseMsgHandler.MD5(softId + name);

        /// <summary>
        /// 测试自己加卡，用户用它充值，等MQTT用新token重连
        /// </summary>
        protected T Paid<T>(T handler) where T : HaoYunLaiMsgHandler
        {
            var card = "card-" + NewName();
            _standIn.Server.AddCard(card, 30);
            // An id already set is kept; otherwise lottery "1" is used.
            handler.lotteryId ??= "1";
            // The outer Await subscribes to MqttConnected first, then the inner one recharges and
            // waits for eventRechargeSuccess, so even a quick reconnect is caught.
            Await<string>(h => _standIn.Server.MqttConnected += id => { if (id == ClientId(handler.softID, handler.UserName)) h(id); },
                () => Await<bool>(h => handler.eventRechargeSuccess += () => h(true), () => handler.rechargeCode(card)));
            Sync(handler);
            return handler;
        }

        /// <summary>
        /// 一次往返：之前收到的消息都已处理完
        /// </summary>
        protected static void Sync(HaoYunLaiMsgHandler handler)
        {
            // The lottery list reply is used as a marker: once it arrives, earlier replies are
            // taken as handled.
            Await<List<DataPackRecive.LotteryId>>(h => handler.EventLotteryIdLoadComPletion += h, handler.GetLotteryId);
        }
    }
}
