/*
 * Maps days 1 to 5 to fixed clear rewards; any other day yields 0.
 */
namespace ZombieDefense
{
    public static class DayClearRewardCatalog
    {
        private static readonly int[] Rewards = { 100, 150, 200, 250, 300 };

        public static int GetReward(int day)
        {
            return day < 1 || day > Rewards.Length ? 0 : Rewards[day - 1];
        }
    }
}
