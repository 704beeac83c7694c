// Stands in for the DAS daemon, the data-access service EvveLor notifies over TCP on 127.0.0.1.
// It speaks DASConnection's protocol: one JSON message per line on a connection kept open, one JSON
// line back for each. It keeps its own store of records per vdom, model and id:
//   UPDATE                     merges jsonData (a JSON string holding an object) into the record
//                              "id", making it if new, and answers the record;
//   UPDATE_MULTIPLE_BY_STR_ID  does that for each of "ids" and answers {id: record, ...};
//   DELETE_MULTIPLE_BY_INT_ID  removes "ids" and answers {"deleted": how many were there};
// anything else, or malformed input, answers {"error": "..."}. Each message and answer is printed.
// Usage: dotnet Das.dll <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

class Das
{
    static readonly Dictionary<(string vdom, string model, string id), JsonObject> store = new();

    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Print($"DAS stand-in listening on {listener.LocalEndpoint}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string answer;
                    lock (store) answer = Answer(line);
                    Print("<- " + line);
                    Print("-> " + answer);
                    writer.WriteLine(answer);
                }
            }
            catch (IOException) { } // the client went away
        }
    }

    static string Answer(string line)
    {
        try
        {
            var message = JsonNode.Parse(line).AsObject();
            string operation = (string)message["operation"];
            string vdom = (string)message["vdom"] ?? throw new ArgumentException("no vdom");
            string model = (string)message["model"] ?? throw new ArgumentException("no model");
            switch (operation)
            {
                case "UPDATE":
                    return Update(vdom, model, (string)message["id"] ?? throw new ArgumentException("no id"), Fields(message)).ToJsonString();

                case "UPDATE_MULTIPLE_BY_STR_ID":
                    var fields = Fields(message);
                    var records = new JsonObject();
                    foreach (var id in Ids(message))
                        records[id] = Update(vdom, model, id, fields).DeepClone();
                    return records.ToJsonString();

                case "DELETE_MULTIPLE_BY_INT_ID":
                    int deleted = 0;
                    foreach (var id in Ids(message))
                        if (store.Remove((vdom, model, id))) deleted++;
                    return new JsonObject { ["deleted"] = deleted }.ToJsonString();

                default:
                    return Error("unsupported operation " + operation);
            }
        }
        catch (Exception e)
        {
            return Error("malformed message: " + e.Message);
        }
    }

    static JsonObject Update(string vdom, string model, string id, JsonObject fields)
    {
        if (!store.TryGetValue((vdom, model, id), out var record))
            store[(vdom, model, id)] = record = new JsonObject { ["id"] = id };
        foreach (var field in fields)
            record[field.Key] = field.Value?.DeepClone();
        return record;
    }

    // jsonData is a JSON string whose text is the object of fields
    static JsonObject Fields(JsonObject message) => JsonNode.Parse((string)message["jsonData"]).AsObject();

    static IEnumerable<string> Ids(JsonObject message)
    {
        foreach (var id in (message["ids"] ?? throw new ArgumentException("no ids")).AsArray()) yield return (string)id;
    }

    static string Error(string text) => new JsonObject { ["error"] = text }.ToJsonString();

    static void Print(string text)
    {
        lock (Console.Out)
        {
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }
    }
}
