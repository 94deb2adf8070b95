// Stand-in for Jotunn's plug-in class, written from the plug-in's calls: it exists so [BepInDependency(Main.ModGuid)] is met.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
