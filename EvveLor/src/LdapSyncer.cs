/*
 * Works out what changed in an Active Directory domain since the last sync, for groups,
 * containers, users and computers. Each Get...Updates method connects with the domain server's
 * settings and runs a paged subtree search. It builds objects from the entries and sorts them
 * against the previous snapshot held on DomainServer into added, updated and deleted dictionaries
 * keyed by Guid, plus one dictionary of everything found. Computers are searched container by
 * container, so GetContainerUpdates runs first and its containers and added outputs are passed to
 * GetComputerUpdates. That search is spread over thread-pool workers that take containers from a
 * shared queue, put computers into another, and report progress and errors through a static
 * counter and their context objects.
 */
namespace EvveLor
{
    using Welnevik.DistinguishedNameParser;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration;
    using System.DirectoryServices.Protocols;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;

    public class LdapSyncer
    {
        #region Properties
        /// <summary>
        /// Supplies the connection settings and the base DN, and holds the previous sync's Groups,
        /// AdItems, Users and Computers, which each diff starts from.
        /// </summary>
        public LdapDomainServer DomainServer { get; private set; }

        /// <summary>
        /// Only its DatabaseName is read here, to fill each computer worker's context.
        /// </summary>
        public Database DatabaseVdom { get; private set; }

        public Logger Logger { get; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Protected, so instances come from GetSyncer.
        /// </summary>
        protected LdapSyncer(LdapDomainServer domainServer, Database databaseVdom, Logger logger)
        {
            DomainServer = domainServer;
            DatabaseVdom = databaseVdom;
            this.Logger = logger;
        }

        #endregion Constructors

        #region Methods
        /// <summary>
        /// Fills groups with every usable security group under the base DN and splits them against
        /// DomainServer.Groups. deleted starts as a copy of that previous snapshot and each group
        /// found is removed from it, so whatever is left was not found this time. Example: previous
        /// {A, B}, found {B', C} with B' changed gives added {C}, updated {B'}, deleted {A}.
        /// </summary>
        public void GetGroupUpdates(
                out Dictionary<string, Group> groups,
                out Dictionary<string, Group> added,
                out Dictionary<string, Group> updated,
                out Dictionary<string, Group> deleted)
        {
            Logger logger = this.Logger;
            groups = new Dictionary<string, Group>();
            added = new Dictionary<string, Group>();
            updated = new Dictionary<string, Group>();
            deleted = new Dictionary<string, Group>(DomainServer.Groups);
            using (LdapConnection connection = LdapHelpers.Connect(
                        logger,
                        server: DomainServer.Server,
                        credential: DomainServer.Credential,
                        trustedCertificates: DomainServer.TrustedCertificates,
                        protocol: DomainServer.Protocol,
                        port: DomainServer.Port))
            {
                // Uses the bitwise-AND matching rule on groupType, so only groups with the top bit
                // set (the security-group flag) come back; distribution groups are left out.
                string query = "(&(objectClass=group)(groupType:1.2.840.113556.1.4.803:=2147483648))";
                string[] searchAttributes = new string[]
                {
                    "objectGUID",
                    "parentGUID",
                    "name",
                    "member",
                    "objectSID"
                };
                // Results come back as a list of pages; the loops below walk every entry of every
                // page.
                List<SearchResponse> responses = LdapHelpers.SearchDirectoryPaged(
                    connection: connection,
                    baseDn: DomainServer.BaseDn.ToString(),
                    query: query,
                    searchScope: SearchScope.Subtree,
                    attributes: searchAttributes);
                int skippedGroupCount = 0;
                // Only the first page is checked. An empty result is just logged and the sync goes
                // on, so every previously known group ends up in deleted.
                if (responses.Count == 0 || responses[0].Entries.Count == 0)
                {
                    logger.Warning($"AD base dn {DomainServer.BaseDn} contains no groups", LogSink.All);
                }

                foreach (var response in responses)
                {
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        // A missing or empty SID does not skip the group; it is only logged, and
                        // FromSearchResultEntry still decides whether the entry is usable.
                        DirectoryAttribute attribute = entry.Attributes["objectSID"];
                        if (attribute is null ||
                            attribute.Count == 0)
                        {
                            logger.Debug($"SID for group {entry.DistinguishedName} was {((attribute is null) ? "null" : "empty")}.");
                        }
                        else
                        {
                            byte[] sidBinaries = (byte[])attribute.GetValues(typeof(byte[]))[0];
                            SecurityIdentifier sid = new SecurityIdentifier(sidBinaries, 0);
                            // Default computer groups stay out of groups and added, so one that
                            // was in the previous snapshot stays in deleted.
                            if (Group.IsDefaultComputerGroupSid(sid))
                            {
                                logger.Debug($"AD Group {entry.DistinguishedName} with SID {sid} is a default group containing computers. Skipping this group.");
                                continue;
                            }
                        }

                        Group group = null;
                        try
                        {
                            // A KeyNotFoundException skips only this entry; skipped entries are
                            // counted and reported once, after the loop.
                            group = Group.FromSearchResultEntry(entry);
                        }
                        catch (KeyNotFoundException e)
                        {
                            skippedGroupCount++;
                            logger.Debug($"Required attribute not found for {entry.DistinguishedName}: {e.Message}. Skipping this group.");
                            continue;
                        }

                        // Dictionary.Add throws on a Guid seen twice, which would end the whole
                        // call.
                        groups.Add(group.Guid, group);
                        if (deleted.TryGetValue(group.Guid, out Group existingGroup))
                        {
                            deleted.Remove(group.Guid);
                            // Change detection uses ExactlyEquals; an unchanged group goes only
                            // into groups, not into added or updated.
                            if (existingGroup.ExactlyEquals(group))
                            {
                                logger.Debug($"Group has not changed since last sync: {group}");
                            }
                            else
                            {
                                logger.Debug($"Group scheduled to be updated: {group}");
                                updated.Add(group.Guid, group);
                            }
                        }
                        else
                        {
                            logger.Debug($"Group scheduled to be added: {group}");
                            added.Add(group.Guid, group);
                        }
                    }
                }

                if (skippedGroupCount != 0)
                {
                    logger.Warning($"Skipped {skippedGroupCount} groups that were missing required attributes. Sync again with log level set to Debug for details.");
                }

                // What remains here was in the last snapshot but was not found now, or was skipped
                // above.
                foreach (Group removedGroup in deleted.Values)
                {
                    logger.Debug($"Group {removedGroup.Dn} (GUID: {removedGroup.Guid}) scheduled to be deleted");
                }
            }
        }

