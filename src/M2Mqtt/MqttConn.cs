/*
 * Wraps one MQTTnet client for a cloud MQTT instance whose settings live in MqttInit. Connect
 * builds options from those settings and a token, drops any live connection, then connects.
 * Subscribe and UnSubscribe keep the topics list in step with the broker. ReConnect replays
 * Connect with the stored clean-session flag, then Subscribe over that list. Every received
 * message is raised through CommLineEvent as topic and payload text, and all broker calls block on
 * their tasks.
 */
using MQTTnet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>
    /// 云MQTT实例的连接参数
    /// </summary>
    public class MqttInit
    {
        public string instanceId;
        public string brokerUrl;
        public string accessKey;
        public string secretKey;
        /// <summary>
        /// 所有主题的根
        /// </summary>
        public string parentTopic;
        public string clientId;

        public MqttInit(string instanceId, string brokerUrl, string accessKey, string secretKey, string parentTopic, string clientId)
        {
            this.instanceId = instanceId;
            this.brokerUrl = brokerUrl;
            this.accessKey = accessKey;
            this.secretKey = secretKey;
            this.parentTopic = parentTopic;
            this.clientId = clientId;
        }
    }

    /// <summary>
    /// 用 token 登录云MQTT，订阅主题，接收推送
    /// </summary>
    public class MqttConn
    {
        public MqttInit init;
        /// <summary>
        /// 当前订阅的主题
        /// </summary>
        public List<string> topics = new List<string>();
        /// <summary>
        /// 收到消息：主题，内容
        /// </summary>
        public event Action<string, string> CommLineEvent;
        private readonly IMqttClient _client;
        /// <summary>
        /// Kept from the last Connect so ReConnect reuses it; false until Connect has run.
        /// </summary>
        private bool _cleanSession;

        public MqttConn(MqttInit init)
        {
            this.init = init;
            _client = new MqttClientFactory().CreateMqttClient();
            // Registered once on the single client, so it keeps working across reconnects;
            // subscribers run inside MQTTnet's callback.
            _client.ApplicationMessageReceivedAsync += e =>
            {
                CommLineEvent?.Invoke(e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString());
                return System.Threading.Tasks.Task.CompletedTask;
            };
        }

        /// <summary>
        /// 连接，环境变量 MQTT_BROKER (host:port) 设置时连它
        /// </summary>
        public void Connect(string token, bool cleanSession)
        {
            _cleanSession = cleanSession;
            // MQTT_BROKER wins over brokerUrl. Either way the text is split at ':', so host:1884
            // gives port 1884, and a value without a colon makes broker[1] throw
            // IndexOutOfRangeException.
            var broker = (Environment.GetEnvironmentVariable("MQTT_BROKER") ?? init.brokerUrl + ":1883").Split(':');
            // The user name is Token|accessKey|instanceId and the password is R| followed by the
            // token.
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(broker[0], int.Parse(broker[1]))
                .WithClientId(init.clientId)
                .WithCredentials($"Token|{init.accessKey}|{init.instanceId}", $"R|{token}")
                .WithCleanSession(cleanSession)
                .Build();
            // Disconnecting first lets Connect run again on the same client, which ReConnect
            // relies on.
            if (_client.IsConnected)
            {
                _client.DisconnectAsync().GetAwaiter().GetResult();
            }
            _client.ConnectAsync(options).GetAwaiter().GetResult();
        }

        public void Subscribe(string[] topics)
        {
            foreach (var topic in topics)
            {
                _client.SubscribeAsync(topic).GetAwaiter().GetResult();
                // A repeated topic is subscribed again but listed only once.
                if (!this.topics.Contains(topic))
                {
                    this.topics.Add(topic);
                }
            }
        }

        /// <summary>
        /// 取消当前所有订阅
        /// </summary>
        public void UnSubscribe()
        {
            // Iterates a copy because the loop removes from topics; if an unsubscribe throws, that
            // topic and the rest stay listed.
            foreach (var topic in topics.ToList())
            {
                _client.UnsubscribeAsync(topic).GetAwaiter().GetResult();
                topics.Remove(topic);
            }
        }

        /// <summary>
        /// 用新 token 重连并重新订阅
        /// </summary>
        public void ReConnect(string token)
        {
            // Connect must come first; Subscribe then re-sends every listed topic.
            Connect(token, _cleanSession);
            Subscribe(topics.ToArray());
        }
    }
}
