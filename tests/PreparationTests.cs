/*
 * Tests the preparation phase by clicking its on-screen buttons, then checking token balances,
 * button labels and the state GameManager reaches. Most tests write a Day 3 preparation save into
 * the data folder and continue it through ContinueDayThree, so each starts from known tokens and
 * upgrades. Refusals are also checked by calling GameManager's Try methods directly and comparing
 * the balance before and after.
 */
using System.IO;
using UnityEngine;
using Xunit;
using ZombieDefense.Host;

namespace ZombieDefense.Tests
{
    public sealed class PreparationTests : GameTest
    {
        /// <summary>
        /// JSON members that ContinueDayThree splices into a save: Emily has been met and has
        /// joined, Marcus has only been met, and no other NPC is listed.
        /// </summary>
        private const string EmilyJoinedMarcusMet =
            "\"npcProgressVersion\": 2, \"npcProgress\": [{\"npcId\": \"emily\", \"encountered\": true, \"joined\": true},"
            + " {\"npcId\": \"marcus\", \"encountered\": true}]";

        /// <summary>Boots at the title and continues a Day 3 preparation save holding the given fields.</summary>
        private void ContinueDayThree(string fields)
        {
            // The fields go between the day member and the closing brace, so they must be one or
            // more comma-separated JSON members with no braces; for example "tokens": 10 gives
            // {"currentDay": 3, "tokens": 10}.
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, "{\"currentDay\": 3, " + fields + "}");
            StartAtTitle();
            ClickOrFail("つづきから");
            Assert.Equal(GameState.Preparation, GameManager.Instance.State);
        }

        /// <summary>
        /// Read from the singleton on each access, so every check sees the balance after the latest
        /// click.
        /// </summary>
        private static int Tokens => GameManager.Instance.Tokens;

        [Fact]
        public void NewGameOverASaveAsksFirst()
        {
            SaveFiles.Write(DataFolder, SaveFiles.Preparation, "{\"currentDay\": 4, \"tokens\": 900}");
            StartAtTitle();
            // With a save present, starting a new game first asks to confirm the overwrite instead
            // of going straight to character selection.
            ClickOrFail("ゲーム開始");
            Assert.Contains("text: 現在のセーブデータが上書きされます。 / 新しくゲームを開始しますか？", Player.Screen());
            ClickOrFail("いいえ");
            Assert.Equal(GameState.Title, GameManager.Instance.State);
            Assert.DoesNotContain("button: [はい]", Player.Screen());

            ClickOrFail("ゲーム開始");
            ClickOrFail("はい");
            Assert.Equal(GameState.GenderSelection, GameManager.Instance.State);
            // Choosing a gender starts a fresh run: the day goes from 4 to 1, the 900 tokens to 0,
            // and both save files are rewritten at once.
            ClickOrFail("女性");
            Assert.Equal(1, GameManager.Instance.CurrentDay);
            Assert.Equal(0, Tokens);
            Assert.Contains("\"currentDay\": 1", File.ReadAllText(Path.Combine(DataFolder, SaveFiles.Preparation)));
            Assert.Contains("\"currentDay\": 1", File.ReadAllText(Path.Combine(DataFolder, SaveFiles.Snapshot)));
        }

