/*
 * Level goal kinds; Collect is an alias of CollectTrinkets.
 */
namespace Game
{
    public enum LevelType : byte
    {
        CollectTrinkets,
        DefeatEnemies,
        RaceGhost,
        Collect = CollectTrinkets,
    }
}