        /// <summary>
        /// Same diff as GetGroupUpdates for containers: organizational units, builtinDomain,
        /// container and domain objects under the base DN, minus a fixed set of system containers
        /// and everything beneath them. Its containers and added outputs are the containers and
        /// addedContainers inputs of GetComputerUpdates.
        /// </summary>
        public void GetContainerUpdates(
                out Dictionary<string, AdItem> containers,
                out Dictionary<string, AdItem> added,
                out Dictionary<string, AdItem> updated,
                out Dictionary<string, AdItem> deleted)
        {
            Logger logger = this.Logger;
            containers = new Dictionary<string, AdItem>();
            added = new Dictionary<string, AdItem>();
            updated = new Dictionary<string, AdItem>();
            deleted = new Dictionary<string, AdItem>(DomainServer.AdItems);
            using (LdapConnection connection = LdapHelpers.Connect(
                logger,
                server: DomainServer.Server,
                credential: DomainServer.Credential,
                trustedCertificates: DomainServer.TrustedCertificates,
                protocol: DomainServer.Protocol,
                port: DomainServer.Port))
            {
                SearchResultEntry rootAttributes = LdapHelpers.GetRootDseAttributes(connection);
                string excludedContainersQueryPart = "(!(objectClass=group))";
                // These DNs are excluded twice: by exact distinguishedName in the filter, and by
                // the IsDescendantOf check below for their subtrees.
                List<DistinguishedName> excludedContainers = new List<DistinguishedName>
                {
                    DistinguishedName.Parse($"CN=Keys,{DomainServer.BaseDn}"),
                    DistinguishedName.Parse($"CN=LostAndFound,{DomainServer.BaseDn}"),
                    DistinguishedName.Parse($"CN=NTDS Quotas,{DomainServer.BaseDn}"),
                    DistinguishedName.Parse($"CN=Program Data,{DomainServer.BaseDn}"),
                    DistinguishedName.Parse($"CN=System,{DomainServer.BaseDn}"),
                    DistinguishedName.Parse($"CN=TPM Devices,{DomainServer.BaseDn}")
                };
                // Example with base DC=x,DC=y: appends (!(distinguishedName=CN=Keys,DC=x,DC=y))
                // and one such clause per excluded DN, after (!(objectClass=group)).
                excludedContainersQueryPart += string.Join("", excludedContainers.Select(dn => $"(!(distinguishedName={dn}))"));
                string containersQueryPart = string.Join("", new[]
                {
                    "(objectClass=organizationalUnit)",
                    "(objectClass=builtinDomain)",
                    "(objectClass=container)",
                    "(objectClass=domain)",
                });
                string[] attributesToRetrieve = new[]
                {
                    "name",
                    "distinguishedName",
                    "objectClass",
                    "objectguid",
                    "parentGUID"
                };
                // Gives
                // (&(|(objectClass=organizationalUnit)(objectClass=builtinDomain)(objectClass=container)(objectClass=domain))(!(objectClass=group))(!(distinguishedName=...))...):
                // any of the four classes, not a group, and not one of the excluded DNs
                // themselves.
                string query = "(&(|" + containersQueryPart + ")" + excludedContainersQueryPart + ")";
                List<SearchResponse> responses = LdapHelpers.SearchDirectoryPaged(
                    connection: connection,
                    baseDn: DomainServer.BaseDn.ToString(),
                    query: query,
                    searchScope: SearchScope.Subtree,
                    attributes: attributesToRetrieve);
                if (responses.Count == 0 || responses[0].Entries.Count == 0)
                {
                    logger.Warning($"AD base dn {DomainServer.BaseDn} contains no ad items", LogSink.All);
                }

                foreach (var response in responses)
                {
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        AdItem adItem = null;
                        try
                        {
                            // An ArgumentException here means the factory rejected the entry as a
                            // container, and a KeyNotFoundException means a required attribute is
                            // missing. Both skip only this entry and are logged at Warning level,
                            // unlike skipped groups and users.
                            adItem = AdItem.FromSearchResultEntry(entry, DomainServer.BaseDn);
                        }
                        catch (ArgumentException e)
                        {
                            logger.Warning($"{entry.DistinguishedName} is not a valid container: {e.Message}. Skipping this container");
                            continue;
                        }
                        catch (KeyNotFoundException e)
                        {
                            logger.Warning($"Required attribute not found for {entry.DistinguishedName}: {e.Message}. Skipping this container");
                            continue;
                        }

                        // The filter matches the excluded DNs only exactly, so a child such as
                        // CN=Foo,CN=System,<base> still comes back and is dropped here.
                        var extraExcludedContainer = excludedContainers.Find((DistinguishedName excludedContainer) => adItem.Dn.IsDescendantOf(excludedContainer));
                        if (extraExcludedContainer != null)
                        {
                            logger.Debug($"Container {adItem.Dn} is a descendant of excluded container {extraExcludedContainer}. Skipping this container.");
                            continue;
                        }

                        containers.Add(adItem.Guid, adItem);
                        // Looks in DomainServer.AdItems rather than in deleted; since deleted
                        // began as a copy of it, both give the same answer the first time a Guid
                        // is seen.
                        if (DomainServer.AdItems.TryGetValue(adItem.Guid, out AdItem existingContainer))
                        {
                            deleted.Remove(adItem.Guid);
                            if (existingContainer.ExactlyEquals(adItem))
                            {
                                logger.Debug($"Container has not changed since last sync: {adItem}");
                            }
                            else
                            {
                                logger.Debug($"Container scheduled to be updated: {adItem}");
                                updated.Add(adItem.Guid, adItem);
                            }
                        }
                        else if (!(added.ContainsKey(adItem.Guid)))
                        {
                            logger.Debug($"Container scheduled to be added: {adItem}");
                            added.Add(adItem.Guid, adItem);
                        }
                    }
                }
            }
            // Runs after the connection is disposed and lists containers from the last snapshot
            // that were not found, or were excluded or skipped.
            foreach (AdItem deletedContainer in deleted.Values)
            {
                logger.Debug($"Container {deletedContainer.Dn} (GUID: {deletedContainer.Guid}) scheduled to be deleted.");
            }
        }