        [Fact]
        public void PurchasesTakeTheirCostAndHoldInTheNextDay()
        {
            ContinueDayThree("\"tokens\": 5000");
            // A bought weapon is equipped at once; switching away and back costs nothing, so 5000
            // - 1200 = 3800 remains.
            ClickOrFail("サブマシンガンを購入 - 1200トークン");
            Assert.Contains("button: [サブマシンガン 装備中]", Player.Screen());
            ClickOrFail("ハンドガンを装備する / 所持済み");
            ClickOrFail("サブマシンガンを装備する / 所持済み");
            Assert.Equal(3800, Tokens);

            ClickOrFail("武器強化");
            // Each capacity level costs more than the last: Lv1 costs 100 and the next button
            // offers Lv2 for 200.
            ClickOrFail("装弾数 Lv1 - 100トークン");
            Assert.Contains("button: [装弾数 Lv2 - 200トークン]", Player.Screen());
            ClickOrFail("バリケード");
            ClickOrFail("全バリケードを強化 - 200トークン");
            Assert.Contains("button: [バリケードLv 1 / 最大HP 200] (not clickable)", Player.Screen());
            ClickOrFail("通信設備");
            ClickOrFail("通信設備を強化 - 500トークン");
            Assert.Contains("button: [現在Lv1 x1.1] (not clickable)", Player.Screen());
            ClickOrFail("ラッシュ");
            // Choosing the rush takes no tokens, so the balance is 3800 - 100 - 200 - 500 = 3000.
            ClickOrFail("小規模ラッシュ x1.2・+200トークン");
            Assert.Contains("button: [小規模ラッシュ x1.2・+200トークン 選択中]", Player.Screen());
            Assert.Equal(3000, Tokens);

            ClickOrFail("次の日を開始");
            GameManager game = GameManager.Instance;
            Assert.Equal(GameState.Battle, game.State);
            Assert.Equal("サブマシンガン", game.Weapon.CurrentWeaponName);
            // The SMG's 30 rounds plus 5 for the capacity level.
            Assert.Equal(35, game.Weapon.MagazineSize);
            Assert.Equal(200, game.Barriers.EntranceBarrier.MaxHp);
            // Communication level 1 and the small rush multiply: 1.1 × 1.2 = 1.32, compared to
            // three decimal places.
            Assert.Equal(1.1f * 1.2f, game.GetCurrentEnemyCountMultiplier(), 3);
        }

        [Fact]
        public void SpecialUpgradeOpensAtFourFivesAndIsChosenOnce()
        {
            // Damage, fire rate and capacity are at the Lv5 cap and reload is one short, so the
            // special upgrade is still locked.
            ContinueDayThree("\"tokens\": 14000, \"weaponUpgrades\": [{\"weaponId\": \"handgun\", \"damageLevel\": 5,"
                + " \"fireRateLevel\": 5, \"capacityLevel\": 5, \"reloadLevel\": 4}]");
            ClickOrFail("武器強化");
            Assert.Contains("button: [威力 最大Lv5] (not clickable)", Player.Screen());
            Assert.Contains(Player.Screen(), line => line.StartsWith("button: [特殊強化（未解放）"));
            // While locked, selecting a special upgrade fails and a capped upgrade is refused;
            // neither takes tokens.
            Assert.False(GameManager.Instance.TrySelectSpecialUpgrade("handgun_dual"));
            Assert.False(GameManager.Instance.TryUpgradeWeapon("handgun", WeaponUpgradeType.Damage));
            Assert.Equal(14000, Tokens);

            // Buying the last reload level brings all four to 5, which opens the special upgrade
            // choices.
            ClickOrFail("リロード速度 Lv5 - 1600トークン");
            Assert.Contains("button: [リロード速度 最大Lv5] (not clickable)", Player.Screen());
            Assert.Contains("button: [二丁拳銃を選択 - 5000トークン]", Player.Screen());
            ClickOrFail("ヘッドハンターを選択 - 5000トークン");

            // Only the reload level and one special upgrade are paid for: 14000 - 1600 - 5000 =
            // 7400.
            Assert.Equal(14000 - 1600 - 5000, Tokens);
            Assert.Contains("button: [特殊強化を選択済み: ヘッドハンター] (not clickable)", Player.Screen());
            // Once one special upgrade is chosen, the other choices disappear and selecting
            // another still fails.
            Assert.DoesNotContain("button: [二丁拳銃を選択 - 5000トークン]", Player.Screen());
            Assert.False(GameManager.Instance.TrySelectSpecialUpgrade("handgun_dual"));
        }

        [Fact]
        public void RepairsRaiseBarriersToTheirShareOnce()
        {
            // One barrier at 10 HP with a maximum of 150, so the repair shares are 20% = 30, 50% =
            // 75 and 100% = 150.
            ContinueDayThree("\"tokens\": 1000, \"barrierCurrentHps\": [10]");
            ClickOrFail("バリケード");
            ClickOrFail("全バリケードを緊急修理（20%） - 40トークン");
            Assert.Contains("button: [バリケード数：1・最低HP：30/150] (not clickable)", Player.Screen());
            // After use, the emergency repair is no longer offered while the larger repairs stay
            // available.
            Assert.Contains("button: [全バリケードを緊急修理（20%） - 40トークン] (not clickable)", Player.Screen());
            ClickOrFail("全バリケードを通常修理（50%） - 100トークン");
            Assert.Contains("button: [バリケード数：1・最低HP：75/150] (not clickable)", Player.Screen());
            ClickOrFail("全バリケードを完全修理（100%） - 200トークン");
            Assert.Contains("button: [バリケード数：1・最低HP：150/150] (not clickable)", Player.Screen());
            Assert.Equal(1000 - 40 - 100 - 200, Tokens);
            // Nothing left to repair: no tokens are taken.
            Assert.False(GameManager.Instance.TryRepairBarriersFull());
            Assert.Equal(660, Tokens);
        }

