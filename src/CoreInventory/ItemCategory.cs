namespace AllaRio.CoreInventory
{
    /// <summary>
    /// All is the first member, so it is the default value 0.
    /// </summary>
    public enum ItemCategory
    {
        All,
        Arrows,
        Weapons,
        Bows,
        Shields,
        Armor,
        Tools,
        Food,
        Materials,
        Capes,
        Trinkets,
        Utility
    }
}
