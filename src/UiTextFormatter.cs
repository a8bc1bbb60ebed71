/*
 * Builds the player-facing Japanese UI strings from numbers, names and states by string
 * interpolation. Several helpers call each other, so shared pieces such as the day and token text
 * come out the same everywhere. No method keeps state or reads anything beyond its arguments and
 * the constants here.
 */
using System.Globalization;

namespace ZombieDefense
{
    /// <summary>
    /// Pure formatting helpers for player-facing UI text.
    /// These methods do not access Resources/Inspector data.
    /// </summary>
    public static class UiTextFormatter
    {
        public const string NpcWeaponMissing = "武器未支給";
        public const string PurchaseAvailable = "購入可能";
        public const string InsufficientFunds = "資金不足";
        public const string SpecialUpgradeLocked = "特殊強化（未解放）";
        public const string SpecialUpgradeUnlockRequirement = "通常強化をすべて最大まで強化すると解放されます。";

        /// <summary>
        /// Base day text: 3 becomes "3日目". FormatDayLabel, FormatPreparationTitle and
        /// FormatDayClearReward all reuse it.
        /// </summary>
        public static string FormatDay(int day)
        {
            return $"{day}日目";
        }

        public static string FormatDayLabel(int day)
        {
            return $"日数：{FormatDay(day)}";
        }

        public static string FormatPreparationTitle(int day)
        {
            return $"{FormatDay(day)}の準備";
        }

        /// <summary>
        /// Unlike FormatPreparationTitle, this does not use FormatDay: 3 becomes "Day3 準備".
        /// </summary>
        public static string FormatStorePreparationTitle(int day)
        {
            return $"Day{day} 準備";
        }

        public static string FormatTokens(int amount)
        {
            return $"{amount}トークン";
        }

        public static string FormatTokenBalance(int amount)
        {
            return $"トークン：{amount}";
        }

        public static string FormatOwnedTokens(int amount)
        {
            return $"所持トークン：{amount}";
        }

        /// <summary>
        /// The sign is literal text, so callers pass the size of the gain: 10 becomes "+10トークン".
        /// </summary>
        public static string FormatTokenGain(int amount)
        {
            return $"+{FormatTokens(amount)}";
        }

        /// <summary>
        /// The minus sign is also literal text: 5 becomes "-5トークン".
        /// </summary>
        public static string FormatTokenCost(int amount)
        {
            return $"-{FormatTokens(amount)}";
        }

        public static string FormatPricedAction(string actionText, int price)
        {
            return $"{actionText} - {FormatTokens(price)}";
        }

        public static string FormatLevel(string displayName, int level)
        {
            return $"{displayName} Lv{level}";
        }

        public static string FormatNextLevel(int level)
        {
            return $"次：Lv{level}";
        }

        public static string FormatMaxLevel(string displayName, int maxLevel)
        {
            return $"{displayName} 最大Lv{maxLevel}";
        }

        public static string FormatHp(string displayName, int current, int max)
        {
            return $"{displayName}：{current}/{max}";
        }

        public static string FormatBarrierSummary(int count, int minimumHp, int maximumHp)
        {
            return $"バリケード数：{count}・最低HP：{minimumHp}/{maximumHp}";
        }

        /// <summary>
        /// invariant culture により小数桁は CultureInfo.CurrentCulture に依存しない。
        /// </summary>
        public static string FormatRush(string rushName, float multiplier, int reward)
        {
            // The format keeps up to sixteen decimals, drops trailing zeros and uses a period as
            // the separator. For example, a multiplier of 1.5f gives "x1.5" and 2f gives "x2".
            return $"{rushName} x{multiplier.ToString("0.################", System.Globalization.CultureInfo.InvariantCulture)}・{FormatTokenGain(reward)}";
        }

        public static string FormatDayClearReward(int day, int reward)
        {
            return $"{FormatDay(day)}クリア報酬：{FormatTokenGain(reward)}";
        }

        public static string FormatLockedSpecialUpgrade()
        {
            // Two lines: the locked title, then the unlock requirement.
            return $"{SpecialUpgradeLocked}\n{SpecialUpgradeUnlockRequirement}";
        }

        public static string FormatNpcWeaponOffer(string npcName, string weaponName, int price, bool affordable)
        {
            string affordability = affordable ? PurchaseAvailable : InsufficientFunds;
            // Always five lines joined by newlines. The affordable flag only chooses which
            // constant ends the text.
            return $"{npcName} 加入済み\n{NpcWeaponMissing}\nNPC専用武器：{weaponName}\n価格：{FormatTokens(price)}\n{affordability}";
        }

        public static string FormatNpcProgressState(NpcProgressState state)
        {
            switch (state)
            {
                case NpcProgressState.Encountered:
                    return "遭遇済み";
                case NpcProgressState.JoinedWithoutWeapon:
                    return "加入済み・武器未支給";
                case NpcProgressState.BattleReady:
                    return "稼働中";
                default:
                    // Any value not listed above, including one not named in the enum, shows as
                    // "未遭遇".
                    return "未遭遇";
            }
        }
    }
}