        [Fact]
        public void NpcTabListsOnlyMetNpcsAndSellsWeaponAndFacilities()
        {
            ContinueDayThree("\"tokens\": 700, " + EmilyJoinedMarcusMet);
            ClickOrFail("NPC");
            Assert.Contains("button: [マーカス 遭遇済み] (not clickable)", Player.Screen());
            Assert.DoesNotContain(Player.Screen(), line => line.Contains("ソフィア") || line.Contains("ダニエル"));
            // Buying Emily's 500-token weapon makes her active and able to take part.
            ClickOrFail("エミリー 武器未支給 / NPC専用武器：スナイパーライフル - 500トークン（購入可能）");
            Assert.Contains("button: [エミリー 稼働中 / NPC専用武器：スナイパーライフル] (not clickable)", Player.Screen());
            Assert.True(GameManager.Instance.CanNpcParticipate("emily"));

            // With 700 - 500 - 100 = 100 tokens left, the 200-token Lv2 button cannot be clicked.
            ClickOrFail("NPC装弾数 Lv1 - 100");
            Assert.Contains("button: [NPC装弾数 Lv2 - 200] (not clickable)", Player.Screen());
            Assert.Contains("button: [NPC稼働中: 1/4 / 施設 D0 F0 C1 R0] (not clickable)", Player.Screen());
            Assert.Equal(100, Tokens);
            // Marcus has not joined, so his weapon is not for sale at any price.
            Assert.False(GameManager.Instance.TryPurchaseNpcWeapon("marcus"));
        }

        [Fact]
        public void ShortTokensRefuseEveryPurchase()
        {
            // 90 tokens is below every paid price here, while the 10 HP barrier gives a repair to
            // refuse and Emily's joined state puts her weapon on sale.
            ContinueDayThree("\"tokens\": 90, \"barrierCurrentHps\": [10], " + EmilyJoinedMarcusMet);
            Assert.Contains("button: [サブマシンガンを購入 - 1200トークン] (not clickable)", Player.Screen());
            ClickOrFail("NPC");
            Assert.Contains("button: [エミリー 武器未支給 / NPC専用武器：スナイパーライフル - 500トークン（資金不足）] (not clickable)", Player.Screen());
            Assert.Contains("button: [NPC威力 Lv1 - 100] (not clickable)", Player.Screen());

            GameManager game = GameManager.Instance;
            Assert.False(game.TryBuyOrEquipWeapon("smg"));
            Assert.False(game.TryUpgradeWeapon("handgun", WeaponUpgradeType.Damage));
            Assert.False(game.TryUpgradeBarrier());
            Assert.False(game.TryRepairBarriersStandard());
            Assert.False(game.TryUpgradeCommunication());
            Assert.False(game.TryUpgradeNpcFacility(NpcFacilityType.ShootingRange));
            Assert.Equal(90, Tokens);
            // A refusal logs the price it needed against the balance.
            Assert.Contains("Log: Not enough tokens. Need 200, have 90.", Log);
            // A rush costs nothing and can be chosen with any balance.
            Assert.True(game.TrySelectRush("small"));
        }

        [Fact]
        public void ReturnToTitleLeavesPreparation()
        {
            ContinueDayThree("\"tokens\": 10");
            // Leaving preparation returns to the title and drops the preparation buttons.
            ClickOrFail("タイトルへ戻る");
            Assert.Equal(GameState.Title, GameManager.Instance.State);
            Assert.Contains("button: [ゲーム開始]", Player.Screen());
            Assert.DoesNotContain("button: [次の日を開始]", Player.Screen());
        }
    }
}
