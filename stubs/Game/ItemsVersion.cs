// Stand-in for the game's own types (global namespace), as src/ uses them: the item save version. Not the game.
public partial class Version { public enum Item { } }

public partial class ItemDrop
{
    public partial class ItemData
    {
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version) => Read(pkg);
    }
}
