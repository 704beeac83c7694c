/*
 * Runs a Windows service that repeatedly reads directory (LDAP) data into per-site databases. Run
 * builds the configuration, stops if another instance already holds the named mutex, resets sync
 * state for every site, sets up an exit event and a refresh event driven by a Redis subscription,
 * and starts WorkThread. WorkThread scans the sites, queues one thread-pool job per site and LDAP
 * ID pair not already being enumerated, drops IDs that no site lists any more, then waits up to 60
 * seconds or until a refresh. Each job runs LdapWorkerCallback, which gathers containers, groups,
 * users and computers, builds their relationships and writes them while holding a process-wide
 * mutex, so only one job at a time is inside its update phase. Static state ties the threads
 * together: the Working flag, the concurrent dictionaries and the active-worker count. OnStop
 * clears Working and signals the events so the loop and the workers wind down.
 */
namespace EvveLor
{
    using System;
    using System.IO;
    using System.ServiceProcess;
    using System.Text;
    using System.Security.Cryptography;
    using System.DirectoryServices.Protocols;
    using System.Threading;
    using System.Collections.Generic;
    using System.Linq;
    using Welnevik.DistinguishedNameParser;
    using StackExchange.Redis;

    using System.Collections.Concurrent;

    /// <summary>
    /// Nearly all state is static, so the worker thread, the thread-pool jobs and the console
    /// handler share it; the instance itself only carries the designer container.
    /// </summary>
    public class Service : System.ServiceProcess.ServiceBase
    {
        // Conversions
        public static string ByteArrayToHexString(byte[] bytes)
        {
            // Null and empty input both return an empty string instead of throwing.
            if (bytes == null || bytes.Length == 0)
            {
                return "";
            }

            char[] hexDigits = {
                    '0', '1', '2', '3', '4', '5', '6', '7',
                    '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
                };
            // Each byte becomes exactly two characters, so the result is twice the input length.
            char[] chars = new char[bytes.Length * 2];
            for (int i = 0, pos = 0; i < bytes.Length; i++, pos += 2)
            {
                int val = bytes[i];
                // Example: byte 0x3C (60) gives hi = 60 >> 4 = 3 and lo = 60 & 0xF = 12, so it is
                // written as "3C"; both values are at most 15, so the table index stays in range.
                int hi = val >> 4;
                int lo = val & 0xF;
                char hiChar = hexDigits[hi];
                char loChar = hexDigits[lo];
                chars[pos] = hiChar;
                chars[pos + 1] = loChar;
            }
            return new string(chars);
        }

