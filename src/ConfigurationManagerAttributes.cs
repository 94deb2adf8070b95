namespace ItemFavoriteFramework
{
    /// <summary>Tags a setting for the configuration manager; only the members this mod sets.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? IsAdvanced;
    }
}
