// One ordered map for the whole program: welderix.Util.OrderedDictionary (InstallerCommon). The
// alias keeps files that import both ShellExtension.models and welderix.Util unambiguous.
global using OrderedDictionary = ShellExtension.models.OrderedDictionary;

namespace ShellExtension.models
{
    public class OrderedDictionary : welderix.Util.OrderedDictionary
    {
    }
}
