/*
 * Holds process-wide settings: database server and name, the names of the shared events and mutex,
 * and debug options taken from the command line. DbServer is computed from db.conf in the
 * application base directory and cached in a static field shared by every instance.
 */
using Ini;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace EvveLor
{
    public class Config
    {
        public static int DefaultAdvancedConfigId = 0;

        private static string _szDbServer = "";

        public ReadOnlyDictionary<string, string> DebugOptions { get; private set; }

        public string DbServer
        {
            get
            {
                IniFile ini = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "\\db.conf");
                // Once a value is cached, the file's contents are no longer used, so later edits
                // to db.conf take effect only in a new process.
                if (_szDbServer.Length != 0)
                {
                    return _szDbServer;
                }

                string szServer = ini.IniReadValue("Global", "Server");
                if (szServer.Length == 0) 
                    _szDbServer = @".\FCEMS"; 
                else 
                {
                    // With Server db01 and Instance SQL the result is db01\SQL, while an empty
                    // Instance gives plain db01.
                    string szInstance = ini.IniReadValue("Global", "Instance");
                    if (szInstance.Length != 0) 
                        _szDbServer = $"{szServer}\\{szInstance}"; 
                    else 
                        _szDbServer = szServer;
                }                
                return _szDbServer;
            }
        }
        public string DbName => "WELNEVIK";

        public string RefreshEventName => "EvveLorRefreshEvent";
        public string RefreshUserEventName => "EvveLorRefreshUserEvent";

        public string SingletonMutexName => "EvveLoroSingletonMutex";

        public Config(string[] args)
        {

            var debugOptions = new Dictionary<string, string>();

            foreach (string arg in args)
            {
                // Only -v is recognised, and every other argument is ignored.
                if (arg == "-v") // verbose
                {
                    debugOptions["verbose"] = "1";
                }
            }
            DebugOptions = new ReadOnlyDictionary<string, string>(debugOptions);
        }
    }
}
