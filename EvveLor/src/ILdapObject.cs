using System.Collections.Concurrent;
using System.DirectoryServices.Protocols;
using System.Security.Principal;
using System;

namespace EvveLor
{
    #region Ldap Object

    /// <summary>
    /// Common shape of directory objects, identified by DN, their own GUID and the GUID of their
    /// parent.
    /// </summary>
    interface ILdapObject
    {
        string Dn { get; }
        string Guid { get; }
        string ParentGuid { get; }
    }
    
    #endregion
}
