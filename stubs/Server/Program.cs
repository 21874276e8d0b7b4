// 替身（stand-in）：远程方案服务器、它的云MQTT代理和短信网关的替身。
// 启动：dotnet run --project stubs/Server -- [tcpPort 8520] [mqttPort 1883]
using System;
using System.IO;
using System.Threading;

namespace Stub.Server
{
    class Program
    {
        static void Main(string[] args)
        {
            var tcpPort = args.Length > 0 ? int.Parse(args[0]) : 8520;
            var mqttPort = args.Length > 1 ? int.Parse(args[1]) : 1883;
            new PlanServer(Path.Combine(AppContext.BaseDirectory, "data.json")).Start(tcpPort, mqttPort);
            Console.WriteLine($"方案服务器替身：TCP 127.0.0.1:{tcpPort}，MQTT 127.0.0.1:{mqttPort}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