        /// <summary>
        /// Same diff for users against DomainServer.Users; a user that is missing required
        /// attributes is counted and skipped.
        /// </summary>
        public void GetUserUpdates(
                out Dictionary<string, User> users,
                out Dictionary<string, User> added,
                out Dictionary<string, User> updated,
                out Dictionary<string, User> deleted)
        {
            Logger logger = this.Logger;
            users = new Dictionary<string, User>();
            added = new Dictionary<string, User>();
            updated = new Dictionary<string, User>();
            deleted = new Dictionary<string, User>(DomainServer.Users);
            using (LdapConnection connection = LdapHelpers.Connect(
                    logger,
                    server: DomainServer.Server,
                    credential: DomainServer.Credential,
                    trustedCertificates: DomainServer.TrustedCertificates,
                    protocol: DomainServer.Protocol,
                    port: DomainServer.Port))
            {
                int skippedUserCount = 0;
                string[] searchAttributes = new string[]
                {
                    "objectGUID",
                    "parentGUID",
                    "objectSID",
                    "sAMAccountName",
                    "displayName",
                    "mail",
                    "telephoneNumber",
                    "physicalDeliveryOfficeName",
                    "c",
                    "l",
                    "title",
                    "department",
                    "company",
                    "manager",
                    "employeeID",
                    "objectGUID"
                };
                // Selects person objects that have a sAMAccountName and lack the disabled-account
                // bit (2) in userAccountControl. A disabled account therefore drops out of users
                // and, if it was known before, ends up in deleted.
                string query = "(&(objectCategory=person)(sAMAccountName=*)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
                List<SearchResponse> responses = LdapHelpers.SearchDirectoryPaged(
                    connection: connection,
                    baseDn: DomainServer.BaseDn.ToString(),
                    query: query,
                    searchScope: SearchScope.Subtree,
                    attributes: searchAttributes);

                foreach (var response in responses)
                {
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        User user = null;
                        try
                        {
                            user = User.FromSearchResultEntry(entry);
                        }
                        catch (KeyNotFoundException e)
                        {
                            skippedUserCount++;
                            logger.Debug($"Required attribute not found for {entry.DistinguishedName}: {e.Message}. Skipping this user.");
                            continue;
                        }

                        // Keyed by Guid, so an entry that keeps its Guid but changes other fields
                        // is an update, not a delete plus an add.
                        users.Add(user.Guid, user);
                        if (DomainServer.Users.TryGetValue(user.Guid, out User existingUser))
                        {
                            deleted.Remove(user.Guid);
                            if (existingUser.ExactlyEquals(user))
                            {
                                logger.Debug($"User has not changed since last sync: {user}");
                            }
                            else
                            {
                                logger.Debug($"User scheduled to be updated: {user}");
                                updated.Add(user.Guid, user);
                            }
                        }
                        else
                        {
                            logger.Debug($"User scheduled to be added: {user}");
                            added.Add(user.Guid, user);
                        }
                    }
                }
                if (skippedUserCount != 0)
                {
                    logger.Warning($"Skipped {skippedUserCount} users that were missing required attributes. Sync again with log level set to Debug for details.");
                }
            }

