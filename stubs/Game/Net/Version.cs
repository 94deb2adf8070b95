// Stand-in for the game's Version (data format versions), written from the plug-in's calls:
// an item's stored data starts with a Version.Item byte.

public static class Version
{
    public enum Item : byte
    {
        V1 = 1,
        Current = V1
    }
}
