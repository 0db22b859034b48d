/*
 * Describes one unpacked package: version, package hash, folder and entry assembly name.
 */
using System;

namespace Melnotro.Adoption.Update
{
    internal class AdoptionPackageDesc
    {
        public Version Version { get; set; }
        public string Hash { get; set; }
        public string PackagePath { get; set; }
        public string EntryAssembly { get; set; }
    }
}
