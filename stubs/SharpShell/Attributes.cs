// Stand-in for the SharpShell shell-extension framework (not served by any package registry here):
// the association attribute a context menu names the shell item kinds it is registered for with.
using System;

namespace SharpShell.Attributes
{
    public enum AssociationType
    {
        Class,
        AllFiles,
        AllFilesAndFolders
    }

    /// <summary>
    /// Registration reads these to choose the registry classes (e.g. Directory\Background, *,
    /// AllFilesystemObjects) under which the extension is listed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class COMServerAssociationAttribute : Attribute
    {
        public AssociationType AssociationType { get; private set; }
        public string[] Associations { get; private set; }

        public COMServerAssociationAttribute(AssociationType associationType, params string[] associations)
        {
            AssociationType = associationType;
            Associations = associations;
        }
    }
}
