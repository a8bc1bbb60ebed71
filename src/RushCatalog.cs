/*
 * Defines the four rush levels, each with an id, a display name, an enemy multiplier and a token
 * bonus on clear, and looks one up by id.
 */
namespace ZombieDefense
{
    public sealed class RushData
    {
        public readonly string Id;
        public readonly string DisplayName;
        public readonly float EnemyMultiplier;
        public readonly int ClearBonusTokens;

        public RushData(string id, string displayName, float enemyMultiplier, int clearBonusTokens)
        {
            Id = id;
            DisplayName = displayName;
            EnemyMultiplier = enemyMultiplier;
            ClearBonusTokens = clearBonusTokens;
        }
    }

    public static class RushCatalog
    {
        public const string None = "none";
        public const string Small = "small";
        public const string Medium = "medium";
        public const string Large = "large";

        public static readonly RushData[] All = new RushData[]
        {
            new RushData(None, "ラッシュなし", 1f, 0),
            new RushData(Small, "小規模ラッシュ", 1.2f, 200),
            new RushData(Medium, "中規模ラッシュ", 1.4f, 500),
            new RushData(Large, "大規模ラッシュ", 1.6f, 1000)
        };

        /// <summary>
        /// Compares ids with string equality. A null or unknown id returns All[0], the no-rush
        /// entry with multiplier 1 and no bonus, so callers always get a row back.
        /// </summary>
        public static RushData Get(string id)
        {
            foreach (RushData data in All)
            {
                if (data.Id == id)
                {
                    return data;
                }
            }

            return All[0];
        }
    }
}
