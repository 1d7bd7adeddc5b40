// Stand-in for the program that target.txt names, in its bridge mode (--mcp-stdio --link NAME):
// it serves newline-delimited JSON-RPC on stdin/stdout and answers each request from what it got.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Bridge {
    internal static class Program {
        const string DefaultProtocol = "2025-06-18";

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static int Main() {
            StreamReader input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            StreamWriter output = new StreamWriter(Console.OpenStandardOutput(),
                                                   new UTF8Encoding(false)) {
                AutoFlush = true, NewLine = "\n",
            };
            string line;
            while ((line = input.ReadLine()) != null) {
                Dictionary<string, object> message;
                try {
                    message = Json.DeserializeObject(line) as Dictionary<string, object>;
                } catch (Exception) {
                    continue;
                }
                object id, method, parameters;
                // Notifications and answers get no answer.
                if (message == null || !message.TryGetValue("id", out id) ||
                    !message.TryGetValue("method", out method)) continue;
                message.TryGetValue("params", out parameters);
                output.WriteLine(Json.Serialize(new Dictionary<string, object> {
                    { "jsonrpc", "2.0" }, { "id", id },
                    { "result", "initialize".Equals(method) ? Initialized(parameters) :
                        new Dictionary<string, object> { { "method", method }, { "params", parameters } } },
                }));
            }
            return 0;
        }

        static object Initialized(object parameters) {
            Dictionary<string, object> given = parameters as Dictionary<string, object>;
            object protocol;
            if (given == null || !given.TryGetValue("protocolVersion", out protocol)) protocol = DefaultProtocol;
            return new Dictionary<string, object> {
                { "protocolVersion", protocol },
                { "capabilities", new Dictionary<string, object> {
                    { "tools", new Dictionary<string, object> { { "listChanged", true } } } } },
                { "serverInfo", new Dictionary<string, object> {
                    { "name", "bridge-stand-in" }, { "version", "1.0" } } },
            };
        }
    }
}
