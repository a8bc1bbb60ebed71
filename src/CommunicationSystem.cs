/*
 * Keeps a fixed table of six communication levels, each pairing an enemy multiplier with an
 * upgrade cost, and returns entries by level with out-of-range levels clamped to the ends of the
 * table.
 */
namespace ZombieDefense
{
    public static class CommunicationCatalog
    {
        public const int MaxLevel = 5;

        /// <summary>
        /// Array index equals each entry's Level, which Get depends on when it indexes directly.
        /// </summary>
        private static readonly CommunicationData[] Levels =
        {
            new CommunicationData(0, 1f, 0),
            new CommunicationData(1, 1.1f, 500),
            new CommunicationData(2, 1.2f, 1000),
            new CommunicationData(3, 1.3f, 2000),
            new CommunicationData(4, 1.4f, 4000),
            new CommunicationData(5, 1.5f, 6000)
        };

        public static CommunicationData Get(int level)
        {
            if (level < 0)
            {
                return Levels[0];
            }

            return level > MaxLevel ? Levels[MaxLevel] : Levels[level];
        }

        /// <summary>
        /// Reads the cost stored on the level being reached, e.g. 3 costs 2000; asking past 5 still
        /// returns 6000.
        /// </summary>
        public static int GetUpgradeCost(int nextLevel)
        {
            return Get(nextLevel).UpgradeCost;
        }
    }

    public sealed class CommunicationData
    {
        public readonly int Level;
        public readonly float EnemyMultiplier;
        public readonly int UpgradeCost;

        public CommunicationData(int level, float enemyMultiplier, int upgradeCost)
        {
            Level = level;
            EnemyMultiplier = enemyMultiplier;
            UpgradeCost = upgradeCost;
        }
    }
}
