/*
 * Holds the input fields for one package dependency item: the owning package, snapshot and
 * shortcut, a byte type, the dependent entity with its flags, and three icon placement flags.
 */
using System;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
    class PackageDependencyInput : ItemInput
    {
        public Package Parent { get; set; }
        public PackageSnapshot Snapshot { get; set; }
        public PackageShortcut Shortcut { get; set; }

        public byte Type { get; set; }
        

        public EntityType Dependency { get; set; }
        public Boolean Required { get; set; }
        public Boolean Optional { get; set; }
        public Boolean Removable { get; set; }

        public Boolean Desktop { get; set; }
        public Boolean StartMenu { get; set; }
        public Boolean Taskbar { get; set; }

        internal PackageDependencyInput() { }

        internal PackageDependencyInput Clone()
        {
            // The copy is shallow, so any reference-typed property still points at the same object
            // as in the original.
            return MemberwiseClone() as PackageDependencyInput;
        }
    }
}
