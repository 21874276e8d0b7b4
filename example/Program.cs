/*
 * Runs a console demo of the client against a server, with optional arguments for host, port, user
 * and password that otherwise take defaults. Each handler event prints its result and releases one
 * shared semaphore. Prompts shown through ConsoleMsgBox release the same semaphore, so any of them
 * lets the next step go. Main then sends requests in a fixed order and waits after each, because
 * later steps read lists that earlier callbacks fill.
 */
using Socket.MsgHandler;
using Socket.SocketBase;
using System;
using System.Linq;
using System.Threading;

namespace Example
{
    /// <summary>
    /// 把服务器的提示打印出来
    /// </summary>
    class ConsoleMsgBox : IMsgBox
    {
        public readonly SemaphoreSlim Shown = new SemaphoreSlim(0);
        public void Show(string msg) { Console.WriteLine("提示：" + msg); Shown.Release(); }
        public void Show(string v1, string v2, string msg) { Console.WriteLine($"提示：{v1} {v2}"); Shown.Release(); }
    }

    class Program
    {
        static void Main(string[] args)
        {
            var host = args.Length > 0 ? args[0] : "127.0.0.1";
            var port = args.Length > 1 ? int.Parse(args[1]) : 8520;
            var user = args.Length > 2 ? args[2] : "demo01";
            var password = args.Length > 3 ? args[3] : "123456";
            var box = new ConsoleMsgBox();
            var done = box.Shown;
            // Each wait gives up after 5000 ms and its result is ignored, so a missing reply only
            // delays the next step.
            void Wait(int count = 1) { for (int i = 0; i < count; i++) done.Wait(5000); }

            var handler = new KLineMsgHandler(host, port, "101", box);
            handler.eventLogin += ok => { Console.WriteLine($"登录成功，到期：{handler.UserExpiry}"); done.Release(); };
            handler.EventLotteryIdLoadComPletion += list => { Console.WriteLine("彩种：" + string.Join("，", list.Select(l => $"{l.Lottery_id} {l.Lottery_name}"))); done.Release(); };
            handler.EventPlannerLoadComPletion201 += list => { Console.WriteLine("方案人：" + string.Join("，", list.SelectMany(l => l.lotteryData.planer))); done.Release(); };
            handler.EventNewLotteryLoadComPletion += plan => { Console.WriteLine($"最新开奖：{plan.num} {plan.number}，下期 {plan.next_time}"); done.Release(); };
            handler.EventHistoryPlanLoadCompletion += list => { Console.WriteLine("历史开奖：" + string.Join("；", list.Select(d => $"{d.num} {d.number}"))); done.Release(); };
            handler.EventAllPlanResultLoadComPletion += list => { Console.WriteLine("方案结果：" + string.Join("；", list.Select(p => $"{p.planname} {p.plan} 胜率{p.winningRate}"))); done.Release(); };

            handler.register(user, password, password, "12345", "");
            Wait();
            handler.Login(user, password);
            Wait();
            // Nothing here signals when StrReTime is set, so the demo pauses 1.5 seconds before
            // printing it.
            Thread.Sleep(1500);
            Console.WriteLine("剩余时间：" + handler.StrReTime);
            handler.GetLotteryId();
            Wait();
            // Indexing throws if no lottery ids arrived before the wait ran out.
            handler.lotteryId = handler.LotteryAndId[0].Lottery_id;
            handler.GetPlanner();
            Wait();
            // First throws InvalidOperationException when no planner entry matches the chosen
            // lottery id.
            var planner = handler.LotteryAndPlannerDatas.First(l => l.lotteryId == handler.lotteryId).lotteryData;
            handler.GetHisToryPlanAndNewPlan("3", planner.planer[0]);
            // Two releases are awaited here, one from the latest-draw handler and one from the
            // history handler.
            Wait(2);
            handler.GetOnePlanResult("3", planner.planer[0], planner.planname[0].content[0]);
            Wait();
            handler.quitLogin();
        }
    }
}
