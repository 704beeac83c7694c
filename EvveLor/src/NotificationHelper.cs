using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using StackExchange.Redis;

namespace EvveLor
{
    public class NotificationHelper
    {
        public const string EvveLorRefreshEvent = "EvveLorRefreshEvent";
        public const string EvveLorRefreshUserEvent = "EvveLorRefreshUserEvent";

	[DllImport("kernel32")]
	private static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);

	[DllImport("kernel32")]
	private static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        /// <summary>
        /// abortConnect=false lets the static initializer succeed even when Redis cannot be
        /// reached; the multiplexer keeps retrying in the background instead of throwing at type
        /// load.
        /// </summary>
        static ConnectionMultiplexer redis = ConnectionMultiplexer.Connect(GetRedisConnectionString() + ",abortConnect=false");

        private static String GetRedisConnectionString()
        {
            String redisHost = "127.0.0.1";
            StringBuilder retVal = new StringBuilder(260);
            String configFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "//das.conf";
            GetPrivateProfileString("cache", "RedisHost", redisHost, retVal, 260, configFilePath);
            UInt32 redisPort = GetPrivateProfileInt("cache", "RedisPort", 6379, configFilePath);

            retVal.Append(":");
            retVal.Append(redisPort);

            return retVal.ToString();
        }

        // Subscribers have a single threaded event loop to guarantee message delivery order. If 
        // you subscribe and then proceed to transfer a large volume of data, the total message 
        // bandwidth of your Redis instance could easily starve out your subscribers, leading to 
        // a dangerous client output buffer overflow.
        //
        // Do not use blocking operations in your message loop. If you must wait for a server 
        // response inside your message loop, it is recommended to handoff such operations to a 
        // separate thread or task. A good rule of thumb is to presume that message callbacks have 
        // about 50 microseconds of time to complete or they will cause a slow-down in the processing 
        // of future messages. 
        private ISubscriber GetNewSubscriber()
        {
            // Despite the name, each call takes a subscriber from the one shared multiplexer.
            return redis.GetSubscriber();
        }

        public void SendNotification(string channel, string message)
        {
            ISubscriber subscriber = GetNewSubscriber();
            subscriber.Publish(channel, message);
        }
        
        public void SubscribeChannel(string channel, Action<RedisChannel, RedisValue> handler)
        {
            ISubscriber subscriber = GetNewSubscriber();
            subscriber.Subscribe(channel, handler);
        }
    }
}
