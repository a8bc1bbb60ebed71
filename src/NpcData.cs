/*
 * Holds one NPC's catalog entry: id, name, unlock day, weapon and preferred floor.
 */
namespace ZombieDefense
{
    public sealed class NpcData
    {
        public string Id;
        public string DisplayName;
        public int UnlockAfterDay;
        public string WeaponId;
        public int PreferredFloor;
    }
}
