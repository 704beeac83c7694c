using System;
using Welnevik.DistinguishedNameParser;

// Usage: example <dn> [<other dn>]
var dn = DistinguishedName.Parse(args[0]);
foreach (var rdn in dn.Rdns)
    Console.WriteLine("RDN: " + rdn);
Console.WriteLine("Parent: " + DistinguishedName.GetParentDistinguishedName(dn));
if (args.Length > 1)
    Console.WriteLine(args[1] + (DistinguishedName.Parse(args[1]).IsDescendantOf(dn) ? " is" : " is not") + " a descendant of " + dn);
