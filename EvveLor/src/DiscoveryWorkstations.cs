using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Net;

namespace EvveLor
{
    /// <summary>
    /// Lists machines through the Windows browser service (NetServerEnum) rather than LDAP.
    /// </summary>
    class DiscoveryWorkstations
    {

        private const uint SV_TYPE_WORKSTATION = 0x00000001;
        private const uint SV_TYPE_SERVER = 0x00000002;
        private const uint SV_TYPE_DOMAIN_CTRL = 0x00000008;
        private const uint SV_TYPE_DOMAIN_BAKCTRL = 0x00000010;
        private const uint SV_TYPE_NT = 0x00001000;
        private const uint SV_TYPE_SERVER_NT = 0x00008000; // not a domain controller
        private const uint SV_TYPE_DOMAIN_ENUM = 0x80000000;
        private const uint SV_TYPE_ALL = 0xFFFFFFFF; // handy for NetServerEnum2
        /* Level/MaxLength */
        private const int MAX_PREFERRED_LENGTH = -1;

        private Database database = null;

        public DiscoveryWorkstations(Database db)
        {
            database = db;
        }

        #region Struct
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct _SERVER_INFO_100
        {
            internal int sv100_platform_id;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string sv100_name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct _SERVER_INFO_101
        {
            internal int sv101_platform_id;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string sv101_name;
            internal int sv101_version_major;
            internal int sv101_version_minor;
            internal int sv101_type;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string sv101_comment;
        }


        #endregion

        #region Api
        // Netapi32.dll 
        [DllImport("Netapi32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int NetServerEnum(string ServerName, int dwLevel, ref IntPtr pBuf, int dwPrefMaxLen, out int dwEntriesRead, out int dwTotalEntries, uint dwServerType, string domain, out int dwResumeHandle);

        [DllImport("Netapi32", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr pBuf);
        #endregion


        private void ListComputerUnderDomain(string strDomain, ref List<Workstation> list)
        {
            IntPtr pBuf = IntPtr.Zero;
            IntPtr pTmpBuf = IntPtr.Zero;
            Int32 dwEntriesRead = 0;
            Int32 dwTotalEntries = 0;
            Int32 dwResumeHandle = 0;
            Int32 dwStructSize = Marshal.SizeOf(typeof(_SERVER_INFO_101));
         
            try
            {
                // Level 101 must match the _SERVER_INFO_101 layout used to read the buffer, and
                // MAX_PREFERRED_LENGTH asks for all entries in a single call, so the resume handle
                // is not used.
                int nStatus = NetServerEnum(null, 101, ref pBuf, MAX_PREFERRED_LENGTH, out dwEntriesRead, out dwTotalEntries, SV_TYPE_WORKSTATION | SV_TYPE_SERVER, strDomain, out dwResumeHandle);

                if (nStatus != 0)
                {
                    database.Log(LogSource.AdDaemon, LogLevel.Error, string.Format("Unable to enumerate local subnet. Got NetServerEnum error {0}:{1}", nStatus,new Win32Exception(nStatus).Message));
                    return;
                }

                // Walks only the dwEntriesRead entries the buffer holds; dwTotalEntries can be
                // larger when the browse list is large or changing.
                for (int i = 0; i < dwEntriesRead; i++)
                {
                    Workstation wkst = new Workstation();
                    // Entries sit back to back in one buffer; entry i starts at pBuf + i *
                    // sizeof(SERVER_INFO_101), so with a 24-byte struct entry 2 begins 48 bytes
                    // in.
                    pTmpBuf = new System.IntPtr(pBuf.ToInt64() + (i * dwStructSize));
                    _SERVER_INFO_101 svrInfo100 = (_SERVER_INFO_101)Marshal.PtrToStructure(pTmpBuf, typeof(_SERVER_INFO_101));
                    
                    wkst.Workgroup = strDomain;
                    wkst.Name = svrInfo100.sv101_name;

                    wkst.version_major = svrInfo100.sv101_version_major;
                    wkst.version_minor = svrInfo100.sv101_version_minor;

                    // determine server ip
                    try
                    {
                        // Name resolution can fail for machines listed by the browser but absent
                        // from DNS; the failure is logged and the machine is still added, without
                        // an address.
                        IPAddress[] ipList = System.Net.Dns.GetHostAddresses(wkst.Name);

                        if (ipList.Length > 0)
                       {
                           bool bGetIPv4 = false;

                           // IPv4
                           foreach (IPAddress ip in ipList)
                           {
                               if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                               {
                                   wkst.IPAddressv4 = ip.ToString();
                                   bGetIPv4 = true;
                                   break;
                               }
                           }

                           // IPv6
                           if (!bGetIPv4)
                           {
                               foreach (IPAddress ip in ipList)
                               {
                                   if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                   {
                                       // Only a routable IPv6 address is kept; link-local,
                                       // multicast, site-local and Teredo addresses are skipped,
                                       // and IPv6 is consulted only when no IPv4 address exists.
                                       if (!(ip.IsIPv6LinkLocal || ip.IsIPv6Multicast|| ip.IsIPv6SiteLocal || ip.IsIPv6Teredo))
                                       {
                                           wkst.IPAddressv6 = ip.ToString();
                                           break;
                                       }
                                   }
                               }
                           }
                       }                      
                   }
                   catch (Exception ex)
                    {
                        database.Log(LogSource.AdDaemon, LogLevel.Error, string.Format("Dns.GetHostAddresses exception message: {0}, host:{1}", ex.Message, wkst.Name));
                    }
                     

                    // The major.minor pair is the NT kernel version, and the server/DC type bits
                    // tell server and client editions apart because both share one version number.
                    switch (svrInfo100.sv101_version_major)
                    {
                        case 5:
                            switch (svrInfo100.sv101_version_minor)
                            {
                                case 0:
                                    wkst.SystemPlatform = "Windows 2000";
                                    break;
                                case 1:
                                    wkst.SystemPlatform = "Windows XP";
                                    break;
                                case 2:
                                    //64bit
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT || (svrInfo100.sv101_type & SV_TYPE_DOMAIN_CTRL) == SV_TYPE_DOMAIN_CTRL)
                                        wkst.SystemPlatform = "Windows 2003 Server";
                                    else
                                        wkst.SystemPlatform = "Windows XP Professional x64 Edition";
                                    break;
                                default:
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT || (svrInfo100.sv101_type & SV_TYPE_DOMAIN_CTRL) == SV_TYPE_DOMAIN_CTRL)
                                        wkst.SystemPlatform = string.Format("Windows Server {0}.{1}", wkst.version_major, wkst.version_minor);
                                    else
                                        wkst.SystemPlatform = string.Format("Windows {0}.{1}", wkst.version_major, wkst.version_minor);
                                    break;
                            }
                            break;
                        case 6:
                            switch (svrInfo100.sv101_version_minor)
                            {
                                case 0:
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT || (svrInfo100.sv101_type & SV_TYPE_DOMAIN_CTRL) == SV_TYPE_DOMAIN_CTRL)
                                        wkst.SystemPlatform = "Windows Server 2008";
                                    else
                                        wkst.SystemPlatform = "Windows Vista";
                                    break;
                                case 1:
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT || (svrInfo100.sv101_type & SV_TYPE_DOMAIN_CTRL) == SV_TYPE_DOMAIN_CTRL)
                                        wkst.SystemPlatform = "Windows Server 2008 R2";
                                    else
                                        wkst.SystemPlatform = "Windows 7";
                                    break;
                                case 2:
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT || (svrInfo100.sv101_type & SV_TYPE_DOMAIN_CTRL) == SV_TYPE_DOMAIN_CTRL)
                                        wkst.SystemPlatform = "Windows Server 2012";
                                    else
                                        wkst.SystemPlatform = "Windows 8";
                                    break;
                                case 3:
                                    
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT || (svrInfo100.sv101_type & SV_TYPE_DOMAIN_CTRL) == SV_TYPE_DOMAIN_CTRL)
                                        wkst.SystemPlatform = "Windows Server 2012 R2";
                                    else
                                        wkst.SystemPlatform = "Windows 8.1";

                                    break;

                                default:
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT)
                                        wkst.SystemPlatform = string.Format("Windows Server {0}.{1}", wkst.version_major, wkst.version_minor);
                                    else
                                        wkst.SystemPlatform = string.Format("Windows {0}.{1}", wkst.version_major, wkst.version_minor);
                                    break;
                            }
                            break;
                        case 10:
                            switch (svrInfo100.sv101_version_minor)
                            {
                                case 0:
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT || (svrInfo100.sv101_type & SV_TYPE_DOMAIN_CTRL) == SV_TYPE_DOMAIN_CTRL)
                                        wkst.SystemPlatform = "Windows Server 10";
                                    else
                                        wkst.SystemPlatform = "Windows 10";

                                    break;

                                default:
                                    if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT)
                                        wkst.SystemPlatform = string.Format("Windows Server {0}.{1}", wkst.version_major, wkst.version_minor);
                                    else
                                        wkst.SystemPlatform = string.Format("Windows {0}.{1}", wkst.version_major, wkst.version_minor);
                                    break;
                            }
                            break;

