/*
 * Plays the battle screens the way a player would and checks what happens. Each test gets to its
 * starting point in one of two ways: BeginDayOneFromNewGame goes title, new game, character
 * choice, then skips the tutorial if it plays; ContinueFromSave writes a day-start snapshot and
 * continues from it. The test then holds keys, moves the mouse and steps frames through Player,
 * polling with WaitUntil. Assertions compare the text and button lines returned by Player.Screen,
 * live Game state or the saved JSON files. Every wait is capped in seconds, so a condition that
 * never comes true fails an assert instead of hanging the run.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZombieDefense.Host;

namespace ZombieDefense.Tests
{
    /// <summary>The battle jobs (moving, aiming and firing; zombies on the barricade; losing; clearing a day) and their rules.</summary>
    public sealed class BattleTests : GameTest
    {
        [Fact]
        public void MovingAimingAndHoldingFireKillsZombiesForTokensAndReloadsByItself()
        {
            BeginDayOneFromNewGame();
            Assert.Contains("text: 日数：1日目 / HP：50/50 / トークン：0", Player.Screen());
            // The stage background lies on the built-in Ignore Raycast layer, outside the hitbox layers.
            SpriteRenderer background = UnityEngine.Object.FindObjectsByType<SpriteRenderer>().Single(r => r.name == "Background" && r.transform.parent.name == "FarBackground");
            Assert.Equal(LayerMask.NameToLayer("Ignore Raycast"), background.gameObject.layer);

            // Half a second on "a" must carry the player more than 0.5 units left of the start.
            // The following second on "d" must more than undo that and end over 0.5 units right of
            // it.
            float startX = Game.Player.transform.position.x;
            Hold("a", 0.5f);
            Assert.True(Game.Player.transform.position.x < startX - 0.5f);
            Hold("d", 1f);
            Assert.True(Game.Player.transform.position.x > startX + 0.5f);

            Assert.True(WaitUntil(() => Game.Enemies.AliveEnemies.Count > 0, 3f));
            AimAt(Game.Enemies.AliveEnemies[0].HurtCenterWorldPosition);
            // A Bullet exists only after two frames with the button held. Its x is sampled, then
            // compared two frames later, so this check relies on the first zombie appearing left
            // of the player.
            Player.SetKey("mouse0", true);
            Player.Frames(2);
            Bullet bullet = UnityEngine.Object.FindAnyObjectByType<Bullet>();
            Assert.NotNull(bullet);
            float bulletX = bullet.transform.position.x;
            Player.Frames(2);
            Assert.True(bullet.transform.position.x < bulletX, "the bullet flies toward the pointer, to the left");

            // Holding fire empties the magazine, which must start reloading on its own. The ammo
            // check allows one short of full because the button is still held when the reload
            // ends.
            Assert.True(WaitUntil(() => Game.Weapon.IsReloading, 3f), "the empty magazine reloads by itself");
            Assert.True(WaitUntil(() => !Game.Weapon.IsReloading, 2f));
            Assert.True(Game.Weapon.Ammo >= Game.Weapon.MagazineSize - 1);
            Assert.True(WaitUntil(() => Game.Tokens > 0, 5f), "a zombie is killed");
            Player.SetKey("mouse0", false);
            // One frame after release lets the HUD line, which shows day, HP and tokens, catch up
            // with Game.Tokens before the screen is read.
            Player.Frames(1);
            Assert.Contains("text: 日数：1日目 / HP：50/50 / トークン：" + Game.Tokens, Player.Screen());
        }

        [Fact]
        public void ZombiesLeftAloneBreakTheBarricadeAndEndTheDayAndRetryGoesBackToItsStart()
        {
            BeginDayOneFromNewGame();
            Assert.True(WaitUntil(() => Game.Enemies.AliveEnemies.Count > 0, 3f));
            AimAt(Game.Enemies.AliveEnemies[0].HurtCenterWorldPosition);
            // One zombie is killed first so the run holds tokens; the retry later must show 0
            // tokens, proving these are dropped.
            Player.SetKey("mouse0", true);
            Assert.True(WaitUntil(() => Game.Tokens > 0, 5f));
            Player.SetKey("mouse0", false);

            Barrier barricade = Game.Barriers.EntranceBarrier;
            // The waits follow the order of the attack: barricade damaged, barricade destroyed,
            // then player HP falls. Each wait has its own time limit.
            Assert.True(WaitUntil(() => barricade.CurrentHp < barricade.MaxHp, 15f), "zombies attack the barricade");
            Assert.True(WaitUntil(() => barricade.IsDestroyed, 30f), "the barricade breaks");
            Assert.True(WaitUntil(() => Game.Player.CurrentHp < PlayerController.BaseMaximumHp, 20f), "then they attack the player");
            Player.Frames(1);
            Assert.Contains("text: 日数：1日目 / HP：" + Game.Player.CurrentHp + "/50 / トークン：" + Game.Tokens, Player.Screen());
            Assert.True(WaitUntil(() => Game.State == GameState.GameOver, 20f));
            // The game-over screen must hold exactly these four lines in this order: the heading,
            // the player-died reason, the retry-from-preparation button and the back-to-title
            // button.
            Assert.Equal(
                new[] { "text: ゲームオーバー", "text: プレイヤーが死亡しました", "button: [準備画面から再挑戦]", "button: [タイトルへ戻る]" },
                Player.Screen());

            // Retry returns to Day 1 preparation with 0 tokens, discarding the ones earned above,
            // and restores the barricade to 150 HP.
            ClickOrFail("準備画面から再挑戦");
            Assert.Equal(GameState.Preparation, Game.State);
            Assert.Contains("text: Day1 準備", Player.Screen());
            Assert.Contains("text: 所持トークン：0", Player.Screen());
            Assert.Equal(150, Game.EntranceBarrierHp);

            ClickOrFail("次の日を開始");
            // Walking right for 2 seconds leaves the zombies free to pass the player. This loss is
            // caused by the communication equipment being destroyed, so the reason line differs
            // from the first loss.
            Hold("d", 2f);
            Assert.True(WaitUntil(() => Game.State == GameState.GameOver, 60f), "zombies that pass the player wreck the communication equipment");
            Assert.Contains("text: 通信設備が破壊されました", Player.Screen());
            ClickOrFail("タイトルへ戻る");
            Assert.Equal(GameState.Title, Game.State);
            Assert.Contains("button: [ゲーム開始]", Player.Screen());
        }

        [Fact]
        public void KillingEveryZombiePaysKillClearAndRushRewardsAdvancesTheDayAndWritesBothSaves()
        {
            ContinueFromSave(new SaveData { currentDay = 1, hasCompletedST01 = true });
            ClickOrFail("ラッシュ");
            // The small rush is x1.2 with a 200-token bonus. Day 1 has 8 zombies, and 8 × 1.2 =
            // 9.6 becomes 10, which matches the rounding to nearest seen in the day-count test.
            ClickOrFail("小規模ラッシュ x1.2・+200トークン");
            ClickOrFail("次の日を開始");
            Assert.Equal(10, Game.Enemies.TotalRemaining);

            HoldFireUntilTheDayEnds();
            Assert.Equal(GameState.Preparation, Game.State);
            Assert.Equal(2, Game.CurrentDay);
            // Kill tokens of 100 are 10 zombies at 10 each, from the 80-for-8 case below. Adding
            // the 100 clear reward and the 200 rush reward, starting from 0 tokens, gives 400.
            Assert.Equal((100, 100, 200), (Game.LastKillRewardTokens, Game.LastDayClearRewardTokens, Game.LastRushRewardTokens));
            Assert.Equal(400, Game.Tokens);
            // Both the preparation save and the day-start snapshot must already hold Day 2 and 400
            // tokens.
            foreach (string file in new[] { SaveFiles.Preparation, SaveFiles.Snapshot })
            {
                SaveData saved = JsonUtility.FromJson<SaveData>(File.ReadAllText(Path.Combine(DataFolder, file)));
                Assert.Equal((2, 400), (saved.currentDay, saved.tokens));
            }
        }

        [Fact]
        public void SpawnCountsFollowTheDayTimesTheCommunicationAndRushMultipliers()
        {
            ContinueFromSave(new SaveData { currentDay = 3, tokens = 1500 });
            // The two communication upgrades cost 500 + 1000, which uses all 1500 tokens. Together
            // they bring the communication multiplier to 1.2, and the medium rush adds x1.4,
            // checked to 4 decimals.
            ClickOrFail("通信設備");
            ClickOrFail("通信設備を強化 - 500トークン");
            ClickOrFail("通信設備を強化 - 1000トークン");
            ClickOrFail("ラッシュ");
            ClickOrFail("中規模ラッシュ x1.4・+500トークン");
            Assert.Equal(1.2f * 1.4f, Game.GetCurrentEnemyCountMultiplier(), 4);

            ClickOrFail("次の日を開始");
            // Day 3 is 18 normal zombies, and 18 × 1.68 = 30.24 becomes 30, all of them normal.
            Assert.Equal(30, Game.Enemies.TotalRemaining);
            Assert.Equal("N:30 F:0 T:0 B:0 E:0 M:0", Game.Enemies.CurrentSpawnSummary);

            // Days 1-5 are 8/12/18/25/35 normal zombies before the multipliers (x1.68 here).
            int[] counts = Enumerable.Range(1, 5)
                .Select(day => DaySpawnTable.BuildSpawnList(day, Game.GetCurrentEnemyCountMultiplier()).Count(type => type == EnemyType.Normal))
                .ToArray();
            // Rounding is to nearest, not up: 8 × 1.68 = 13.44 gives 13, 35 × 1.68 = 58.8 gives 59
            // and 25 × 1.68 = 42 stays 42.
            Assert.Equal(new[] { 13, 20, 30, 42, 59 }, counts);
            // This line counts every entry at x1, not only normals. Matching the normal counts
            // means days 1 to 5 spawn nothing but normal zombies.
            Assert.Equal(new[] { 8, 12, 18, 25, 35 }, Enumerable.Range(1, 5).Select(day => DaySpawnTable.BuildSpawnList(day, 1f).Count).ToArray());
        }

        [Fact]
        public void TheDayClearRewardIsPaidOnlyOncePerDay()
        {
            // Day 1 is already in the granted list, so clearing it pays no clear reward. The 80
            // tokens are kill tokens only: 8 zombies at 10, with no rush.
            ContinueFromSave(new SaveData { currentDay = 1, hasCompletedST01 = true, dayClearRewardGrantedDays = new[] { 1 } });
            ClickOrFail("次の日を開始");

            HoldFireUntilTheDayEnds();
            Assert.Equal(2, Game.CurrentDay);
            Assert.Equal((80, 0), (Game.LastKillRewardTokens, Game.LastDayClearRewardTokens));
            Assert.Equal(80, Game.Tokens);
            Assert.DoesNotContain(Log, line => line.Contains("clear reward added"));
        }

        [Fact]
        public void ABulletPiercesAsManyZombiesAsItsPenetrationAllows()
        {
            BeginDayOneFromNewGame();
            // The zombies stand at x 1, 0 and -1, and the bullet starts at x 2 flying left with
            // penetration 1. It must kill the first two and stop, leaving the third alive. Enemy
            // == null is true once a zombie's object is destroyed.
            Enemy[] row = LineOfZombies(1f, 0f, -1f);
            Bullet.Create(new Vector3(2f, -1.5f, 0f), Vector3.left, 100, 18f, 1);
            Player.Wait(1.5f);
            Assert.Equal(new[] { true, true, false }, row.Select(enemy => enemy == null).ToArray());
        }

        [Fact]
        public void ABulletStopsOnAWallAndOnTheGroundWhateverPenetrationIsLeft()
        {
            BeginDayOneFromNewGame();
            Enemy[] row = LineOfZombies(1f, -1f);
            // The wall at x 0 stands between the two zombies. The second bullet falls from y 0.5
            // onto the ground box at y -3.6, and penetration 5 must not carry either bullet
            // through a solid.
            Solid("Wall", new Vector2(0f, -1.5f), new Vector2(0.2f, 3f));
            Solid("Ground", new Vector2(4f, -3.6f), new Vector2(2f, 0.3f));
            Bullet straight = Bullet.Create(new Vector3(2f, -1.5f, 0f), Vector3.left, 100, 18f, 5);
            Bullet down = Bullet.Create(new Vector3(4f, 0.5f, 0f), new Vector3(0f, -1f, 0f), 100, 18f, 5);
            Player.Wait(1f);
            Assert.True(straight == null && down == null);
            Assert.Equal(new[] { true, false }, row.Select(enemy => enemy == null).ToArray());
        }

        [Fact]
        public void ABarricadeLeftBrokenLeavesTheRouteSoTheNextDaysZombiesWalkOnToTheEquipment()
        {
            // A barricade saved as destroyed at 0 HP stays destroyed into the new day. That leaves
            // no barricade target on side -1, and it is not repaired while zombies reach the
            // equipment.
            ContinueFromSave(new SaveData
            {
                currentDay = 3,
                barrierStates = new[] { new BarrierStateSaveData { barrierId = "stage_1_left_floor_1", currentHp = 0, maxHp = 150, isDestroyed = true } }
            });
            ClickOrFail("次の日を開始");
            Assert.True(Game.Barriers.EntranceBarrier.IsDestroyed);
            Assert.Null(Game.Barriers.GetCurrentTargetForSide(-1));

            Hold("d", 2f);
            Assert.True(WaitUntil(() => Game.CommunicationTarget.CurrentHp < CommunicationEquipment.DefaultMaximumHp, 20f));
            Assert.Equal(0, Game.Barriers.EntranceBarrier.CurrentHp);
        }

        [Fact]
        public void AnEnemyShotWithNoShooterLeftStillDamagesTheBarricade()
        {
            BeginDayOneFromNewGame();
            Barrier barricade = Game.Barriers.EntranceBarrier;
            var shot = new GameObject("EnemyProjectile");
            // The shot starts 2 units right of the centre of the barricade hitbox and flies left.
            // Its shooter is null, yet it must still damage the barricade within a second.
            shot.transform.position = barricade.GetComponent<HitboxController>().GetCollider(HitboxKind.Barrier).bounds.center + new Vector3(2f, 0f, 0f);
            shot.AddComponent<CircleCollider2D>().radius = 0.16f;
            shot.AddComponent<EnemyProjectile>().Launch(Vector2.left, EnemyCatalog.Get(EnemyType.Mutant), null);
            Player.Wait(1f);
            Assert.True(barricade.CurrentHp < barricade.MaxHp);
        }

        /// <summary>New game from the title to the Day 1 battle; the tutorial, when it plays, is skipped.</summary>
        private void BeginDayOneFromNewGame()
        {
            StartAtTitle();
            ClickOrFail("ゲーム開始");
            ClickOrFail("男性");
            bool InBattle() => Game.State == GameState.Battle && Game.Weapon != null;
            // Thanks to || short-circuiting, SKIP is clicked only while the battle has not
            // started. Battle state also requires a Weapon, so Game.Weapon is usable afterwards.
            Assert.True(WaitUntil(() => InBattle() || (Player.Click("SKIP") && InBattle()), 10f), "no battle on:\n" + ScreenText);
        }

        /// <summary>つづきから with the given day-start snapshot, which opens that day's preparation.</summary>
        private void ContinueFromSave(SaveData data)
        {
            // Writing only the snapshot file is enough for the continue button to open that day's
            // preparation.
            SaveFiles.Write(DataFolder, SaveFiles.Snapshot, JsonUtility.ToJson(data));
            StartAtTitle();
            ClickOrFail("つづきから");
            Assert.Equal(GameState.Preparation, Game.State);
        }

        private void HoldFireUntilTheDayEnds()
        {
            // With the 1920×1080 mapping used by AimAt, x 0 is the left edge of the view. y 560 is
            // 20/540 of the half height above centre, so fire goes far left along about camera
            // height.
            Player.Mouse(0f, 560f);
            Player.SetKey("mouse0", true);
            Assert.True(WaitUntil(() => Game.State != GameState.Battle, 60f), "the day did not end:\n" + ScreenText);
            Player.SetKey("mouse0", false);
        }

        private static Enemy[] LineOfZombies(params float[] xs)
        {
            Transform parent = Game.Player.transform.parent;
            // Zombies are placed under the player's parent at y -2.72, with each x taken from the
            // arguments.
            return xs.Select(x => Enemy.Create(parent, EnemyType.Normal, new Vector2(x, -2.72f))).ToArray();
        }

        private static void Solid(string layer, Vector2 position, Vector2 size)
        {
            // The object is put on the layer with the same name, so "Wall" and "Ground" must be
            // defined layers.
            var solid = new GameObject(layer) { layer = LayerMask.NameToLayer(layer) };
            solid.transform.position = position;
            solid.AddComponent<BoxCollider2D>().size = size;
        }

        /// <summary>Points the mouse at a world point, through the main camera's orthographic view.</summary>
        private static void AimAt(Vector2 world)
        {
            Camera camera = Camera.main;
            Vector3 centre = camera.transform.position;
            float halfHeight = camera.orthographicSize;
            // This assumes a 1920×1080 screen whose centre (960, 540) matches the camera centre.
            // For example, a point one half-height above the centre maps to y 1080, and the
            // half-width uses the camera aspect.
            Player.Mouse(
                (world.x - centre.x) / (halfHeight * camera.aspect) * 960f + 960f,
                (world.y - centre.y) / halfHeight * 540f + 540f);
            // One frame lets the game read the new pointer position before the caller fires.
            Player.Frames(1);
        }


        private static bool WaitUntil(Func<bool> condition, float seconds)
        {
            // The frame budget is seconds divided by frame length; for example 3 seconds at 1/60
            // gives 180 frames. After the loop the condition is tested once more, so one that
            // turns true on the last frame still passes.
            for (int frame = 0; frame < seconds / Player.FrameSeconds; frame++)
            {
                if (condition())
                {
                    return true;
                }

                Player.Frames(1);
            }

            return condition();
        }
    }
}
