/*
 * Sends JSON commands to a local DAS service over TCP and reads back one newline-terminated JSON
 * reply per command. The port is read from the database whenever a new connection is needed, and
 * the socket is reused while it stays connected. createJsonFromMessage fills one of three
 * templates, with id lists built by createMultipleMessage or split into batches of at most 1000
 * ids by createMultipleMessageInBatches. executeCmd ties these together: connect, send, read until
 * a newline arrives, then parse the reply into the caller's dictionary. Connect and send failures
 * are retried up to MAX_RETRIES times.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace EvveLor
{
    public class DASConnection
    {
        public const int    TIMEOUT = 10000;
        public const int    DAS_SEND_TIMEOUT = 30000;
        /// <summary>
        /// Receive waits up to 90 seconds. A timeout surfaces as a SocketException in executeCmd,
        /// which closes the socket and ends the command without retrying.
        /// </summary>
        public const int    DAS_RECV_TIMEOUT = 90000;
        public const string GET = "GET";
        public const string DELETE_BY_ID = "DELETE_BY_ID";
        public const string DELETE_MULTIPLE_BY_INT_ID = "DELETE_MULTIPLE_BY_INT_ID";
        public const string UPDATE_MULTIPLE_BY_STR_ID = "UPDATE_MULTIPLE_BY_STR_ID";
        public const string INSERT_AND_GET_ID = "INSERT_AND_GET_ID";
        public const string UPDATE = "UPDATE";

        public const string DEVICES = "DEVICES";
        public const string DOMAIN_DEVICES = "DOMAIN_DEVICES";
        public const string GALDAVIA_CLIENT = "GALDAVIA_CLIENT";
        public const string FCT_USERS = "FCT_USERS";

        /// <summary>
        /// Braces are doubled for string.Format. The id slot is quoted, but the jsonData and ops
        /// slots are inserted raw, so they must already be valid JSON text.
        /// </summary>
        public const string MESSAGE_TEMPLATE = "{{\"operation\": \"{0}\", \"model\": \"{1}\", \"id\": \"{2}\", \"vdom\":\"{3}\", \"jsonData\": {4}, \"ops\": [{5}]}}\n";
        /// <summary>
        /// ids is inserted unquoted, so message.id must already hold a JSON array, such as the
        /// output of createMultipleMessage.
        /// </summary>
        public const string MESSAGE_TEMPLATE_MULTIPLE_IDS = "{{\"operation\": \"{0}\", \"model\": \"{1}\", \"ids\": {2}, \"vdom\":\"{3}\", \"jsonData\": {4}, \"ops\": [{5}]}}\n";
        public const string MESSAGE_TEMPLATE_MULTIPLE_IDS_WITH_FLAG = "{{\"operation\": \"{0}\", \"model\": \"{1}\", \"ids\": {2}, \"vdom\":\"{3}\", \"jsonData\": {4}, \"ops\": [{5}], \"flag\": {6}}}\n";

        public const int SOCKET_BUF_SIZE = 1024;
        public const int MAX_RETRIES = 20;
        public const int DAS_MAX_BATCH_SIZE = 1000;

        private ILogger log;

        public string   SocketIP { get; private set; }
        public Socket   DASSocket { get; private set; }
        /// <summary>
        /// Keys in this list are converted to int by the string overload of executeCmd; all other
        /// values stay strings.
        /// </summary>
        public List<string> INT_DEVICE_PARAMS = new List<string>() { "id", "hdd", "group_container_id", "orig_container_id", "host_verification_id", "created_by", "domain_id" };

        public DASConnection(ILogger logger = null, string ip = "127.0.0.1")
        {
            SocketIP = ip;
            DASSocket = null;
            log = logger;

        }

        // make sure connection is closed ( CLOSE_WAIT?) when destroyed ..
        ~DASConnection()
        {
            // Only a socket that still reports Connected is closed here.
            close();
        }

        // get port from database
        private int GetPort()
        {
            int port = 0;
            // A new Database is opened for every lookup and disposed by using, so the port is
            // reread on each new connection.
            using (Database mydatabase = new Database(Database.GetWelnevikDatabaseName(null)))
            {
                mydatabase.Connect();
                port = mydatabase.GetDASConnectionPort();
            }
            return port;
        }
        public bool DASConnect()
        {
            // An open socket is reused, so the port is read and a socket created only when there
            // is no live connection.
            if (IsOpen()) return true;

            bool connected = false;
            int port = GetPort();
            // The endpoint is always the IPv4 loopback address, with the port taken from the
            // database.
            IPEndPoint ep = new IPEndPoint(IPAddress.Loopback, port);
            DASSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            
            try
            {
                DASSocket.Connect(ep);
                connected = true;
                // Timeouts are set only after a successful connect, so the connect itself blocks
                // with the socket's default behaviour.
                DASSocket.ReceiveTimeout = DAS_RECV_TIMEOUT;
                DASSocket.SendTimeout = DAS_SEND_TIMEOUT;
            }
            catch (Exception ex)
            {
                // Connection failures are written only to the console and reported as false;
                // executeCmd logs and retries them with a new socket, so this one is closed.
                Console.WriteLine("Exception : {0}", ex.ToString());
                DASSocket.Close();
            }
            return connected;
        }

        public bool IsOpen()
        {
            if (DASSocket != null && DASSocket.Connected)
                return true;
            return false;
        }

        public void close()
        {
            // Only a connected socket is closed and cleared. A socket left closed by a failed
            // connect stays assigned, but IsOpen reports it as not open, so the next DASConnect
            // replaces it.
            if (IsOpen())
            {
                DASSocket.Close();
                DASSocket = null;
            }
        }

        /// <summary>
        /// Chooses the template and jsonData by operation. An unknown operation yields the empty
        /// string, which executeCmd does not send.
        /// </summary>
        public string createJsonFromMessage(DASMessage message, Dictionary<string, object> input)
        {
            bool invalidOp = false;
            // By default jsonData is a JSON string literal containing {}, not an object; GET and
            // DELETE_BY_ID keep this.
            string jsonInput = "\"{}\"";
            string template = MESSAGE_TEMPLATE;
            switch (message.operation)
            {
                case GET:
                case DELETE_BY_ID:
                    break;

                case DELETE_MULTIPLE_BY_INT_ID:
                    template = MESSAGE_TEMPLATE_MULTIPLE_IDS;
                    break;

                case INSERT_AND_GET_ID:
                case UPDATE:
                    // The input is serialised twice, so jsonData carries a JSON string holding the
                    // object's JSON: {"a":1} becomes "{\"a\":1}".
                    jsonInput = JsonConvert.SerializeObject(JsonConvert.SerializeObject(input));
                    break;

                case UPDATE_MULTIPLE_BY_STR_ID:
                    template = MESSAGE_TEMPLATE_MULTIPLE_IDS;
                    jsonInput = JsonConvert.SerializeObject(JsonConvert.SerializeObject(input));
                    break;

                default:
                    invalidOp = true;
                    break;
            }

            string cmd = "";
            if (!invalidOp)
            {
                // Only an FCT_USERS bulk delete adds the flag field; for every other combination
                // message.flag is not sent.
                if (message.model == FCT_USERS && message.operation == DELETE_MULTIPLE_BY_INT_ID)
                {
                    template = MESSAGE_TEMPLATE_MULTIPLE_IDS_WITH_FLAG;
                    cmd = string.Format(template, message.operation, message.model, message.id, message.vdom, jsonInput, message.ops, message.flag);
                }
                else
                {
                    cmd = string.Format(template, message.operation, message.model, message.id, message.vdom, jsonInput, message.ops);
                }
            }

            return cmd;
        }

        /// <summary>
        /// Builds a JSON array of quoted ids, so {a,b} gives ["a","b"] and an empty set gives [].
        /// The order follows the HashSet's enumeration.
        /// </summary>
        public string createMultipleMessage(HashSet<string> idList)
        {
            string multiIdString = "[";
            foreach (string uid in idList)
            {
                if (multiIdString != "[") multiIdString += ",";
                multiIdString += "\"" + uid + "\"";
            }
            multiIdString += "]";
            return multiIdString;
        }

        /// <summary>
        /// Integers are quoted too, so [1,2] gives ["1","2"].
        /// </summary>
        public string createMultipleMessage(List<int> idList)
        {
            string multiIdString = "[";
            foreach (int uid in idList)
            {
                if (multiIdString != "[") multiIdString += ",";
                multiIdString += "\"" + uid.ToString() + "\"";
            }
            multiIdString += "]";
            return multiIdString;
        }

        public HashSet<string> createMultipleMessageInBatches(HashSet<string> idList)
        {
            return createMultipleMessageInBatchesHelper(idList, DAS_MAX_BATCH_SIZE);
        }

        /// <summary>
        /// Splits ids into consecutive groups of batchSize and renders each group as a JSON array.
        /// With 2500 ids and batchSize 1000, arraySize is 2 plus 1 for the remainder, giving
        /// batches of 1000, 1000 and 500. A null or empty set throws ArgumentNullException, and
        /// batchSize must be positive because it divides the count.
        /// </summary>
        public HashSet<string> createMultipleMessageInBatchesHelper(HashSet<string> idList, int batchSize)
        {
            if (idList == null || idList.Count == 0)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            // Return result is a Hash List
            // Before creating the Hash List, we must first calculate how many "Arrays/Lists" lies inside the list of "id(s)"
            // This is calculated by dividing idList.Count by batchSize
            var arraySize = idList.Count / batchSize;
            // We then utilize the Modulus method to see if any id(s) fall on batches that are smaller than the batchSize
            // If so, add 1 to arraySize
            if ((idList.Count % batchSize) > 0)
            {
                arraySize++;
            }

            // We create an array of Hash Sets which consist of List(s) as mentioned above
            var idListArray = new HashSet<string>[arraySize];
            for (var i = 0; i < idListArray.Length; i++)
            {
                idListArray[i] = new HashSet<string>();
            }

            // Iterate through idlist
            var innerMsgBatchCounter = 0;
            var outerMsgBatchCounter = 0;
            foreach (var id in idList)
            {
                idListArray[outerMsgBatchCounter].Add(id);
                innerMsgBatchCounter++;
                if (innerMsgBatchCounter == batchSize)
                {
                    outerMsgBatchCounter++;
                    innerMsgBatchCounter = 0;
                }
            }

            // idListArray should now be populated with 1 or multiple Hash List(s)
            // We create a hashset of strings to contain the actual text to insert into idlist in the JSON packet

            var messageList = new HashSet<string>();
            // The results go into a HashSet, whose enumeration order is not guaranteed to match
            // batch order. Since the source ids are distinct, no two batch strings collide.
            for (var i = 0; i < arraySize; ++i)
            {
                var batchMessage = createMultipleMessage(idListArray[i]);
                messageList.Add(batchMessage);
            }
            return messageList;
        }



        /// <summary>
        /// Converts string input to the object form: keys in INT_DEVICE_PARAMS go through
        /// int.Parse, so "42" becomes 42. A non-numeric value throws FormatException before
        /// anything is sent.
        /// </summary>
        public bool executeCmd(DASMessage message, Dictionary<string, string> input, ref Dictionary<string, object> output)
        {
            Dictionary<string, object> dicCollection = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> entry in input)
            {
                if (INT_DEVICE_PARAMS.Contains(entry.Key))
                {
                    dicCollection[entry.Key] = int.Parse(entry.Value);
                }
                else
                {
                    dicCollection[entry.Key] = entry.Value;
                }
            }
            return executeCmd(message, dicCollection, ref output);
        }

        /// <summary>
        /// Returns true only when a reply arrives, parses as a JSON object and has no error key.
        /// invalidOp doubles as the loop flag: it stays true through connect and send failures,
        /// which are retried up to 20 times with no delay. It becomes false once a reply or a
        /// receive failure has been handled, which ends the loop. output is replaced only when the
        /// reply deserialises.
        /// </summary>
        public bool executeCmd(DASMessage message, Dictionary<string, object> input, ref Dictionary<string, object> output)
        {
            bool invalidOp = true;
            bool retVal = false;

            int retryCount = 0;
            while (retryCount < MAX_RETRIES && invalidOp)
            {
                if (retryCount > 0)
                    log?.Debug($"DAS command is being retried (attempt {retryCount})", LogSink.File | LogSink.Console);

                // A failed connect only logs, and retryCount still advances at the bottom of the
                // loop.
                if (DASConnect() == false)
                    log?.Info($"Failed to connect to DAS. Will keep retrying", LogSink.File | LogSink.Console);
                else
                {
                    string cmd = createJsonFromMessage(message, input);
                    if (string.IsNullOrEmpty(cmd) == false)
                    {
                        // Encode the data string into a byte array.
                        byte[] msg = Encoding.UTF8.GetBytes(cmd);
                        int bytesSent = 0;

                        // Send the data through the socket.
                        try
                        {
                            bytesSent = DASSocket.Send(msg);
                            log?.Debug($"Success sending {bytesSent} data to DAS Socket.", LogSink.File | LogSink.Console);
                        }
                         catch (Exception e)
                         {
                            close();

                            log?.Error($"{e.GetType().Name} Error sending to DAS Socket, error: {e}, connection will be closed and reopened. The command will be retried", LogSink.File | LogSink.Console);

                            // Socket failures go on to the next attempt, which reconnects, since
                            // nothing was sent; any other exception is rethrown.
                            if (e is SocketException || e is ObjectDisposedException)
                            {
                                retryCount++;
                                continue;
                            }
                            throw;
                        }

                        // Receive the response from the remote device.
                        int buff_size = SOCKET_BUF_SIZE;
                        byte[] read_buff = new byte[SOCKET_BUF_SIZE];
                        char last = 'a';
                        bool skip = false;
                        int bytesAccumulated = 0;
                        do
                        {
                            try
                            {
                                int bytesReceived = DASSocket.Receive(read_buff, bytesAccumulated, read_buff.Length - bytesAccumulated, SocketFlags.None);
                                // Zero bytes means the peer closed the connection. The command has
                                // already been sent, so it is not retried and the call returns
                                // false.
                                if (bytesReceived <= 0)
                                {
                                    log?.Warning($"Error reading DAS response. Connection will be closed and reopened when the next command is sent", LogSink.File | LogSink.Console);
                                    skip = true;
                                    invalidOp = false;
                                    close();
                                    break;
                                }
                                bytesAccumulated += bytesReceived;
                                if (bytesAccumulated == read_buff.Length)
                                {
                                    buff_size += SOCKET_BUF_SIZE;
                                    Array.Resize(ref read_buff, buff_size + 1); // grow by 1024 bytes and keep reading until we have it all ... 
                                }
                            }
                            catch (Exception e)
                            {
                                close();

                                log?.Warning($"{e.GetType().Name} Error recieving from DAS Socket, error: {e}, connection will be closed and reopened next command", LogSink.File | LogSink.Console);

                                // A receive timeout or other socket error also ends the command
                                // without retrying; any other exception propagates after the
                                // socket is closed.
                                if (e is SocketException || e is ObjectDisposedException)
                                {
                                    skip = true;
                                    invalidOp = false;
                                    break;
                                }
                                throw;
                            }

                            // Reading stops once the last received byte is a newline. A reply
                            // split across several Receive calls keeps looping until that byte
                            // arrives.
                            last = Convert.ToChar(read_buff[bytesAccumulated - 1]);
                        } while (last != '\n');

                        if (!skip)
                        {
                            if (bytesAccumulated > 0)
                            {
                                retVal = true;
                                invalidOp = false; // valid operation ..
                                // Shrinking by one drops the trailing newline before UTF-8
                                // decoding.
                                Array.Resize(ref read_buff, bytesAccumulated - 1);
                                string recv = Encoding.UTF8.GetString(read_buff);
                                if (string.IsNullOrEmpty(recv) == false)
                                { 
                                    // The literal reply {} counts as not found and returns false
                                    // without touching output.
                                    if(recv != "{}")
                                    {
                                        try
                                        {
                                            output = JsonConvert.DeserializeObject<Dictionary<string, object>>(recv);
                                            // A reply with an error key still leaves output set to
                                            // the parsed reply, even though the call returns
                                            // false.
                                            if (output.ContainsKey("error"))
                                            {
                                                retVal = false;
                                                if (log != null) log.Error($"Reply from DAS contains error, error: {output["error"]}, original message: {cmd}", LogSink.File | LogSink.Console);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            retVal = false;
                                            if (log != null) log.Error($"Reply from DAS is not in JSON format, error: {e}, DAS sent: {recv}, original message: {cmd}", LogSink.File | LogSink.Console);
                                        }
                                    }
                                    else
                                    {
                                        retVal = false;
                                        if (log != null) log.Debug($"DAS could not find id/uid in table, original message: {cmd}", LogSink.File | LogSink.Console);
                                    }
                                }
                                else
                                {
                                    retVal = false;
                                    if (log != null) log.Error($"Empty response recieved from DAS for command {cmd}", LogSink.File | LogSink.Console);
                                }
                            }
                            else
                            {
                                retVal = false;
                                if (log != null) log.Error($"No response recieved from DAS for command {cmd}", LogSink.File | LogSink.Console);
                            }
                        }
                    }
                }
                retryCount++;
            }
            return retVal;
        }

    }
}
