using System.Reflection;
using System.Resources;

namespace DaltaVik.CustomerUI.Resources
{
    /// <summary>
    ///   The resource manager of the portal's strongly-typed resource classes (ResStrings, ResErrors).
    /// </summary>
    public class EIResourceManager : ResourceManager
    {
        public EIResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
        {
        }
    }
}