                        // unknown
                        default:
                            if ((svrInfo100.sv101_type & SV_TYPE_SERVER_NT) == SV_TYPE_SERVER_NT)
                                wkst.SystemPlatform = string.Format("Windows Server");
                            else if ((svrInfo100.sv101_type & SV_TYPE_WORKSTATION) == SV_TYPE_WORKSTATION)
                                wkst.SystemPlatform = string.Format("Windows Workstation");
                            else if ((svrInfo100.sv101_type & SV_TYPE_DOMAIN_CTRL) == SV_TYPE_DOMAIN_CTRL)
                                wkst.SystemPlatform = string.Format("Windows Domain Controller");
                            else if ((svrInfo100.sv101_type & SV_TYPE_DOMAIN_BAKCTRL) == SV_TYPE_DOMAIN_BAKCTRL)
                                wkst.SystemPlatform = string.Format("Windows Backup Domain Controller");
                            break;
                    }

                    list.Add(wkst);
                }
            }
            finally
            {
                // The buffer is allocated by NetServerEnum and must be released with
                // NetApiBufferFree, even when the loop throws part way through.
                if (pBuf != IntPtr.Zero)
                    NetApiBufferFree(pBuf);
            }

        }
        

        

        /// <summary>
        /// enumerate * Not recommended, use LDAP to enumerate
        /// </summary>
        private void NetworkComputersDiscovery(ref List<Workstation> computerList, List<Dictionary<string, string>> db_domainList)
        {

            IntPtr pBuf = IntPtr.Zero;
            IntPtr pTmpBuf = IntPtr.Zero;
            Int32 dwEntriesRead = 0;
            Int32 dwTotalEntries = 0;
            Int32 dwResumeHandle = 0;
            Int32 dwStructSize = Marshal.SizeOf(typeof(_SERVER_INFO_101));

            try
            {
                // SV_TYPE_DOMAIN_ENUM returns domain and workgroup names, not computers, in the
                // same SERVER_INFO_101 shape.
                int nStatus = NetServerEnum(null, 101, ref pBuf, MAX_PREFERRED_LENGTH, out dwEntriesRead, out dwTotalEntries, SV_TYPE_DOMAIN_ENUM, null, out dwResumeHandle);
                if (nStatus != 0)
                {
                    Console.WriteLine("Unable to enumerate local subnet. Got NetServerEnum error {0}:{1}", nStatus, new Win32Exception(nStatus).Message);
                    database.Log(LogSource.AdDaemon, LogLevel.Error, string.Format("Unable to enumerate local subnet. Got NetServerEnum error {0}:{1}", nStatus, new Win32Exception(nStatus).Message));
                    return;
                }

                for (int i = 0; i < dwEntriesRead; i++)
                {
                    bool bDomainExist = false;

                    pTmpBuf = new System.IntPtr(pBuf.ToInt64() + (i * dwStructSize));
                    _SERVER_INFO_101 svrInfo100 = (_SERVER_INFO_101)Marshal.PtrToStructure(pTmpBuf, typeof(_SERVER_INFO_101));
                    Console.Out.WriteLine("Domain name={0}\n", svrInfo100.sv101_name);

                    foreach (Dictionary<string, string> g in db_domainList)
                    {
                        // Names in the domain list are compared against the upper-cased browser
                        // name, so a stored name is matched only if it is kept in upper case.
                        if (g["name"] == svrInfo100.sv101_name.ToUpper())
                        {
                            bDomainExist = true;
                            break;
                        }
                    }

                    // Domains already present in the database are skipped; only workgroups or
                    // domains not managed yet are enumerated for computers.
                    if (bDomainExist == false)
                    {
                        ListComputerUnderDomain(svrInfo100.sv101_name, ref computerList);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends discovery for all remaining domains; computers already added to
                // computerList stay there.
                database.Log(LogSource.AdDaemon, LogLevel.Error, string.Format("NetworkComputersDiscovery exception message: {0}", ex.Message));
                return;
            }
            finally
            {
                if (pBuf != IntPtr.Zero)
                    NetApiBufferFree(pBuf);
            }
        }
    }
}
