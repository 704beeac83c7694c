using Welnevik.DistinguishedNameParser;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;



namespace EvveLor
{
    /// <summary>
    /// Class representing an LdapObject that can be an Organizational Unit or  a built-in Container.
    /// </summary>
    public class LdapContainer : LdapObject
    {
        public string Name { get; private set; } = string.Empty;
        public ContainerType ContainerType { get; private set; } = ContainerType.Unknown;

        public LdapContainer(
            string name,
            DistinguishedName dn,
            string guid,
            string parentGuid,
            ContainerType containerType
        ) : base(dn, guid, parentGuid)
        {
            Name = name;
            ContainerType = containerType;
        }


        public override string ToString()
        {
            string str = string.Join("\n", new[]
            {
                base.ToString(),
                $"Name: {Name}",
                $"Type: {ContainerType}",
            });
            return str;
        }

        /// <summary>
        /// Given a <see cref="DirectoryAttribute"/>, which should be an objectClass attribute, returns the relevant <see cref="ContainerType"/>
        /// </summary>
        /// <param name="objectClassAttribute"></param>
        /// <returns></returns>
        public static ContainerType GetContainerType(DirectoryAttribute objectClassAttribute)
        {
            if (objectClassAttribute == null)
            {
                throw new ArgumentNullException(nameof(objectClassAttribute));
            }
            // Every value of objectClass is read as a string, so a class chain such as "top,
            // organizationalUnit" is checked as a whole list rather than only by its last entry.
            var classes = (string[])objectClassAttribute.GetValues(typeof(string));
            // Anything that is neither an OU nor a container or builtinDomain stays Unknown; the
            // caller decides what to do with it.
            ContainerType ret = ContainerType.Unknown;
            // organizationalUnit is tested first, so an entry listing both organizationalUnit and
            // container is classed as Ou.
            if (Array.Exists(classes, cls => cls == "organizationalUnit"))
            {
                ret = ContainerType.Ou;
            }
            else if (Array.Exists(classes, cls => cls == "container" || cls == "builtinDomain"))
            {
                ret = ContainerType.Container;
            }
            return ret;
        }


        /// <summary>
        /// Loops through ldapObjects and builds a Dictionary of HashSets describing the relationships found
        /// between objects and containers (as their parents).
        /// </summary>
        /// <param name="ldapObjects"></param>
        /// <param name="ldapContainers"></param>
        /// <returns>
        /// A Dictionary of GUIDs to HashSets of GUIDs.
        /// The keys are GUIDs of the LdapContainers that were parents for some LdapObjects.
        /// The values are the GUIDs of those LdapObjects, e.g.:
        /// { 
        ///     {container1.Guid, {object1.Guid, object4.Guid}},
        ///     {container2.Guid, {object2.Guid, object3.Guid}},
        /// }
        /// </returns>
        public static Dictionary<string, HashSet<string>> BuildRelationships<T1, T2>(IDictionary<string, T1> ldapObjects, IDictionary<string, T2> ldapContainers, Dictionary<string, HashSet<string>> relationships = null, Logger logger = null)
            where T1 : LdapObject
            where T2 : LdapContainer
        {
            // A passed-in map is filled in place and returned, so calls for several object types
            // can build up one combined map.
            var ret = relationships ?? new Dictionary<string, HashSet<string>>();
            if (ldapObjects.Count == 0)
            {
                logger?.Debug("0 LdapObjects to build relationships from. Skipping.", LogSink.File | LogSink.Console);
                return ret;
            }
            // With no possible parents, every object would be reported as missing its parent, so
            // the loop is skipped.
            if (ldapContainers.Count == 0)
            {
                logger?.Debug("0 possible LdapObjects parents to build relationships to. Skipping.", LogSink.File | LogSink.Console);
                return ret;
            }
            var t1 = typeof(T1);
            var t2 = typeof(T2);
            int numRelationships = 0;
            logger?.Debug($"Building relationships between {ldapObjects.Count} {t1} and {ldapContainers.Count} {t2}.", LogSink.File | LogSink.Console);
            foreach (var ldapObject in ldapObjects.Values)
            {
                T2 parentContainer = null;
                // A null ParentGuid marks a top-level object; it is left out of the map instead of
                // being looked up.
                if (ldapObject.ParentGuid == null)
                {
                    logger?.Debug($"{ldapObject.GetType()} {ldapObject.Dn} does not have parents. Skipping.", LogSink.File | LogSink.Console);
                    continue;
                }
                // The parent must be one of the given containers; a parent of any other kind, or
                // one that was not loaded, is logged and skipped, so the map only ever has
                // container GUIDs as keys.
                if (!ldapContainers.TryGetValue(ldapObject.ParentGuid, out parentContainer))
                {
                    logger?.Debug($"Parent {ldapObject.ParentGuid} for {ldapObject.GetType()} {ldapObject.Dn} not found!!!", LogSink.File | LogSink.Console);
                    continue;
                }
                if (!ret.TryGetValue(ldapObject.ParentGuid, out HashSet<string> children))
                {
                    children = new HashSet<string>();
                    ret.Add(ldapObject.ParentGuid, children);
                }
                // The set drops a repeated child GUID, but numRelationships still counts it, so
                // the logged total can exceed the number of distinct pairs.
                children.Add(ldapObject.Guid);

                logger?.Debug($"Add {ldapObject.Dn} as child of {parentContainer.Dn}.", LogSink.File | LogSink.Console);
                numRelationships++;
            }
            logger?.Debug($"{numRelationships} relationships added between {ldapObjects.Count} {t1} and {ldapContainers.Count} {t2}.", LogSink.File | LogSink.Console);
            return ret;
        }

    }
}
