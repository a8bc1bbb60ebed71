/*
 * Holds the hitbox profiles to save, starting from an empty list.
 */
using System.Collections.Generic;

namespace ZombieDefense
{
    public sealed class HitboxSaveData
    {
        public List<HitboxProfile> profiles = new List<HitboxProfile>();
    }
}
