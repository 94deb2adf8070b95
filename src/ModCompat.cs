namespace ItemFavoriteFramework
{
    internal static class ModCompat
    {
        /// <summary>Whether a middle click with a favoriting modifier held trash-flags the hovered item.</summary>
        internal static bool MiddleClickTrashActive => ValConfig.MiddleClickTrash.Value;
    }
}