            foreach (User removedUser in deleted.Values)
            {
                logger.Debug($"User {removedUser.Username} (DN {removedUser.Dn}, GUID {removedUser.Guid}) scheduled to be deleted.");
            }
        }
        /// <summary>
        /// Enumerates the computers sitting directly in each container of containers, in parallel,
        /// then diffs them against DomainServer.Computers as the other methods do. Throws
        /// ArgumentException when containers is empty and AggregateException if any worker failed.
        /// Throws OperationCanceledException when the service stops mid-run. In those cases the out
        /// dictionaries get no result.
        /// </summary>
        public void GetComputerUpdates(
                Dictionary<string, AdItem> containers,
                Dictionary<string, AdItem> addedContainers,
                out Dictionary<string, Computer> computers,
                out Dictionary<string, Computer> added,
                out Dictionary<string, Computer> updated,
                out Dictionary<string, Computer> deleted)
        {
            if (containers.Count == 0)
            {
                throw new ArgumentException("No containers found to search for computers");
            }
            // Each container is searched once, by whichever worker dequeues it.
            ConcurrentQueue<AdItem> adItemsQueue = new ConcurrentQueue<AdItem>(containers.Values);
            ConcurrentQueue<Computer> resultsAggregator = new ConcurrentQueue<Computer>();

            int workerThreadCount = 1;
            // If STARTTLS is used for connecting to server, spawning threads causes a heap corruption. Because of this, only one thread must be used if STARTTLS is used
            if (DomainServer.Protocol != "STARTTLS")
            {
                int maxLdapQueryThreadsAppSetting = Convert.ToInt32(ConfigurationManager.AppSettings["MaxLdapQueryThreads"]);
                int defaultWorkerThreadCount = Environment.ProcessorCount * 4;
                // Convert.ToInt32 turns a missing setting (null) into 0, and 0 means the default
                // of four workers per processor; any other value is capped by that default.
                // Example with 8 processors: unset gives 32, 10 gives 10, 100 gives 32.
                workerThreadCount = (maxLdapQueryThreadsAppSetting == 0) ? defaultWorkerThreadCount : Math.Min(maxLdapQueryThreadsAppSetting, defaultWorkerThreadCount);
            }

            string excludedObjectClassesQueryPart;
            string query;
            string addedContainerQuery;
            {
                List<string> excludedObjectClasses = new List<string>
                {
                    "container",
                    "organizationalUnit",
                    "builtinDomain",
                    "group",
                    "msDS-ManagedServiceAccount",
                    "msDS-GroupManagedServiceAccount"
                };
                excludedObjectClassesQueryPart = string.Join("", excludedObjectClasses.Select(objectClass => $"(!(objectClass={objectClass}))"));
                // Keeps objects of class computer that carry none of the listed classes, for
                // example
                // (&(objectClass=computer)(!(objectClass=container))...(!(objectClass=msDS-GroupManagedServiceAccount))).
                query = "(&(objectClass=computer)" + excludedObjectClassesQueryPart + ")";
                // Containers added since the last sync get this same filter, though the worker
                // still chooses between the two strings per container.
                addedContainerQuery = query;

                Logger.Info($"Enumerating computers in {DomainServer.BaseDn}.", LogSink.Console | LogSink.File);
            }

            // One context per worker; the main thread later polls each context's Error.
            LDAPComputerWorkerThreadContext[] workerThreadContexts = new LDAPComputerWorkerThreadContext[workerThreadCount];
            // Start running each thread in the Threadpool
            for (int threadId = 0; threadId < workerThreadCount; ++threadId)
            {
                workerThreadContexts[threadId] = new LDAPComputerWorkerThreadContext(threadId, DatabaseVdom.DatabaseName, DomainServer.Server, query, addedContainerQuery, adItemsQueue, resultsAggregator, addedContainers, this);
                // Workers are only queued; the thread pool decides when each runs, so some may
                // start only after others have emptied the queue.
                ThreadPool.QueueUserWorkItem(LDAPComputerWorkerThread.ThreadPoolCallback, workerThreadContexts[threadId]);
            }

            // Wait until at least one thread has started (because numThreads may exceed containerCount)
            while (Interlocked.Read(ref ActiveWorkerThreadCount) == 0 && adItemsQueue.Count > 0 && Service.Working)
            {
                Logger.Debug($"Waiting for a thread to become available to enumerate computers in {DomainServer.BaseDn}.");
                // Polls every 100 ms. The loop also ends if the queue empties or the service stops
                // before any worker has incremented the counter.
                System.Threading.Thread.Sleep(100);
            }

            DateTime lastLogTime = default(DateTime);
            // This snapshot of the counter feeds both the loop test and LogSearchStatusInfo, and
            // it is refreshed once per pass.
            long activeWorkerThreads = Interlocked.Read(ref ActiveWorkerThreadCount);
            LogSearchStatusInfo();

            // Thread messaging
            bool hasWorkerThreadError = false;
            // Loops until the queue is drained, or the service stops, and no worker is still
            // counted as active: on a stop the workers leave the queue as it is.
            while (activeWorkerThreads > 0 || (adItemsQueue.Count > 0 && Service.Working))
            {
                System.Threading.Thread.Sleep(10);
                // Once any context shows an Error, the flag stays set for the rest of the run.
                for (int i = 0; i < workerThreadCount && !hasWorkerThreadError; ++i)
                {
                    hasWorkerThreadError = workerThreadContexts[i].Error != null;
                }

                // Clear the queue if worker thread failed so while loop can exit
                if (hasWorkerThreadError)
                {
                    // Clear queue so other threads can finish quickly
                    while (adItemsQueue.Count > 0)
                    {
                        adItemsQueue.TryDequeue(out AdItem maybeContainerToSearch);
                    }
                }

                // Update log less often, because it is expensive
                activeWorkerThreads = Interlocked.Read(ref ActiveWorkerThreadCount);
                if (DateTime.Now - lastLogTime >= TimeSpan.FromSeconds(1))
                {
                    LogSearchStatusInfo();
                }
            }
            if (hasWorkerThreadError)
            {
                // Collects the Error of every context that has one, so several failing workers are
                // all reported.
                throw new AggregateException(
                    from context in workerThreadContexts
                    let err = context.Error
                    where err != null
                    select err);
            }
            if (!Service.Working)
            {
                // The computers found so far are not all of them, so none are taken as deleted.
                throw new OperationCanceledException($"The service is stopping; the computers in {DomainServer.BaseDn} were not all enumerated.");
            }

            // Reached only with the queue empty and no worker counted as active, so every dequeued
            // container has been searched.
            Logger.Info($"Finished enumerating computers in {DomainServer.BaseDn}. Found {resultsAggregator.Count} computers.", LogSink.Console | LogSink.File);

            // Collect results
            computers = new Dictionary<string, Computer>();
            added = new Dictionary<string, Computer>();
            updated = new Dictionary<string, Computer>();
            // Same split as the other methods; computers use ExactMatch for change detection.
            deleted = new Dictionary<string, Computer>(DomainServer.Computers);
            foreach (Computer computer in resultsAggregator)
            {
                computers.Add(computer.Guid, computer);
                if (deleted.TryGetValue(computer.Guid, out Computer existingComputer))
                {
                    deleted.Remove(computer.Guid);
                    if (existingComputer.ExactMatch(computer))
                    {
                        Logger.Debug($"Computer has not changed since last sync: {computer}", LogSink.File);
                    }
                    else
                    {
                        Logger.Debug($"Computer scheduled to be updated: {computer}", LogSink.File);
                        updated.Add(computer.Guid, computer);
                    }
                }
                else
                {
                    Logger.Debug($"Computer scheduled to be added: {computer}", LogSink.File);
                    added.Add(computer.Guid, computer);
                }
            }

            foreach (Computer removedComputer in deleted.Values)
            {
                Logger.Debug($"Computer {removedComputer.Dn} (GUID {removedComputer.Guid}) was deleted.", LogSink.File);
            }

            // Local function that shares activeWorkerThreads and lastLogTime with the loop.
            // Resetting lastLogTime is what limits the loop's logging to once a second.
            void LogSearchStatusInfo()
            {
                if (activeWorkerThreads == 1)
                {
                    Logger.Debug($"There is 1 active thread enumerating {adItemsQueue.Count} containers for PCs in {DomainServer.BaseDn}.", LogSink.Console);
                }
                else
                {
                    Logger.Debug($"There are {activeWorkerThreads} active threads enumerating {adItemsQueue.Count} containers for PCs in {DomainServer.BaseDn}.", LogSink.Console);
                }
                lastLogTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Static, so it counts the workers of every LdapSyncer in the process. Each worker
        /// increments it before its search and decrements it after, and GetComputerUpdates reads it
        /// with Interlocked.Read.
        /// </summary>
        private static long ActiveWorkerThreadCount = 0;
        /// <summary>
        /// Per-worker state. The two queues and AddedContainers are shared by all workers of one
        /// run. Error belongs to one worker, which writes it through Interlocked.Exchange while the
        /// main thread polls it.
        /// </summary>
        private class LDAPComputerWorkerThreadContext
        {
            public readonly int ThreadId;
            public readonly string DbName;
            public readonly string Server;
            public readonly string Query;
            public readonly string AddedContainerQuery;
            public readonly ConcurrentQueue<AdItem> AdItemsQueue;
            public readonly ConcurrentQueue<Computer> Computers;
            /// <summary>
            /// Workers only read it, through ContainsKey, during the run.
            /// </summary>
            public readonly Dictionary<string, AdItem> AddedContainers;
            public readonly LdapSyncer Syncer;
            /// <summary>
            /// Stays null unless this worker's work throws.
            /// </summary>
            public Exception Error = null;

            /// <summary>
            /// Context passed to LDAP computer worker threads during computer search
            /// </summary>
            /// <param name="threadId">integer id of thread</param>
            /// <param name="dbName">name of database this service runs on</param>
            /// <param name="server">AD server to connect to</param>
            /// <param name="query">filter for determining which computers are targeted for results</param>
            /// <param name="addedContainerQuery">query used for newly added containers</param>
            /// <param name="adItemsQueue">AdItem queue to process until empty</param>
            /// <param name="computers">computer results aggregator</param>
            /// <param name="addedContainers">List of newly added containers, which could increase query time</param>
            /// <param name="syncer">LDAP syncer object to use</param>
            public LDAPComputerWorkerThreadContext(
                    int threadId,
                    string dbName,
                    string server,
                    string query,
                    string addedContainerQuery,
                    ConcurrentQueue<AdItem> adItemsQueue,
                    ConcurrentQueue<Computer> computers,
                    Dictionary<string, AdItem> addedContainers,
                    LdapSyncer syncer)
            {
                ThreadId = threadId;
                DbName = dbName;
                Server = server;
                Query = query;
                AddedContainerQuery = addedContainerQuery;
                AdItemsQueue = adItemsQueue;
                Computers = computers;
                AddedContainers = addedContainers;
                Syncer = syncer;
            }
        }
        private class LDAPComputerWorkerThread
        {
            /// <summary>
            /// Entry point on a pool thread. The LDAP id is set for this thread before the counter
            /// goes up and the search starts. The decrement is reached even on failure, because
            /// VisitComputerCallback catches every exception.
            /// </summary>
            public static void ThreadPoolCallback(object threadContext)
            {
                var context = (LDAPComputerWorkerThreadContext)threadContext;

                // Set the LDAP_THREAD_ID at the thread class level for use by the thread.
                LdapHelpers.SetThreadLdapId(Service.WorkZone.Ldap, context.Syncer.DomainServer.LdapId);
                Interlocked.Increment(ref ActiveWorkerThreadCount);
                VisitComputerCallback(context);
                Interlocked.Decrement(ref ActiveWorkerThreadCount);
                Thread.FreeNamedDataSlot("SyncToken");
            }

            /// <summary>
            /// Opens its own connection, then takes containers off the shared queue until it is
            /// empty, the service stops or an error is set. Each entry that builds into a Computer
            /// is enqueued, and entries missing required attributes are counted and skipped. Any
            /// exception ends this worker and is stored in context.Error.
            /// </summary>
            public static void VisitComputerCallback(LDAPComputerWorkerThreadContext context)
            {
                string[] searchAttributes = new[]
                {
                        "name",
                        "physicalDeliveryOfficeName",
                        "c",
                        "l",
                        "managedBy",
                        "dNSHostName",
                        "distinguishedName",
                        "objectClass",
                        "objectCategory",
                        "objectGUID",
                        "parentGUID",
                        "operatingSystem",
                        "operatingSystemServicePack",
                        "operatingSystemVersion",
                        "networkAddress",
                        "samAccountName"
                    };

                try
                {
                    LdapDomainServer domainServer = context.Syncer.DomainServer;
                    LdapHelpers.AssertThreadLdapExists();
                    using (LdapConnection connectionObj = LdapHelpers.Connect(context.Syncer.Logger, context.Server, domainServer.Credential,
                                                                  domainServer.TrustedCertificates,
                                                                    domainServer.Protocol,
                                                                    domainServer.Port))
                    {
                        int skippedComputerCount = 0;
                        // Count > 0 followed by TryDequeue can still fail when another worker
                        // takes the last item; the if below handles that, and the loop then sees
                        // the empty queue.
                        while (Service.Working && context.Error == null && context.AdItemsQueue.Count > 0)
                        {
                            // Check if work is available in the queue
                            if (context.AdItemsQueue.TryDequeue(out AdItem containerToSearch))
                            {
                                // Do work
                                LdapHelpers.AssertThreadLdapExists();

                                // Containers that are new since the last sync get
                                // AddedContainerQuery; the rest get Query.
                                string query = context.AddedContainers.ContainsKey(containerToSearch.Guid) ? context.AddedContainerQuery : context.Query;

                                LdapHelpers.AssertThreadLdapExists();
                                // OneLevel, since every container is queued on its own. A computer
                                // is found only through its direct parent, so a computer whose
                                // parent is not in containers is not enumerated.
                                List<SearchResponse> responses = LdapHelpers.SearchDirectoryPaged(
                                                    connection: connectionObj,
                                                    baseDn: containerToSearch.Dn.ToString(),
                                                    query: query,
                                                    searchScope: SearchScope.OneLevel,
                                                    attributes: searchAttributes);
                                foreach (var response in responses)
                                {
                                    int computerIdx = 0;
                                    // Service.Working is checked for each entry, so a stop is
                                    // noticed inside a large page; the rest of that page is then
                                    // not enqueued.
                                    while (computerIdx < response.Entries.Count && Service.Working)
                                    {
                                        SearchResultEntry entry = response.Entries[computerIdx];
                                        Computer computer = null;
                                        try
                                        {
                                            computer = Computer.FromSearchResultEntry(entry);
                                        }
                                        catch (KeyNotFoundException e)
                                        {
                                            skippedComputerCount++;
                                            context.Syncer.Logger.Debug($"Required attribute not found for {entry.DistinguishedName}: {e.Message}. Skipping this computer.");
                                            ++computerIdx;
                                            continue;
                                        }
                                        context.Computers.Enqueue(computer);
                                        ++computerIdx;
                                    }
                                }
                            }
                            // The count is cumulative for this worker, so once it is nonzero it is
                            // logged again after each later container.
                            if (skippedComputerCount != 0)
                            {
                                context.Syncer.Logger.Warning($"Thread {Thread.CurrentThread.ManagedThreadId}: Skipped {skippedComputerCount} computers that were missing required attributes. Sync again with log level set to Debug for details.");
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    // Send the thread error to main thread.
                    Interlocked.Exchange(ref context.Error, err);
                }
            }
        }

        /// <summary>
        /// The only way to build an LdapSyncer from outside, as the constructor is protected.
        /// </summary>
        public static LdapSyncer GetSyncer(
                LdapDomainServer domainServer,
                Database databaseVdom,
                Logger logger)
        {
            var syncer = new LdapSyncer(domainServer, databaseVdom, logger);
            return syncer;
        }

        #endregion Methods
    }
}