        /// <summary>
        /// Goes through all of the reasons for the exception, starting with the passed-in exception.
        /// Check for .Data as well for each exception.
        /// </summary>
        /// <param name="e">exception</param>
        public static void GetExceptionDetails(Exception e, StringBuilder detailsBuilder, string indent)
        {
            // Type patterns are tested in order. An exception that matches none of them falls to
            // default and is appended through its ToString.
            switch (e)
            {
                // For SQL errors, every entry of Errors is listed with its message, line, source
                // and procedure, each indented three spaces beyond the current indent.
                case System.Data.SqlClient.SqlException sqlEx:
                    detailsBuilder.AppendFormat("{0}{1}\n", indent, sqlEx.ToString());
                    detailsBuilder.AppendFormat("{0}Error code: {1}\n", indent, sqlEx.ErrorCode);
                    detailsBuilder.AppendFormat("{0}Error details:\n", indent);
                    for (int i = 0; i < sqlEx.Errors.Count; i++) {
                        System.Data.SqlClient.SqlError err = sqlEx.Errors[i];
                        detailsBuilder.AppendFormat("{0}   Message: {1}\n", indent, err.Message);
                        detailsBuilder.AppendFormat("{0}   Line number: {1}\n", indent, err.LineNumber);
                        detailsBuilder.AppendFormat("{0}   Source: {1}\n", indent, err.Source);
                        detailsBuilder.AppendFormat("{0}   Procedure: {1}\n", indent, err.Procedure);
                    }
                    break;

                case AggregateException aggregateException:
                    detailsBuilder.AppendFormat("{0}Aggregate exception message: {1}. Contents:\n", indent, aggregateException.Message);
                    // Each inner exception is formatted recursively with three more spaces of
                    // indent, so nested aggregates show as deeper levels. For example, an
                    // aggregate of two SQL errors prints its header at indent "" and both errors
                    // at "   ".
                    foreach(Exception ex in aggregateException.InnerExceptions)
                    {
                        GetExceptionDetails(ex, detailsBuilder, indent + "   ");
                    }
                    break;

                case LdapException ldapExceptionDetails:
                    detailsBuilder.AppendFormat("{0}{1}\n", indent, ldapExceptionDetails.ToString());
                    detailsBuilder.AppendFormat("{0}Error code: {1}\n", indent, ldapExceptionDetails.ErrorCode);
                    detailsBuilder.AppendFormat("{0}Server error message: {1}:\n", indent, ldapExceptionDetails.ServerErrorMessage);
                    break;

                case DirectoryOperationException directoryOpEx:
                    detailsBuilder.AppendFormat("{0}{1}\n", indent, directoryOpEx.ToString());
                    // The result code and error message come from the directory response carried
                    // by the exception.
                    detailsBuilder.AppendFormat("{0}Error code: {1}\n", indent, directoryOpEx.Response.ResultCode);
                    detailsBuilder.AppendFormat("{0}Server error message: {1}:\n", indent, directoryOpEx.Response.ErrorMessage);
                    break;

                default:
                    detailsBuilder.Append(e.ToString());
                    break;
            }

            // Data entries are added after the type-specific text for every exception visited,
            // including each inner exception of an aggregate.
            if (e.Data.Count > 0) {
                detailsBuilder.AppendFormat("{0}Exception.Data contents:\n", indent);
                foreach(System.Collections.DictionaryEntry item in e.Data) {
                    detailsBuilder.AppendFormat("{0}   {1} = {2}\n", indent, item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Goes through all of the reasons for the exception, starting with the passed-in exception.
        /// Check for .Data as well for each exception.
        /// </summary>
        /// <param name="e">exception</param>
        /// <returns>details on the passed-in exception</returns>
        public static string GetExceptionDetails(Exception e)
        {
            // Starts with an empty indent, so top-level lines are flush left and only aggregate
            // contents are indented.
            StringBuilder detailsBuilder = new StringBuilder();
            GetExceptionDetails(e, detailsBuilder, "");
            return detailsBuilder.ToString();
        }

        #region ***** Service Implementation *****
        
        private static void Delay(int delay)
        {
            // Sleeping in one-second slices means a cleared Working flag ends the wait within
            // about a second. The TickCount difference is computed in unchecked int arithmetic, so
            // it still gives the elapsed milliseconds when the counter wraps.
            int ini = Environment.TickCount;
            while (Working && Environment.TickCount - ini < delay)
                Thread.Sleep(1000);
        }

        /// <summary>
        /// Cleared by CTRL-C and by OnStop. The WorkThread loop, Delay and each worker read it to
        /// decide whether to go on.
        /// </summary>
        public static bool Working { get; set; } = true;
        
        /// <summary>
        /// Set once at the start of Run. AnotherInstanceRunning and WorkThread read it, so they
        /// must run after Run has created it.
        /// </summary>
        public static Config Config { get; private set; } = null;
        
        #endregion ***** Service Implementation *****

        #region ***** Console *****

        /// <summary>
        /// Handles CTRL-C.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Cancelling the event keeps the process alive, so WorkThread can leave its loop and
            // wait for running jobs instead of being cut off.
            e.Cancel = true;
            Working = false;

            // Awake WorkThread()
            WindowsApi.SetEvent(handleExit);
        }
        
        #endregion ***** Console *****

        #region ***** Singleton Check *****

        // Held for the life of the process, so that the collector never closes it
        private static System.Threading.Mutex singletonMutex = null;

        // Detect if another instance is running
        private static bool AnotherInstanceRunning()
        {
            bool created;
            // The mutex is not acquired (initiallyOwned is false); only its existence is tested.
            // If another process already created a mutex with this name, created comes back false.
            singletonMutex = new System.Threading.Mutex(
                    false,
                    Config.SingletonMutexName,
                    out created);
            return !created;
        }
        #endregion ***** Singleton Check *****

        #region ***** Worker *****
        
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Native event handle created in Run. SetEvent on it, from CTRL-C or OnStop, wakes
        /// WorkThread's wait.
        /// </summary>
        private static IntPtr handleExit = IntPtr.Zero;
        /// <summary>
        /// Managed view of handleExit, used as the second handle in WorkThread's WaitAny.
        /// </summary>
        private static EventWaitHandle handleExitEvent = null;
        /// <summary>
        /// Auto-reset event set by the Redis subscription and by OnStop to cut the 60-second wait
        /// short.
        /// </summary>
        private static EventWaitHandle handleRefreshEvent = null;
        /// <summary>
        /// Held by one worker at a time around its database update phase. A Mutex must be released
        /// on the thread that acquired it, which holds here because WaitOne and ReleaseMutex run in
        /// the same method.
        /// </summary>
        private static System.Threading.Mutex DomainDbUpdateMutex = new System.Threading.Mutex();

        // Main thread
        private static Thread threadLDAP = null;

        /// <summary>
        /// Changed only through Interlocked in ThreadPoolCallback. WorkThread polls it before
        /// returning, so it does not exit while a job is mid-update.
        /// </summary>
        public static int ActiveWorkerThreads = 0;

        // Active queries
        public static ConcurrentDictionary<string, bool> LdapsInEnumeration = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Keyed by LDAP ID alone, with the ID as text for the value. WorkThread adds each ID it
        /// sees and removes IDs no site lists; workers check it to skip IDs that were removed.
        /// </summary>
        public static ConcurrentDictionary<long, string> LiveLdapIds = new ConcurrentDictionary<long, string>();
        /// <summary>
        /// Cached domain server objects keyed "site_ID". They are reused across passes and removed
        /// when a sync fails, so the next pass rebuilds them.
        /// </summary>
        public static ConcurrentDictionary<string, LdapDomainServer> LiveLdapDomainServers = new ConcurrentDictionary<string, LdapDomainServer>();

        public enum WorkZone { Ldap };

        // Context handed to the enumerator worker callback
        public class LdapWorkerThreadContext
        {
            public string Vdom { get; }
            public LdapSynchronisationSettings LdapSyncSettings { get; }

            public LdapWorkerThreadContext(string vdom, LdapSynchronisationSettings ldapSyncSettings)
            {
                Vdom = vdom;
                LdapSyncSettings = ldapSyncSettings;
            }
        }

        public class LDAPEnumeratorWorkerThread
        {
            /// <summary>
            /// Runs on a thread-pool thread for one site and LDAP ID. The counter brackets the
            /// whole callback, and the in-progress flag is removed last, so WorkThread can queue
            /// the same pair again only once this job is done.
            /// </summary>
            public static void ThreadPoolCallback(object threadContext)
            {
                LdapWorkerThreadContext info = (LdapWorkerThreadContext)threadContext;

                System.Threading.Interlocked.Increment(ref ActiveWorkerThreads);
                Service.LdapWorkerCallback(info.Vdom, info.LdapSyncSettings);
                System.Threading.Interlocked.Decrement(ref ActiveWorkerThreads);

                string enumKey = GetLdapEnumerationKey(info.Vdom, info.LdapSyncSettings.LdapId.ToString());
                bool val;
                LdapsInEnumeration.TryRemove(enumKey, out val);
            }
        }

        public Service()
        {
            InitializeComponent();
        }

        public static EventWaitHandle GetRefreshEvent()
        {
            // Auto-reset: one Set releases a single wait and the event then resets, so several
            // notifications arriving between waits wake WorkThread only once.
            return new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        public static bool DoesLdapStillExist(long ldapId)
        {
            string val;
            // An ID counts as live while some site listed it in a recent pass; pruning in
            // WorkThread makes this false for removed IDs.
            return LiveLdapIds.TryGetValue(ldapId, out val);
        }

        public static void LdapWorkerCallback(string vdom, LdapSynchronisationSettings ldapSyncSettings)
        {
            // Used as the component name when ending the sync, matching the literal "ldap" passed
            // to StartSync.
            string component = "ldap";
            string dbHint = String.Format("WELNEVIK_{0}", vdom);

            LdapHelpers.SetThreadLdapId(WorkZone.Ldap, ldapSyncSettings.LdapId);
            Logger logger = Logger.Create(vdom, ldapSyncSettings.LdapId);

            // With an empty base DN, the host stands in for it in log text. For example, host dc1
            // and ID 7 give "dc1 (empty base DN)" and then "dc1 (empty base DN) (LDAP ID 7)".
            string ldapBaseDn = String.IsNullOrEmpty(ldapSyncSettings.BaseDn) ? String.Format("{0} (empty base DN)", ldapSyncSettings.Host) : ldapSyncSettings.BaseDn;
            string describeLdapQuery = String.Format("{0} (LDAP ID {1})", ldapBaseDn, ldapSyncSettings.LdapId);

            using (Database db = new Database(Database.GetWelnevikDatabaseName(vdom)))
            {
                try
                {
                    // A connection failure is logged and the method returns before StartSync, so
                    // no sync is recorded as started for this run.
                    db.Connect();
                }
                catch (Exception e)
                {
                    logger.Error("Could't connect to " + dbHint + " while trying to enumerate $" + describeLdapQuery + ": " + e.Message, LogSink.All);
                    logger.Error(string.Format("Error details:\n{0}", e), LogSink.File | LogSink.Console);
                    return;
                }

                // Checked after connecting: if the service is stopping, or the ID was pruned after
                // this job was queued, nothing is synced.
                if (!Working || !DoesLdapStillExist(ldapSyncSettings.LdapId))
                {
                    return;
                }


                try
                {
                    DateTime startTimestamp = DateTime.Now;
                    DateTime t = DateTime.Now;
                    logger.Info("Starting enumeration of " + describeLdapQuery + ".", LogSink.All);
                    // Once StartSync has run, every path through this try ends in EndSync, either
                    // with success below or with the error in the catch.
                    db.StartSync("ldap", ldapSyncSettings.LdapId);

                    // Update our domain info, if it exists
                    LdapDomainServer server;
                    // A server cached by an earlier pass is refreshed from the current settings
                    // and queried again; otherwise a new one is built and cached.
                    if (LiveLdapDomainServers.TryGetValue(vdom + "_" + ldapSyncSettings.LdapId.ToString(), out server))
                    {
                        server.Logger = logger;
                        server.LoadLdapRecord(ldapSyncSettings);

                        // This gets called even when we have an existing domain. This is because we need the GUID for DCs
                        using (LdapConnection connection = LdapHelpers.Connect(logger, server.Server, server.Credential, server.TrustedCertificates, server.Protocol, server.Port))
                        {
                            server.GetLatestDomainInfo(connection);
                        }

                        // The refreshed domain identity and base DN are written back before
                        // enumeration starts.
                        db.UpdateDomainRecord(ldapSyncSettings.LdapId, server.DomainName, server.DisplayName, server.RootName, server.NetBiosName, server.Guid);
                        db.UpdateBaseDn("ldap", string.Format("{0}", ldapSyncSettings.LdapId), server.BaseDn.ToString());
                        logger.Debug(String.Format("Successfully updated in-memory structure from DB. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);
                    }
                    else
                    {
                        server = new LdapDomainServer(logger, db, ldapSyncSettings.LdapId, ldapSyncSettings);
                        // If another job cached a server under the same key first, AddOrUpdate
                        // keeps that one. The local server variable still refers to the object
                        // built here, which this run uses.
                        LiveLdapDomainServers.AddOrUpdate(vdom + "_" + ldapSyncSettings.LdapId.ToString(), server, (id, oldServer) => oldServer);
                        logger.Debug(String.Format("Successfully created in-memory structure from DB. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);
                    }

                    t = DateTime.Now;

                    // Potentially update our base DN in the database
                    DistinguishedName parsedBaseDn = DistinguishedName.Parse(ldapSyncSettings.BaseDn);
                    // The server's base DN can differ from the configured one. When it does, later
                    // log text uses the server's value, and a blank configured value is logged as
                    // "(empty)".
                    if (!parsedBaseDn.Equals(server.BaseDn))
                    {
                        ldapBaseDn = server.BaseDn.ToString();
                        describeLdapQuery = String.Format("{0} (LDAP ID {1})", ldapBaseDn, ldapSyncSettings.LdapId);
                        logger.Info(String.Format("Changing base DN from {0} to {1} for LDAP ID {2}.", ldapSyncSettings.BaseDn == "" ? "(empty)" : ldapSyncSettings.BaseDn, server.BaseDn, ldapSyncSettings.LdapId), LogSink.All);
                    }

                    // Create Syncer
                    logger.Debug("Initializing syncer.", LogSink.File | LogSink.Console);
                    LdapSyncer syncer = LdapSyncer.GetSyncer(server, db, logger);
                    logger.Debug(String.Format("Successfully completed pre-enumeration prep. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                    // Reset to zero
                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 0);

                    // Progress is stored as a rising percentage after each stage: 0 before
                    // fetching, then 5, 10, 15, 20, 25, 35, 45, and 100 after the database update.
                    t = DateTime.Now;
                    // First level LDAP items.
                    Dictionary<string, AdItem> existingAdItems;
                    Dictionary<string, AdItem> newAdItems;
                    Dictionary<string, AdItem> outOfDateAdItems;
                    Dictionary<string, AdItem> deletedAdItems;
                    // Each Get*Updates call splits one kind of object into four dictionaries. The
                    // first is the total set, logged as "total"; it feeds relationship building.
                    // The other three hold additions, updates and deletions, and go to
                    // UpdateDomain.
                    syncer.GetContainerUpdates(out existingAdItems, out newAdItems, out outOfDateAdItems, out deletedAdItems);
                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 5);

                    logger.Debug(String.Format("Successfully obtained ad items from LDAP. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                    // Groups
                    Dictionary<string, Group> existingGroups;
                    Dictionary<string, Group> newGroups;
                    Dictionary<string, Group> outOfDateGroups;
                    Dictionary<string, Group> deletedGroups;
                    syncer.GetGroupUpdates(out existingGroups, out newGroups, out outOfDateGroups, out deletedGroups);
                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 10);

                    logger.Debug(String.Format("Successfully obtained user groups from LDAP. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                    t = DateTime.Now;
                    // For each of the container/domain items (ie, not user/computer), gather the DNs then search the store to repopulate
                    Dictionary<string, HashSet<string>> newGroupMemberships = new Dictionary<string, HashSet<string>>();
                    // Each of the three passes takes the map returned by the previous one, so
                    // container-to-container, group-to-container and group-to-group links all end
                    // up in newGroupMemberships.
                    newGroupMemberships = LdapContainer.BuildRelationships<AdItem, AdItem>(existingAdItems, existingAdItems, newGroupMemberships, logger);
                    newGroupMemberships = LdapContainer.BuildRelationships<Group, AdItem>(existingGroups, existingAdItems, newGroupMemberships, logger);
                    newGroupMemberships = Group.BuildMemberships(existingGroups, existingGroups, newGroupMemberships, logger);
                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 15);

                    logger.Debug(String.Format("Successfully generated relationships. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                    logger.Debug(String.Format("Groups: total: {0}, add: {1}, update: {2}, delete: {3}", existingGroups.Count, newGroups.Count, outOfDateGroups.Count, deletedGroups.Count), LogSink.File | LogSink.Console);
                    logger.Debug(String.Format("AdItems: total: {0}, add: {1}, update: {2}, delete: {3}", existingAdItems.Count, newAdItems.Count, outOfDateAdItems.Count, deletedAdItems.Count), LogSink.File | LogSink.Console);

                    t = DateTime.Now;
                    Dictionary<string, User> existingUsers;
                    Dictionary<string, User> newUsers;
                    Dictionary<string, User> outOfDateUsers;
                    Dictionary<string, User> deletedUsers;
                    syncer.GetUserUpdates(out existingUsers, out newUsers, out outOfDateUsers, out deletedUsers);
                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 20);

                    logger.Debug(String.Format("Successfully obtained users from LDAP. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                    t = DateTime.Now;
                    // The group pass extends the map returned by the container pass, so each
                    // user's containers and groups are collected in one map.
                    Dictionary<string, HashSet<string>> userToDomainMembership = LdapContainer.BuildRelationships<User, AdItem>(existingUsers, existingAdItems, null, logger);
                    userToDomainMembership = Group.BuildMemberships(existingGroups, existingUsers, userToDomainMembership, logger);
                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 25);

                    logger.Debug(String.Format("Successfully generated user relationships. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                    logger.Debug(String.Format("Users: total: {0}, add: {1}, update: {2}, delete: {3}", existingUsers.Count, newUsers.Count, outOfDateUsers.Count, deletedUsers.Count), LogSink.File | LogSink.Console);

                    t = DateTime.Now;
                    Dictionary<string, Computer> existingComputers;
                    Dictionary<string, Computer> newComputers;
                    Dictionary<string, Computer> outOfDateComputers;
                    Dictionary<string, Computer> deletedComputers;
                    // Computers are derived with the AD item dictionaries as input, so this call
                    // must follow GetContainerUpdates.
                    syncer.GetComputerUpdates(existingAdItems, newAdItems, out existingComputers, out newComputers, out outOfDateComputers, out deletedComputers);
                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 35);

                    logger.Debug(String.Format("Successfully obtained computers from LDAP. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                    Dictionary<string, HashSet<string>> computerMemberships = new Dictionary<string, HashSet<string>>();
                    t = DateTime.Now;
                    computerMemberships = LdapContainer.BuildRelationships<Computer, AdItem>(existingComputers, existingAdItems, computerMemberships, logger);
                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 45);

                    logger.Debug(String.Format("Successfully generated computer relationships. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                    logger.Debug(String.Format("Computers: total: {0}, add: {1}, update: {2}, delete: {3}", existingComputers.Count, newComputers.Count, outOfDateComputers.Count, deletedComputers.Count), LogSink.File | LogSink.Console);

                    // Wait for mutex before updating DB to save CPU time and avoid serialization overhead
                    try
                    {
                        logger.Debug(describeLdapQuery + " - " + "Waiting for lock before starting to update database", LogSink.File | LogSink.Console);
                        // Blocks until no other worker is inside its update phase. LDAP fetching
                        // and relationship building above run in parallel across workers; only the
                        // writes below are serialized.
                        DomainDbUpdateMutex.WaitOne();

                        logger.Debug(describeLdapQuery + " - " + "Grabbed lock, starting to update database", LogSink.File | LogSink.Console);
                        t = DateTime.Now;

                        db.UpdateDomain(
                            server.DomainId,
                            newAdItems.Values,
                            outOfDateAdItems.Values,
                            deletedAdItems.Values,
                            newGroups.Values,
                            outOfDateGroups.Values,
                            deletedGroups.Values,
                            newGroupMemberships,
                            newComputers.Values,
                            outOfDateComputers.Values,
                            deletedComputers.Values,
                            computerMemberships,
                            newUsers.Values,
                            outOfDateUsers.Values,
                            deletedUsers.Values,
                            userToDomainMembership,
                            logger);
                        logger.Debug(String.Format("Successfully updated database tables. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                        t = DateTime.Now;
                        db.RegenerateDomainComputed(server.DomainId, logger);
                        logger.Debug(String.Format("Successfully updated computed database tables. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                        t = DateTime.Now;
                        // The in-memory server is updated only after the database writes and
                        // regeneration succeed. An exception before this point leaves the cached
                        // server unchanged, and the catch then removes it.
                        server.ApplyUpdates(existingAdItems, existingGroups, existingComputers, existingUsers);
                        logger.Debug(String.Format("Successfully updated in-memory structure. Time taken: {0} / {1}", DateTime.Now.Subtract(t), DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);

                        t = DateTime.Now;
                        db.RepropagateDomainAndFctPolicies(server.DomainId, newAdItems.Values, outOfDateAdItems.Values, logger);
                    }
                    finally
                    {
                        logger.Debug(describeLdapQuery + " - " + "Releasing lock, finished updating database", LogSink.File | LogSink.Console);
                        // Released in finally, so a failing write does not leave other workers
                        // blocked in WaitOne.
                        DomainDbUpdateMutex.ReleaseMutex();
                    }

                    db.UpdateLdapSyncProgress(ldapSyncSettings.LdapId, 100);
                    logger.Info(string.Format("{0}: total time to enumerate: {1}.", ldapBaseDn, DateTime.Now.Subtract(startTimestamp)), LogSink.File | LogSink.Console);
                    // An empty error text and code 0 mark a successful sync.
                    db.EndSync(component, ldapSyncSettings.LdapId, "", 0);
                    logger.Info("Finished enumeration of " + ldapBaseDn + ".", LogSink.All);
                }
                catch (Exception e)
                {
                    logger.Error("Failed to enumerate " + ldapBaseDn + ": " + e.Message, LogSink.All);
                    logger.Error("Exception details:\n" + Service.GetExceptionDetails(e), LogSink.File | LogSink.Console);
                    // Only LDAP exceptions supply an error code; any other exception is recorded
                    // with code 0.
                    LdapException ldapException = e as LdapException;

                    // Mark the sync as ended, so that we don't wait forever.
                    try
                    {
                        // Ending the sync is attempted even after a failure. Its own exception is
                        // caught, so the cached server is still removed below.
                        db.EndSync(component, ldapSyncSettings.LdapId, e.Message, ldapException != null ? ldapException.ErrorCode : 0);
                        db.RecordLdapEmailAlert(ldapSyncSettings.LdapId, e.Message, ldapException != null ? ldapException.ErrorCode : 0);
                    }
                    catch (Exception e2)
                    {
                        logger.Error("Got another exception while trying to end failed sync of " + ldapBaseDn + ". Details:\n" + Service.GetExceptionDetails(e2), LogSink.File | LogSink.Console);
                    }

                    // Stop using this domain server and try to reconnect later. If the LDAP JSON changes in between (eg: new GUID),
                    // it will be recreated then too.
                    LdapDomainServer val;
                    LiveLdapDomainServers.TryRemove(vdom + "_" + ldapSyncSettings.LdapId.ToString(), out val);
                }
            }

            // Reached after success or a handled failure, but not after the early returns above,
            // which leave the method from inside the using block.
            LdapHelpers.ClearCaches();

            GC.Collect();  // Force garbage collection, importunately
        }

        private static string GetLdapEnumerationKey(string vdom, string ldapId)
        {
            // The separator keeps keys apart: site "ab" with ID 12 gives "ab_12" and site "a" with
            // ID 212 gives "a_212", so each has its own in-progress flag.
            return vdom + "_" + ldapId;
        }

        public static void WorkThread(Service.WorkZone wz, EventWaitHandle waitHandle)
        {
            // Index 0 is the refresh event and index 1 the exit event, so WaitAny returns when
            // either is signaled.
            WaitHandle[] waitHandles = new WaitHandle[2];
            waitHandles[0] = waitHandle;
            waitHandles[1] = handleExitEvent;
            // The IDs that the sites name in one pass; cleared at the start of each pass, so an ID
            // that no site names any longer is pruned below.
            List<long> synchronizedServerIds = new List<long>();
            // Each pass opens the aggregate database afresh and disposes it before waiting.
            while (Working)
            {
                synchronizedServerIds.Clear();
                using (Database aggregateDb = new Database(Config.DbName))
                {
                    try
                    {
                        aggregateDb.Connect();
                        // Gets all VDOMs
                        List<Dictionary<string, string>> records = aggregateDb.ReadRecords("vdom", "WHERE commands IS NULL");
                        // Only sites whose commands column is NULL are scanned. The Working check
                        // lets a stop break out between sites.
                        foreach (Dictionary<string, string> vdom in records)
                        {
                            if (!Working)
                            {
                                break;
                            }

                            using (Database db = new Database(Database.GetWelnevikDatabaseName(vdom["name"])))
                            {
                                try
                                {
                                    db.Connect();
                                }
                                catch (Exception e)
                                {
                                    LogServer.Log(null, null, "Connection to " + vdom["name"] + " failed: " + e.Message, LogLevel.Error, LogSink.All);
                                    LogServer.Log(null, null, "Error details:\n" + Service.GetExceptionDetails(e), LogLevel.Error, LogSink.File | LogSink.Console);
                                    // A site that cannot be opened or read is skipped for this
                                    // pass and tried again on the next.
                                    continue;
                                }

                                List<LdapSynchronisationSettings> ldapConfigs;
                                try
                                {
                                    ldapConfigs = db.GetLdapsToSync();
                                }
                                catch(Exception e)
                                {
                                    LogServer.Log(null, null, "Failed to read LDAP records from " + vdom["name"] + ": " + e.Message, LogLevel.Error, LogSink.All);
                                    LogServer.Log(null, null, "Error details:\n" + Service.GetExceptionDetails(e), LogLevel.Error, LogSink.File | LogSink.Console);
                                    continue;
                                }

                                foreach(var ldap in ldapConfigs)
                                {
                                    string enumKey = GetLdapEnumerationKey(vdom["name"], ldap.LdapId.ToString());
                                    // AddOrUpdate with a keep-old delegate only marks the ID live;
                                    // it does not change an existing value.
                                    LiveLdapIds.AddOrUpdate(ldap.LdapId, ldap.LdapId.ToString(), (key, oldValue) => oldValue);
                                    synchronizedServerIds.Add(ldap.LdapId);

                                    // Only this thread adds keys, so nothing else adds between the
                                    // check and the add. A pair still in enumeration is skipped,
                                    // so each site and ID pair has at most one job queued or
                                    // running.
                                    if (!LdapsInEnumeration.ContainsKey(enumKey))
                                    {
                                        LdapWorkerThreadContext context = new LdapWorkerThreadContext(vdom["name"], ldap);
                                        WaitCallback workerAction = LDAPEnumeratorWorkerThread.ThreadPoolCallback;

                                        // The flag is set before queuing, so it is in place before
                                        // the job can remove it.
                                        LdapsInEnumeration.TryAdd(enumKey, true);
                                        ThreadPool.QueueUserWorkItem(workerAction, context);
                                    }
                                }

                                // vdom is compared by reference with the last record, so pruning
                                // runs while handling the last site, after the IDs of the earlier
                                // sites have been collected.
                                if (wz == WorkZone.Ldap && vdom == records[records.Count - 1])
                                {
                                    // Once the last site has been read, any LDAP ID that is not in
                                    // the list is dropped, so running workers for it stop at their
                                    // next DoesLdapStillExist check.
                                    foreach(var ldapId in LiveLdapIds.Keys)
                                    {
                                        // Example: if the sites list IDs 3 and 5 this pass and
                                        // LiveLdapIds still holds 9 from before, 9 is removed and
                                        // its running worker stops at its next liveness check.
                                        if (!synchronizedServerIds.Contains(ldapId))
                                        {
                                            string val;
                                            LiveLdapIds.TryRemove(ldapId, out val);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while reading sites ends this pass; the loop then waits and
                        // tries again.
                        LogServer.Log(null, null, "Error while reading sites from " + Config.DbName + ": " + e.Message, LogLevel.Error, LogSink.All);
                        LogServer.Log(null, null, "Exception details:\n" + Service.GetExceptionDetails(e), LogLevel.Error, LogSink.File | LogSink.Console);
                        // Ignore
                    }
                }

                // Run creates the refresh event before starting this thread, so the WaitAny branch
                // is normally taken. Either branch returns after at most 60 seconds.
                if (handleRefreshEvent != null)
                {
                    // Wait for Refresh Event, or timeout
                    WaitHandle.WaitAny(waitHandles, 60 * 1000);
                }
                else
                {
                    // Delay the query, but be able to quit
                    Delay(60000);
                }
            }

            // Wait for all of the enumerator threads to finish, otherwise the database transaction will be killed mid-way through.
            LogServer.Log(null, null, "EvveLor waiting for enumerator threadpool to become idle.", LogLevel.Debug, LogSink.File | LogSink.Console);
            // Polls once a second. ActiveWorkerThreads counts only callbacks that have started, so
            // this waits for those jobs to finish.
            while (ActiveWorkerThreads > 0)
            {
                Thread.Sleep(1000);
            }
            LogServer.Log(null, null, "EvveLor enumerator threadpool is now idle.", LogLevel.Debug, LogSink.File | LogSink.Console);
        }

        #endregion ***** Worker *****

        #region ***** VS Designer *****

        public void Run(string[] args)
        {
            // Create configuration
            Config = new Config(args);

            // Setup CTRL-C handling
            Console.CancelKeyPress += Console_CancelKeyPress;

            // Check for other instances
            if (AnotherInstanceRunning())
            {
                // Config was built first because the mutex name comes from it. The process exits
                // with code -1 before any database work.
                LogServer.Log(null, null, "Another instance is running.", LogLevel.Error, LogSink.File | LogSink.Console);

                // As a service, this is a user error as the service should not be started twice!
                Environment.Exit(-1);
            }

            // Reads every site, not only those WorkThread scans, and calls ResetSync in each, so
            // sync state from before this start is cleared.
            using (Database db = new Database(Config.DbName))
            {
                List<Dictionary<string, string>> sites;
                try
                {
                    db.Connect();
                    sites = db.ReadRecords("vdom", String.Empty);
                }
                catch (Exception e)
                {
                    LogServer.Log(null, null, "Failed to read sites from " + Config.DbName + ": " + e.Message, LogLevel.Error, LogSink.All);
                    LogServer.Log(null, null, "Exception details: " + Service.GetExceptionDetails(e), LogLevel.Error, LogSink.File | LogSink.Console);
                    // If the site list cannot be read, the method returns without creating the
                    // events or starting the worker thread.
                    return;
                }

                foreach(var site in sites)
                {
                    // Reset syncing status for all sites which may have existing sync tokens
                    using (Database siteDb = new Database(Database.GetWelnevikDatabaseName(site["name"])))
                    {
                        // A failure for one site is logged, and the loop goes on to the next site.
                        try
                        {
                            siteDb.Connect();
                            siteDb.ResetSync();
                        }
                        catch(Exception e)
                        {
                            LogServer.Log(null, null, "Failed to reset sync information for site " + site["name"] + ": " + e.Message, LogLevel.Error, LogSink.All);
                            LogServer.Log(null, null, "Exception details: " + Service.GetExceptionDetails(e), LogLevel.Error, LogSink.File | LogSink.Console);
                        }
                    }
                }
            }

            // Create handle for CTRL-C to wake up the worker thread.
            handleExit = WindowsApi.CreateEvent(IntPtr.Zero, true, false, null);
            // Created as manual-reset and unsignaled; its own handle is replaced right after.
            handleExitEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
            // The managed handle wraps the native event without owning it (ownsHandle is false), so
            // only CloseHandle in OnStop closes it. SetEvent on handleExit therefore signals the
            // same event that WaitAny watches.
            handleExitEvent.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(handleExit, false);

            handleRefreshEvent = GetRefreshEvent();

            NotificationHelper ns = new NotificationHelper();
            // The callback only sets the event and logs, so Redis message handling stays short;
            // the actual rescan happens on WorkThread.
            ns.SubscribeChannel(Config.RefreshEventName, (channel, message) =>
            {
                handleRefreshEvent.Set();
                LogServer.Log(null, null, $"Received notification for: {channel}", LogLevel.Debug, LogSink.File | LogSink.Console);
            });

            LogServer.Log(null, null, "Service started", LogLevel.Info, LogSink.File | LogSink.Console);

            // Start worker thread
            Working = true;
            // Working is set true before the thread starts so its loop runs. The thread is a
            // foreground thread, so it keeps the process alive unless WaitThreadExit marks it
            // background.
            threadLDAP = new Thread(() => WorkThread(WorkZone.Ldap, handleRefreshEvent));
            threadLDAP.Start();
        }

        protected override void OnStart(string[] args)
        {
            Run(args);
        }

        protected void WaitThreadExit(Thread thread, int timeoutMs)
        {
            if (thread == null)
                return;

            int ini = Environment.TickCount;
            // Polls every 100 ms until the thread ends or timeoutMs elapses; a timeout of 1000
            // allows about ten checks.
            while (Environment.TickCount - ini < timeoutMs)
            {
                if (!thread.IsAlive)
                {
                    break;
                }

                Thread.Sleep(100);
            }

            // Thread.Abort is not supported on .NET; a background thread ends with the process.
            if (thread.IsAlive)
                thread.IsBackground = true;
        }
        // https://stackoverflow.com/questions/1249476/how-to-stop-abort-the-execution-of-a-stored-procedure-in-sql-server-from-net
        protected override void OnStop()
        {
            // Working is cleared first, so every loop and worker woken below sees the stop.
            Working = false;

            // Awake WorkThread()
            WindowsApi.SetEvent(handleExit);
            if (handleRefreshEvent != null) handleRefreshEvent.Set();
            if (handleExitEvent != null) handleExitEvent.Set();

            // NOTE DATABASE: the enumeration thread could be waiting for the stored procedure to complete.
            // Unless CONTEXT_INFO is used this could take a while.
            WaitThreadExit(threadLDAP, 1000);
            if (handleRefreshEvent != null)
            {
                handleRefreshEvent.Dispose();
                handleRefreshEvent = null;
            }
            if (handleExitEvent != null)
            {
                handleExitEvent.Dispose();
                handleExitEvent = null;
            }
            WindowsApi.CloseHandle(handleExit);

            // The final message is logged before LogServer is stopped.
            Logger.Create(null, null).Info("Service stopped", LogSink.File | LogSink.Console);
            LogServer.Stop();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        ///
        /// <param name="disposing"> true if managed resources should be disposed; otherwise, false.</param>
        ///
        protected override void Dispose(bool disposing)
        {
            // The designer container is released only when disposing is true; the base class then
            // does its own cleanup.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion ***** VS Designer *****

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
