// Stand-in for Jotunn's LocalizationManager and CustomLocalization, written from the plug-in's calls.
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager instance;

        public static LocalizationManager Instance => instance ?? (instance = new LocalizationManager());

        public Entities.CustomLocalization GetLocalization() => new Entities.CustomLocalization();
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>Keys come without "$". The stand-in game speaks English only, so only English reaches its token table.</summary>
        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (language != "English" || tokens == null) return;
            foreach (KeyValuePair<string, string> pair in tokens)
                global::Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}
