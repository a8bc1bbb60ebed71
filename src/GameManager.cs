/*
 * Runs one play session as a scene-wide singleton. It moves a GameState value between title,
 * gender selection, tutorial, battle, pause, result, story, preparation, game over and ending, and
 * it holds the progress that carries from one day to the next. Awake adds the save, enemy, NPC,
 * UI, ending and dialogue components to this GameObject. Each battle rebuilds the stage through
 * StageRuntime, barriers, player and weapon, then tears it down when the day ends. Shop actions
 * spend tokens through TrySpendTokens and the cost tables near the end of the class. Loading
 * clamps every saved field and merges story flags from the preparation save and the retry
 * snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;

namespace ZombieDefense
{
    /// <summary>
    /// Every public property has a private setter, so only this class changes game progress; other
    /// managers and the UI read it through Instance.
    /// </summary>
    public sealed class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first copy. OnDestroy clears it only when the object being destroyed
        /// is that same copy.
        /// </summary>
        public static GameManager Instance { get; private set; }
        /// <summary>
        /// Applies to each of the four normal upgrade tracks. GetUpgradeCost only prices levels 1
        /// through 5 and returns 0 above that, so the two have to stay in step.
        /// </summary>
        public const int WeaponUpgradeMaxLevel = 5;
        public const int FirstPlayableDay = 1;
        /// <summary>
        /// ApplySaveData clamps saved days into FirstPlayableDay..LastPlayableDay. CompleteDay
        /// starts the full ending once the day counter passes this value. On this day, ST09 plays
        /// before the enemies appear.
        /// </summary>
        public const int LastPlayableDay = 25;

        /// <summary>
        /// Only StartNewRun, ApplySaveData and CompleteDay change this value; CompleteDay adds one
        /// after the rewards for the finished day have been worked out.
        /// </summary>
        public int CurrentDay { get; private set; } = 1;
        /// <summary>
        /// Added through AddTokens, the day clear reward and the rush bonus. Every purchase goes
        /// through TrySpendTokens, which refuses any cost larger than the current balance.
        /// </summary>
        public int Tokens { get; private set; }
        public GameState State { get; private set; }
        public PlayerGender SelectedPlayerGender { get; private set; }
        /// <summary>
        /// Exists only while a stage world is built; ClearBattleActors destroys the player object
        /// and sets this back to null.
        /// </summary>
        public PlayerController Player { get; private set; }
        /// <summary>
        /// Set back to null by ClearBattleWorld, which lets CreatePlayerWeapon build a fresh weapon
        /// for the next battle.
        /// </summary>
        public WeaponManager Weapon { get; private set; }
        public BarrierManager Barriers { get; private set; }
        public EnemyManager Enemies { get; private set; }
        public NpcManager Npcs { get; private set; }
        public UIManager UI { get; private set; }
        public SaveManager Save { get; private set; }
        public EndingManager Ending { get; private set; }
        public DemoEndingController DemoEnding { get; private set; }
        /// <summary>
        /// Mirrors the handgun's damage track in weaponUpgrades. SyncLegacyHandgunDamageLevel
        /// refreshes it after every upgrade and load, so it is never written on its own.
        /// </summary>
        public int HandgunDamageLevel { get; private set; }
        /// <summary>
        /// Read from ownedWeaponIds, so buying or loading "smg" through either the id list or the
        /// old smgOwned flag makes this true.
        /// </summary>
        public bool SmgOwned => IsWeaponOwned("smg");
        public bool SpecialUpgradeUsed { get; private set; }
        public int BarrierLevel { get; private set; }
        /// <summary>
        /// Present only while a stage world is built. Outside a battle it is null, and the HP read
        /// below falls back to the stored value.
        /// </summary>
        public CommunicationEquipment CommunicationTarget { get; private set; }
        /// <summary>
        /// During a battle this shows live damage. Otherwise it shows the value that
        /// CaptureCommunicationState copied at the end of the last cleared day.
        /// </summary>
        public int CurrentCommunicationEquipmentHp => CommunicationTarget != null
            ? CommunicationTarget.CurrentHp
            : CommunicationEquipmentHp;
        public int CommunicationLevel { get; private set; }
        /// <summary>
        /// Worked value: BarrierLevel 3 maps to 300 max HP in GetBarrierMaxHp, and level 10 or
        /// higher maps to 1000.
        /// </summary>
        public int BarrierMaxHp => GetBarrierMaxHp(BarrierLevel);
        /// <summary>
        /// Worked value: at level 0 the next level costs 200, and at level 4 the next level (5)
        /// costs 5 * 100 = 500.
        /// </summary>
        public int NextBarrierUpgradeCost => GetBarrierUpgradeCost(BarrierLevel + 1);
        /// <summary>
        /// Repair prices scale the upgrade cost of the current level, counting level 0 as level 1.
        /// At level 0 the base is 200, which gives 40 for emergency, 100 for standard and 200 for
        /// full repair.
        /// </summary>
        public int BarrierEmergencyRepairCost => GetBarrierRepairCost(0.2f);
        public int BarrierStandardRepairCost => GetBarrierRepairCost(0.5f);
        public int BarrierFullRepairCost => GetBarrierRepairCost(1f);
        /// <summary>
        /// Resolved through RushCatalog on every read, so the rush multipliers and bonuses always
        /// follow the stored id.
        /// </summary>
        public RushData SelectedRush => RushCatalog.Get(SelectedRushId);
        public CommunicationData Communication => CommunicationCatalog.Get(CommunicationLevel);
        /// <summary>
        /// This field and the three after it form the result screen's summary. CompleteDay fills
        /// them, and ShowTitle, StartBattle, the tutorial and ApplySaveData reset them to zero.
        /// </summary>
        public int LastRewardDay { get; private set; }
        public int LastKillRewardTokens { get; private set; }
        public int LastDayClearRewardTokens { get; private set; }
        public int LastRushRewardTokens { get; private set; }
        /// <summary>
        /// Worked value: 120 kill + 50 day clear + 30 rush shows 200. CompleteDay itself adds only
        /// the day clear and rush parts to Tokens; the kill part is read from EnemyManager and
        /// recorded here.
        /// </summary>
        public int LastTotalRewardTokens => LastKillRewardTokens + LastDayClearRewardTokens + LastRushRewardTokens;
        /// <summary>
        /// Day 0 means there is no summary, because playable days start at 1.
        /// </summary>
        public bool HasLastDayRewardSummary => LastRewardDay > 0;
        /// <summary>
        /// The completion callbacks set these story flags. ApplySaveData and
        /// MergePersistentProgress also infer them from the saved day, so a save made past a
        /// scene's day never replays that scene.
        /// </summary>
        public bool HasCompletedST01 { get; private set; }
        public bool HasCompletedST02 { get; private set; }
        public bool HasCompletedST03 { get; private set; }
        public bool HasCompletedST04 { get; private set; }
        public bool HasCompletedST05 { get; private set; }
        public bool HasCompletedST06 { get; private set; }
        public bool HasCompletedST07 { get; private set; }
        /// <summary>
        /// CompleteST07 sets this to true; ST08's completion sets it along with
        /// CommunicationRepairCompleted.
        /// </summary>
        public bool CommunicationRepairStarted { get; private set; }
        public bool HasCompletedST08 { get; private set; }
        public bool CommunicationRepairCompleted { get; private set; }
        public bool HasCompletedST09 { get; private set; }
        /// <summary>
        /// Set by CompleteEndingFromEndingManager. ContinueGame then refuses a cleared run and goes
        /// back to the title.
        /// </summary>
        public bool GameCleared { get; private set; }
        /// <summary>
        /// Both checks return false until CreateManagers has added the SaveManager.
        /// </summary>
        public bool HasAnySaveData => Save != null && Save.HasAnySave;
        public bool CanContinue => Save != null && Save.HasContinueSave;

        /// <summary>
        /// StartNewRun and ApplySaveData both put "handgun" back in after clearing, so the starting
        /// weapon is always owned. Ids are stored in the form WeaponCatalog.Get returns.
        /// </summary>
        private readonly HashSet<string> ownedWeaponIds = new HashSet<string>();
        /// <summary>
        /// Keyed by catalog id. EnsureWeaponUpgrade adds entries lazily, so even reading a weapon's
        /// level creates an entry, and GetWeaponUpgradeSaveData then saves it.
        /// </summary>
        private readonly Dictionary<string, WeaponUpgradeState> weaponUpgrades = new Dictionary<string, WeaponUpgradeState>();
        /// <summary>
        /// Entries are created on first access by GetOrCreateNpcProgress. They are keyed by
        /// NpcCatalog id, so different spellings of one NPC share an entry.
        /// </summary>
        private readonly Dictionary<string, NpcProgress> npcProgress = new Dictionary<string, NpcProgress>();
        /// <summary>
        /// A missing key reads as level 0. Stored levels are clamped to 0..5 both when loaded and
        /// when read.
        /// </summary>
        private readonly Dictionary<NpcFacilityType, int> npcFacilityLevels = new Dictionary<NpcFacilityType, int>();
        /// <summary>
        /// Records the days whose clear reward has been paid. AddDayClearReward pays a day only
        /// when adding it here succeeds, so a second clear of the same day pays nothing.
        /// </summary>
        private readonly HashSet<int> dayClearRewardGrantedDays = new HashSet<int>();
        public string EquippedWeaponId { get; private set; } = "handgun";
        /// <summary>
        /// An empty string means no special upgrade. TrySelectSpecialUpgrade sets it together with
        /// SpecialUpgradeUsed, which blocks a second pick.
        /// </summary>
        public string SelectedSpecialUpgradeId { get; private set; } = "";
        /// <summary>
        /// The starting 150 matches the level 0 maximum. After any barrier state sync, this mirrors
        /// slot 0 of savedBarrierHps.
        /// </summary>
        public int EntranceBarrierHp { get; private set; } = 150;
        public int CommunicationEquipmentHp { get; private set; } = CommunicationEquipment.DefaultMaximumHp;
        /// <summary>
        /// "none" is passed to RushCatalog like any other id, and ApplySaveData stores whatever id
        /// the catalog returns for the saved value.
        /// </summary>
        public string SelectedRushId { get; private set; } = "none";

        /// <summary>
        /// Root of the stage object built by StageRuntime. ClearBattleWorld destroys it, and
        /// CreateBackground attaches its placeholder art under it.
        /// </summary>
        private Transform worldRoot;
        private StageRuntime stageRuntime;
        private BgmPlayer bgm;
        /// <summary>
        /// The flat per-barrier HP list. SyncLegacyBarrierHps rebuilds it from savedBarrierStates,
        /// which is the main record.
        /// </summary>
        private int[] savedBarrierHps;
        /// <summary>
        /// Barrier HP and state carried between days, matched to barriers by barrierId.
        /// EnsureSavedBarrierStates reshapes it to the current day's barrier layout before each
        /// use.
        /// </summary>
        private BarrierStateSaveData[] savedBarrierStates;
        /// <summary>
        /// Cleared each time a battle or tutorial world is built, and set by BeginCurrentDayEnemies
        /// so enemy spawning begins at most once per battle.
        /// </summary>
        private bool currentDayEnemiesStarted;

        /// <summary>
        /// The managers and BGM player must exist before Start calls ShowTitle, which uses UI and
        /// bgm. ConfigureCamera runs here with no stage yet, so it takes the fallback sizing path.
        /// </summary>
        private void Awake()
        {
            // A second copy destroys its whole GameObject, including any managers on it, and
            // returns before Instance can change.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // An existing BgmPlayer on this object is reused; otherwise one is added.
            // CreateManagers hands bgm to EndingManager, so this must come first.
            bgm = GetComponent<BgmPlayer>();
            if (bgm == null)
            {
                bgm = gameObject.AddComponent<BgmPlayer>();
            }

            ConfigureCamera();
            CreateManagers();
        }

        private void Start()
        {
            ShowTitle();
        }

        /// <summary>
        /// Steps run in a fixed order. The paused time scale is applied again every frame, and the
        /// early return during any scenario blocks both the enemy start and the Escape handling, so
        /// Escape cannot pause a scene.
        /// </summary>
        private void Update()
        {
            if (State == GameState.Paused)
            {
                Time.timeScale = 0f;
            }

            if (ScenarioManager.IsAnyScenarioPlaying)
            {
                return;
            }

            // Once no scenario is playing, a battle whose enemies have not started gets them
            // started here. BeginCurrentDayEnemies rejects a second start on its own.
            if (State == GameState.Battle && !currentDayEnemiesStarted)
            {
                BeginCurrentDayEnemies();
            }

            if (!WasPausePressedThisFrame())
            {
                return;
            }

            // In battle, Escape pauses. While paused, the UI may use Escape to close its settings
            // panel first, and only if it does not is the game resumed, with true telling
            // HidePause that Escape caused it.
            if (State == GameState.Battle)
            {
                PauseGame();
            }
            else if (State == GameState.Paused && !UI.TryClosePauseSettingsFromEscape())
            {
                ResumeGameInternal(true);
            }
        }

        /// <summary>
        /// Only the registered instance restores normal time and clears Instance, so destroying a
        /// duplicate leaves the live singleton untouched.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance != this)
            {
                return;
            }

            Time.timeScale = 1f;
            Instance = null;
        }

        /// <summary>
        /// The title can be reached from pause, game over, endings and failed continues, so this
        /// resets time scale, the pause overlay, any stage world and the reward summary before
        /// drawing the title.
        /// </summary>
        public void ShowTitle()
        {
            Time.timeScale = 1f;
            State = GameState.Title;
            bgm.Play(BgmTrack.Title);
            UI.HidePauseImmediate();
            ClearBattleWorld();
            ClearLastDayRewardSummary();
            UI.ShowTitle("ゾンビット ラストスタンド", "体験版\nDemo Version");
        }

        /// <summary>
        /// Only reachable from the title or ending screens; calls in any other state are ignored.
        /// </summary>
        public void ShowGenderSelection()
        {
            if (State != GameState.Title && State != GameState.Ending)
            {
                return;
            }

            State = GameState.GenderSelection;
            UI.ShowGenderSelection();
        }

        /// <summary>
        /// Loads both saves. The retry snapshot, if present, becomes the base state, and the
        /// preparation save's story flags and NPC progress are then merged on top, so scenes
        /// already watched are not replayed.
        /// </summary>
        public void ContinueGame()
        {
            if (State != GameState.Title || !CanContinue)
            {
                return;
            }

            bool hasPreparation = Save.TryLoadPreparation(out var preparation);
            bool hasSnapshot = Save.TryLoadRetrySnapshot(out var snapshot);
            // data is null only when neither save could be loaded, and the game then falls back to
            // the title.
            var data = hasSnapshot ? snapshot : preparation;
            if (data == null)
            {
                ShowTitle();
                return;
            }

            if (!hasSnapshot && data.currentDay > 5)
            {
                // The demo ends after Day 5, so later saves cannot be continued.
                ShowTitle();
                return;
            }

            // ApplySaveData clamps every field, so a hand-edited or older save cannot push values
            // out of range.
            ApplySaveData(data);
            if (hasPreparation)
            {
                MergePersistentProgress(preparation);
            }

            // A cleared run cannot be continued, whichever save supplied the state.
            if (GameCleared)
            {
                ShowTitle();
                return;
            }

            Time.timeScale = 1f;
            State = GameState.Preparation;
            bgm.Play(BgmTrack.Shop);
            ClearBattleWorld();
            // Rewrites the preparation save from the merged state. A retry snapshot is created
            // only when none existed, so a later retry has a point to return to.
            Save.SavePreparation(this);
            if (!hasSnapshot)
            {
                Save.SaveRetrySnapshot(this);
            }
            ShowPreparationAndStartStoryIfNeeded();
        }

        public void SelectPlayerGender(PlayerGender gender)
        {
            if (State != GameState.GenderSelection)
            {
                return;
            }

            // Gender must be set before StartNewRun, because PlayerController.Create reads
            // SelectedPlayerGender when the world is built.
            SelectedPlayerGender = gender;
            StartNewRun();
        }

        /// <summary>
        /// Resets every progress field for Day 1, saves a checkpoint, then starts the battle, which
        /// goes into the ST01 tutorial because the flag was just cleared. BarrierLevel must be 0
        /// before EntranceBarrierHp and the barrier arrays are set from BarrierMaxHp (150).
        /// </summary>
        public void StartNewRun()
        {
            Debug.Log("Start button pressed. Starting Day 1 battle.");
            CurrentDay = 1;
            Tokens = 0;
            HandgunDamageLevel = 0;
            weaponUpgrades.Clear();
            // weaponUpgrades was just emptied, so this recreates the handgun entry with every
            // level at 0.
            EnsureWeaponUpgrade("handgun");
            ownedWeaponIds.Clear();
            ownedWeaponIds.Add("handgun");
            npcProgress.Clear();
            npcFacilityLevels.Clear();
            EquippedWeaponId = "handgun";
            SpecialUpgradeUsed = false;
            SelectedSpecialUpgradeId = "";
            BarrierLevel = 0;
            EntranceBarrierHp = BarrierMaxHp;
            CommunicationEquipmentHp = CommunicationEquipment.DefaultMaximumHp;
            // Builds full-HP arrays sized for Day 1's barriers, then the matching state records
            // seeded from those HPs.
            savedBarrierHps = BarrierManager.BuildFullHpArray(CurrentDay, BarrierMaxHp);
            savedBarrierStates = BarrierManager.BuildFullStateArray(CurrentDay, BarrierMaxHp, savedBarrierHps);
            SelectedRushId = "none";
            CommunicationLevel = 0;
            dayClearRewardGrantedDays.Clear();
            HasCompletedST01 = false;
            HasCompletedST02 = false;
            HasCompletedST03 = false;
            HasCompletedST04 = false;
            HasCompletedST05 = false;
            HasCompletedST06 = false;
            HasCompletedST07 = false;
            CommunicationRepairStarted = false;
            HasCompletedST08 = false;
            CommunicationRepairCompleted = false;
            HasCompletedST09 = false;
            GameCleared = false;
            ClearLastDayRewardSummary();
            // Both saves are written before the world is built, so Continue and Retry already have
            // Day 1 data.
            SavePreparationCheckpoint();
            StartBattle();
        }

        /// <summary>
        /// Day 1 without ST01 goes into the tutorial instead; the tutorial sets the flag and calls
        /// back here. If the stage cannot be built, the game drops to the preparation screen with
        /// shop music.
        /// </summary>
        public void StartBattle()
        {
            if (CurrentDay == 1 && !HasCompletedST01)
            {
                StartDayOneTutorial();
                return;
            }

            Time.timeScale = 1f;
            UI.HidePauseImmediate();
            State = GameState.Battle;
            currentDayEnemiesStarted = false;
            ClearLastDayRewardSummary();
            // Passing true also spawns the NPCs that are ready for battle, which the tutorial
            // world leaves out.
            if (!TryCreateCurrentDayWorld(true))
            {
                State = GameState.Preparation;
                bgm.Play(BgmTrack.Shop);
                UI.ShowPreparation();
                return;
            }

            Debug.Log($"Battle started. Day {CurrentDay}");
            StartBattleOpeningScenarioOrEnemies();
        }

        /// <summary>
        /// ST04 plays at most once, before the first battle in which the NPC "emily" can take part.
        /// If the scenario does not start, the completion callback runs directly, so the battle
        /// start continues either way.
        /// </summary>
        private void StartBattleOpeningScenarioOrEnemies()
        {
            if (!HasCompletedST04 && CanNpcParticipate("emily"))
            {
                if (ScenarioManager.Active is ScenarioManager scenario
                    && scenario.TryStartST04(CompleteST04AndContinueBattleStart))
                {
                    return;
                }

                CompleteST04AndContinueBattleStart();
                return;
            }

            ContinueBattleStartAfterST04();
        }

        /// <summary>
        /// The weapon is created before the ST09 check, so the player is armed while the final-day
        /// scene plays. On LastPlayableDay, ST09 runs before the enemies, with the same direct-call
        /// fallback.
        /// </summary>
        private void ContinueBattleStartAfterST04()
        {
            CreatePlayerWeapon();
            if (CurrentDay == LastPlayableDay && !HasCompletedST09)
            {
                if (ScenarioManager.Active is ScenarioManager finalScenario
                    && finalScenario.TryStartST09(CompleteST09AndBeginEnemies))
                {
                    return;
                }

                CompleteST09AndBeginEnemies();
                return;
            }

            BeginCurrentDayEnemies();
        }

        /// <summary>
        /// Builds Day 1's world without NPCs under the Tutorial state. BeginCurrentDayEnemies
        /// requires Battle, so no wave spawns. The scenario receives CreatePlayerWeapon and can arm
        /// the player partway through; that method accepts the Tutorial state.
        /// </summary>
        private void StartDayOneTutorial()
        {
            Time.timeScale = 1f;
            UI.HidePauseImmediate();
            State = GameState.Tutorial;
            currentDayEnemiesStarted = false;
            ClearLastDayRewardSummary();
            if (!TryCreateCurrentDayWorld(false))
            {
                State = GameState.Preparation;
                bgm.Play(BgmTrack.Shop);
                UI.ShowPreparation();
                return;
            }

            Debug.Log("Day 1 tutorial started.");

            if (ScenarioManager.Active is ScenarioManager scenario
                && scenario.TryStartDayOneScenario(Player, CreatePlayerWeapon, CompleteDayOneTutorialAndStartBattle))
            {
                return;
            }

            // When the scenario cannot run, the tutorial is treated as done, so Day 1 still starts
            // as a normal battle.
            Debug.LogWarning("ST01 could not start. Day 1 will start without the tutorial.", this);
            CompleteDayOneTutorialAndStartBattle();
        }

        /// <summary>
        /// Guarded so a repeated callback does nothing. The flag is set before StartBattle so that
        /// call does not loop back into the tutorial. Saving here means a retry skips the tutorial.
        /// </summary>
        private void CompleteDayOneTutorialAndStartBattle()
        {
            if (HasCompletedST01)
            {
                return;
            }

            HasCompletedST01 = true;
            SavePreparationCheckpoint();
            // Bullets fired during the tutorial are outside the stage root, so they are removed by
            // type; StartBattle then rebuilds the world from scratch.
            ClearTutorialProjectiles();
            Debug.Log("Day 1 tutorial completed. Rebuilding Stage 1 for battle.");
            StartBattle();
        }

        /// <summary>
        /// Steps run in order: old world cleared, StageRuntime created, and an early false return
        /// before anything else is built if it is not ready. The camera is set after the runtime
        /// exists so the stage's own camera setup can apply.
        /// </summary>
        private bool TryCreateCurrentDayWorld(bool spawnNpcs)
        {
            ClearBattleWorld();
            stageRuntime = StageRuntime.Create(CurrentDay);
            if (stageRuntime == null || !stageRuntime.IsReady)
            {
                return false;
            }

            bgm.PlayStage(CurrentDay);

            worldRoot = stageRuntime.Root;
            ConfigureCamera();
            if (!stageRuntime.UsesStagePrefab)
            {
                // Placeholder floors, stairs and backdrop are drawn only for stages that lack a
                // stage prefab.
                CreateBackground();
            }

            CreateRuntimeCommunicationEquipment();

            // A new BarrierManager is made each battle. It is fed copies of the saved HPs and
            // states, so damage in the battle does not touch the stored records until
            // CaptureBarrierState copies them back at day end.
            Barriers = new BarrierManager();
            Barriers.CreateDayBarriers(
                stageRuntime.Barriers,
                CurrentDay,
                BarrierMaxHp,
                EntranceBarrierHp,
                GetSavedBarrierHpsForCurrentDay(),
                GetSavedBarrierStates());

            Player = PlayerController.Create(stageRuntime.Player, stageRuntime.PlayerSpawnPosition, stageRuntime.FloorCount, SelectedPlayerGender);
            if (spawnNpcs)
            {
                Npcs.SpawnBattleReadyNpcs(stageRuntime.Npcs);
            }

            UI.ShowBattle();
            return true;
        }

        /// <summary>
        /// Finds every Bullet in the loaded scenes and destroys each one's GameObject. Destroy runs
        /// at the end of the frame.
        /// </summary>
        private static void ClearTutorialProjectiles()
        {
            foreach (var bullet in UnityEngine.Object.FindObjectsByType<Bullet>())
            {
                if (bullet != null)
                {
                    Destroy(bullet.gameObject);
                }
            }
        }

        /// <summary>
        /// Safe to call from several paths. It builds a weapon only during battle or tutorial, only
        /// when a player exists, and only when no weapon has been made since the last
        /// ClearBattleWorld.
        /// </summary>
        private void CreatePlayerWeapon()
        {
            if ((State == GameState.Battle || State == GameState.Tutorial)
                && Player != null
                && Weapon == null)
            {
                Weapon = WeaponManager.Create(Player.transform);
            }
        }

        /// <summary>
        /// The flag is set before spawning, so a call that re-enters during BeginDay cannot start a
        /// second wave. The weapon is also ensured here, because a scenario path may have skipped
        /// CreatePlayerWeapon.
        /// </summary>
        private void BeginCurrentDayEnemies()
        {
            if (currentDayEnemiesStarted || State != GameState.Battle || stageRuntime == null || !stageRuntime.IsReady)
            {
                return;
            }

            currentDayEnemiesStarted = true;
            CreatePlayerWeapon();
            Enemies.BeginDay(CurrentDay, stageRuntime.Enemies);
            Debug.Log($"Enemy spawning started. Day {CurrentDay}, Stage={stageRuntime.StageId}");
        }

        /// <summary>
        /// Only a running battle can pause. The time scale of 0 freezes physics and scaled timers
        /// until ResumeGameInternal restores 1.
        /// </summary>
        public void PauseGame()
        {
            if (State != GameState.Battle)
            {
                return;
            }

            State = GameState.Paused;
            Time.timeScale = 0f;
            UI.ShowPause();
        }

        public void ResumeGame()
        {
            ResumeGameInternal(false);
        }

        /// <summary>
        /// Time is restored before ShowTitle runs; ShowTitle then tears down the paused battle
        /// world.
        /// </summary>
        public void ReturnToTitleFromPause()
        {
            if (State != GameState.Paused)
            {
                return;
            }

            Time.timeScale = 1f;
            UI.HidePause(false);
            ShowTitle();
        }

        /// <summary>
        /// Adds the amount as given, with no clamping.
        /// </summary>
        public void AddTokens(int amount)
        {
            Tokens += amount;
        }

        /// <summary>
        /// Only a running battle can complete, and switching to Result first makes any repeated
        /// call a no-op. Barrier and communication HP are copied from the live objects before the
        /// actors are cleared, and rewards use the finished day before CurrentDay is increased.
        /// </summary>
        public void CompleteDay()
        {
            if (State != GameState.Battle)
            {
                return;
            }

            State = GameState.Result;
            int completedDay = CurrentDay;
            int killReward = Enemies != null ? Enemies.KillRewardTokens : 0;
            CaptureBarrierState();
            CaptureCommunicationState();
            int dayClearReward = AddDayClearReward(completedDay);
            int rushBonus = AddRushClearBonus();
            SetLastDayRewardSummary(completedDay, killReward, dayClearReward, rushBonus);
            ClearBattleActors();
            // From here on, CurrentDay is the next day. The branches below go by completedDay:
            // finishing day 10 makes CurrentDay 11 and runs ST05, while finishing day 25 makes it
            // 26 and starts the ending.
            CurrentDay++;

            // Clearing day 5 goes straight into the demo ending; the day checks after this never
            // see 5.
            if (completedDay == 5)
            {
                StartDemoEndingSequence();
            }
            else if (CurrentDay > LastPlayableDay)
            {
                StartEndingSequence();
            }
            else
            {
                if (completedDay == 5)
                {
                    StartST03AfterDayFive();
                }
                else if (completedDay == 10)
                {
                    StartST05AfterDayTen();
                }
                else if (completedDay == 15)
                {
                    StartST06AfterDayFifteen();
                }
                else if (completedDay == 20)
                {
                    StartST07AfterDayTwenty();
                }
                else if (completedDay == 24)
                {
                    StartST08AfterDayTwentyFour();
                }
                else
                {
                    EnterPreparation();
                }
            }
        }

        /// <summary>
        /// Clamps carried barrier HP to the current maximum, then writes both the preparation save
        /// and the retry snapshot, so Retry returns to this shop visit.
        /// </summary>
        public void EnterPreparation()
        {
            State = GameState.Preparation;
            bgm.Play(BgmTrack.Shop);
            ClearBattleWorld();
            ClampBarrierHpToCurrentMax();
            SavePreparationCheckpoint();
            ShowPreparationAndStartStoryIfNeeded();
        }

        /// <summary>
        /// Ignored outside preparation and while a story scene plays, so the shop button cannot
        /// start a battle mid-scene.
        /// </summary>
        public void StartNextDay()
        {
            if (State != GameState.Preparation || ScenarioManager.IsAnyScenarioPlaying)
            {
                return;
            }

            StartBattle();
        }

        public void ShowEnding()
        {
            StartEndingSequence();
        }

        /// <summary>
        /// When EndingManager is missing or does not start an ending, the run is marked cleared at
        /// once and the title is shown.
        /// </summary>
        private void StartEndingSequence()
        {
            State = GameState.Ending;
            ClearBattleWorld();
            UI.HideForScenario();

            if (Ending != null && Ending.BeginEnding(false))
            {
                return;
            }

            CompleteEndingFromEndingManager();
        }

        /// <summary>
        /// Ends the demo after Day 5. Only the preparation save is written here, with CurrentDay
        /// already past 5; the retry snapshot is left as it was. DemoEnding calls ShowTitle when it
        /// finishes, or the title is shown directly.
        /// </summary>
        private void StartDemoEndingSequence()
        {
            State = GameState.Ending;
            Time.timeScale = 1f;
            ClearBattleWorld();
            UI.HideForScenario();
            AudioManager.Instance.StopBGM();
            Save.SavePreparation(this);

            if (DemoEnding != null && DemoEnding.Begin(ShowTitle))
            {
                return;
            }

            ShowTitle();
        }

        /// <summary>
        /// Called when the ending finishes. GameCleared is saved, which stops ContinueGame from
        /// resuming this run.
        /// </summary>
        internal void CompleteEndingFromEndingManager()
        {
            GameCleared = true;
            Save.SavePreparation(this);
            ShowTitle();
        }

        public bool TryBuySmg()
        {
            return TryBuyOrEquipWeapon("smg");
        }

        /// <summary>
        /// An owned weapon is equipped for free. Otherwise its price is spent and it is added and
        /// equipped. Ids are normalised through WeaponCatalog, and on an unaffordable weapon the
        /// method returns false with nothing changed.
        /// </summary>
        public bool TryBuyOrEquipWeapon(string weaponId)
        {
            var weapon = WeaponCatalog.Get(weaponId);
            if (IsWeaponOwned(weapon.Id))
            {
                EquippedWeaponId = weapon.Id;
                UI.ShowPreparation();
                return true;
            }

            if (!TrySpendTokens(weapon.Price))
            {
                return false;
            }

            ownedWeaponIds.Add(weapon.Id);
            EquippedWeaponId = weapon.Id;
            WeaponAudioPlayer.PlayPurchaseSuccess(weapon.Id);
            UI.ShowPreparation();
            return true;
        }

        public bool IsWeaponOwned(string weaponId)
        {
            return ownedWeaponIds.Contains(weaponId);
        }

        /// <summary>
        /// Copies the owned set into a new array. HashSet gives no order, so callers should not
        /// rely on the order of the ids.
        /// </summary>
        public string[] GetOwnedWeaponIds()
        {
            var owned = new string[ownedWeaponIds.Count];
            ownedWeaponIds.CopyTo(owned);
            return owned;
        }

        /// <summary>
        /// Older-style names mapped onto the NPC progress model: unlocked means encountered,
        /// activated means able to take part, and activating means buying the dedicated weapon.
        /// </summary>
        public bool IsNpcUnlocked(string npcId) => HasNpcEncountered(npcId);
        public bool IsNpcActivated(string npcId) => CanNpcParticipate(npcId);
        public bool TryActivateNpc(string npcId) => TryPurchaseNpcWeapon(npcId);

        /// <summary>
        /// Each of these reads creates a default progress entry for an NPC that has none yet.
        /// </summary>
        public NpcProgressState GetNpcProgressState(string npcId) => GetOrCreateNpcProgress(npcId).State;
        public bool HasNpcEncountered(string npcId) => GetOrCreateNpcProgress(npcId).Encountered;
        public bool HasNpcWeapon(string npcId) => GetOrCreateNpcProgress(npcId).WeaponAcquired;
        public bool IsNpcJoined(string npcId) => GetOrCreateNpcProgress(npcId).Joined;
        public bool CanNpcParticipate(string npcId) => GetOrCreateNpcProgress(npcId).CanParticipate;

        /// <summary>
        /// An NPC must have joined and must not already hold its weapon. The fixed
        /// DedicatedWeaponCost is then spent, and a failed purchase leaves both tokens and progress
        /// unchanged.
        /// </summary>
        public bool TryPurchaseNpcWeapon(string npcId)
        {
            var npc = NpcCatalog.Get(npcId);
            var progress = GetOrCreateNpcProgress(npc.Id);
            if (!progress.Joined || progress.WeaponAcquired)
            {
                return false;
            }

            if (!TrySpendTokens(NpcCatalog.DedicatedWeaponCost))
            {
                return false;
            }

            progress.MarkWeaponAcquired();
            NpcAudioPlayer.PlayEmploymentSuccess(npc.Id);
            UI.ShowPreparation();
            return true;
        }

        /// <summary>
        /// Writes one record for each NPC in NpcCatalog, creating default entries for any NPC not
        /// yet seen.
        /// </summary>
        public NpcProgressSaveData[] GetNpcProgressSaveData()
        {
            var data = new List<NpcProgressSaveData>();
            foreach (var npc in NpcCatalog.All)
            {
                var progress = GetOrCreateNpcProgress(npc.Id);
                data.Add(new NpcProgressSaveData
                {
                    npcId = npc.Id,
                    encountered = progress.Encountered,
                    weaponAcquired = progress.WeaponAcquired,
                    joined = progress.Joined
                });
            }

            return data.ToArray();
        }

        /// <summary>
        /// Older save format: "activated" is stored as whether the NPC can currently take part.
        /// </summary>
        public NpcActivationSaveData[] GetNpcActivationSaveData()
        {
            var data = new List<NpcActivationSaveData>();
            foreach (var npc in NpcCatalog.All)
            {
                data.Add(new NpcActivationSaveData
                {
                    npcId = npc.Id,
                    activated = CanNpcParticipate(npc.Id)
                });
            }

            return data.ToArray();
        }

        /// <summary>
        /// Returned sorted, so saves list the days in ascending order no matter what order the set
        /// holds them in.
        /// </summary>
        public int[] GetDayClearRewardGrantedDays()
        {
            var days = new int[dayClearRewardGrantedDays.Count];
            dayClearRewardGrantedDays.CopyTo(days);
            Array.Sort(days);
            return days;
        }

        /// <summary>
        /// Missing facilities read as 0, and stored values are clamped to 0..5.
        /// </summary>
        public int GetNpcFacilityLevel(NpcFacilityType facilityType)
        {
            return npcFacilityLevels.TryGetValue(facilityType, out int level) ? Mathf.Clamp(level, 0, 5) : 0;
        }

        /// <summary>
        /// Reuses the weapon upgrade price table. Going from 0 to 1 costs 100, and from 4 to 5
        /// costs 1600; at level 5 the call fails before any tokens are spent.
        /// </summary>
        public bool TryUpgradeNpcFacility(NpcFacilityType facilityType)
        {
            int current = GetNpcFacilityLevel(facilityType);
            if (current >= 5)
            {
                return false;
            }

            if (!TrySpendTokens(GetUpgradeCost(current + 1)))
            {
                return false;
            }

            npcFacilityLevels[facilityType] = current + 1;
            UI.ShowPreparation();
            return true;
        }

        public NpcFacilitySaveData[] GetNpcFacilitySaveData()
        {
            // Only the four listed types are saved. A facility type added to the enum later is
            // saved only once it is added to this list.
            var types = new[]
            {
                NpcFacilityType.ShootingRange,
                NpcFacilityType.MaintenanceBench,
                NpcFacilityType.CustomWorkshop,
                NpcFacilityType.TrainingRoom
            };
            var data = new List<NpcFacilitySaveData>();
            foreach (var type in types)
            {
                data.Add(new NpcFacilitySaveData
                {
                    facilityType = type,
                    level = GetNpcFacilityLevel(type)
                });
            }

            return data.ToArray();
        }

        /// <summary>
        /// Reshapes the stored states to the current day's barriers first, so the returned copy
        /// always matches that day's barrier count.
        /// </summary>
        public int[] GetSavedBarrierHps()
        {
            EnsureSavedBarrierStates();
            var values = new int[savedBarrierHps.Length];
            savedBarrierHps.CopyTo(values, 0);
            return values;
        }

        /// <summary>
        /// Returns copies made by CopyBarrierState, so the caller cannot change the stored records
        /// through them.
        /// </summary>
        public BarrierStateSaveData[] GetSavedBarrierStates()
        {
            EnsureSavedBarrierStates();
            var values = new BarrierStateSaveData[savedBarrierStates.Length];
            for (int i = 0; i < savedBarrierStates.Length; i++)
            {
                values[i] = CopyBarrierState(savedBarrierStates[i]);
            }

            return values;
        }

        /// <summary>
        /// During a battle, the live barriers supply the summary. Otherwise the saved HPs do.
        /// Worked value: HPs {120, 80, 150} give count 3, weakest 80 and the current max.
        /// </summary>
        public string GetBarrierSummaryText()
        {
            if (State == GameState.Battle && Barriers != null)
            {
                return Barriers.BuildHpSummary();
            }

            int[] hps = GetSavedBarrierHps();
            if (hps.Length == 0)
            {
                return "-";
            }

            int minimum = int.MaxValue;
            for (int i = 0; i < hps.Length; i++)
            {
                minimum = Mathf.Min(minimum, hps[i]);
            }

            return UiTextFormatter.FormatBarrierSummary(hps.Length, minimum, BarrierMaxHp);
        }

        /// <summary>
        /// Produces "id:current/max" entries joined by " / ". A missing state prints as "B" plus
        /// its 1-based slot, for example "B2:-".
        /// </summary>
        public string GetBarrierDetailsText()
        {
            BarrierStateSaveData[] states = GetSavedBarrierStates();
            if (states.Length == 0)
            {
                return "-";
            }

            string details = string.Empty;
            for (int i = 0; i < states.Length; i++)
            {
                if (i > 0)
                {
                    details += " / ";
                }

                BarrierStateSaveData state = states[i];
                details += state != null
                    ? $"{state.barrierId}:{state.currentHp}/{state.maxHp}"
                    : $"B{i + 1}:-";
            }

            return details;
        }

        /// <summary>
        /// Despite its name, this upgrades the damage track of whichever weapon is equipped, going
        /// by EquippedWeaponId.
        /// </summary>
        public bool TryUpgradeHandgunDamage()
        {
            return TryUpgradeWeapon(EquippedWeaponId, WeaponUpgradeType.Damage);
        }

        /// <summary>
        /// Requires the weapon to be owned and the track to be below WeaponUpgradeMaxLevel. The
        /// price is taken from GetUpgradeCost at the next level, so damage going from 2 to 3 costs
        /// 400. Afterwards the handgun mirror is refreshed, whichever weapon was upgraded.
        /// </summary>
        public bool TryUpgradeWeapon(string weaponId, WeaponUpgradeType upgradeType)
        {
            var weapon = WeaponCatalog.Get(weaponId);
            if (!IsWeaponOwned(weapon.Id))
            {
                return false;
            }

            var state = EnsureWeaponUpgrade(weapon.Id);
            int current = GetWeaponUpgradeLevel(weapon.Id, upgradeType);
            if (current >= WeaponUpgradeMaxLevel)
            {
                return false;
            }

            if (!TrySpendTokens(GetUpgradeCost(current + 1)))
            {
                return false;
            }

            SetWeaponUpgradeLevel(state, upgradeType, current + 1);
            SyncLegacyHandgunDamageLevel();
            WeaponAudioPlayer.PlayUpgradeSuccess(weapon.Id);
            UI.ShowPreparation();
            return true;
        }

        /// <summary>
        /// Creates an upgrade entry for the weapon if none exists. An upgrade type outside the four
        /// handled cases reads as 0.
        /// </summary>
        public int GetWeaponUpgradeLevel(string weaponId, WeaponUpgradeType upgradeType)
        {
            var state = EnsureWeaponUpgrade(WeaponCatalog.Get(weaponId).Id);
            switch (upgradeType)
            {
                case WeaponUpgradeType.Damage:
                    return state.damageLevel;
                case WeaponUpgradeType.FireRate:
                    return state.fireRateLevel;
                case WeaponUpgradeType.Capacity:
                    return state.capacityLevel;
                case WeaponUpgradeType.Reload:
                    return state.reloadLevel;
                default:
                    return 0;
            }
        }

        public WeaponUpgradeState GetWeaponUpgradeState(string weaponId)
        {
            return EnsureWeaponUpgrade(WeaponCatalog.Get(weaponId).Id);
        }

        /// <summary>
        /// The special upgrade for a weapon becomes available only once all four tracks have
        /// reached WeaponUpgradeMaxLevel.
        /// </summary>
        public bool AreAllNormalWeaponUpgradesMaxed(string weaponId)
        {
            var state = EnsureWeaponUpgrade(WeaponCatalog.Get(weaponId).Id);
            return state.damageLevel >= WeaponUpgradeMaxLevel
                && state.fireRateLevel >= WeaponUpgradeMaxLevel
                && state.capacityLevel >= WeaponUpgradeMaxLevel
                && state.reloadLevel >= WeaponUpgradeMaxLevel;
        }

        /// <summary>
        /// Saves every entry in weaponUpgrades, including those created only by reads, with each
        /// level at 0.
        /// </summary>
        public WeaponUpgradeSaveData[] GetWeaponUpgradeSaveData()
        {
            var data = new List<WeaponUpgradeSaveData>();
            foreach (var state in weaponUpgrades.Values)
            {
                data.Add(new WeaponUpgradeSaveData
                {
                    weaponId = state.weaponId,
                    damageLevel = state.damageLevel,
                    fireRateLevel = state.fireRateLevel,
                    capacityLevel = state.capacityLevel,
                    reloadLevel = state.reloadLevel
                });
            }

            return data.ToArray();
        }

        /// <summary>
        /// One special upgrade per run. The id must exist in the catalog, and its weapon must be
        /// owned with all four tracks maxed. Tokens are spent only after those checks pass.
        /// </summary>
        public bool TrySelectSpecialUpgrade(string specialUpgradeId)
        {
            if (SpecialUpgradeUsed)
            {
                return false;
            }

            var data = SpecialUpgradeCatalog.Get(specialUpgradeId);
            if (data == null
                || !IsWeaponOwned(data.WeaponId)
                || !AreAllNormalWeaponUpgradesMaxed(data.WeaponId))
            {
                return false;
            }

            if (!TrySpendTokens(data.Cost))
            {
                return false;
            }

            SpecialUpgradeUsed = true;
            SelectedSpecialUpgradeId = data.Id;
            WeaponAudioPlayer.PlayUpgradeSuccess(data.WeaponId);
            UI.ShowPreparation();
            return true;
        }

        /// <summary>
        /// Levels stop at 10, where GetBarrierMaxHp reaches its last value of 1000. Going from 3 to
        /// 4 costs 400.
        /// </summary>
        public bool TryUpgradeBarrier()
        {
            if (BarrierLevel >= 10)
            {
                return false;
            }

            int nextLevel = BarrierLevel + 1;
            if (!TrySpendTokens(GetBarrierUpgradeCost(nextLevel)))
            {
                return false;
            }

            BarrierLevel = nextLevel;
            // Apply the new maximum HP immediately and restore every barrier
            // to full HP (upgrade-time full heal behavior).
            EntranceBarrierHp = BarrierMaxHp;
            // Rebuilds the carried barrier data at the new maximum for every barrier of the
            // current day, and updates any live barriers too.
            savedBarrierHps = BarrierManager.BuildFullHpArray(CurrentDay, BarrierMaxHp);
            savedBarrierStates = BarrierManager.BuildFullStateArray(CurrentDay, BarrierMaxHp, savedBarrierHps);
            Barriers?.SetAllMaximumHp(BarrierMaxHp, refill: true);
            UI.ShowPreparation();
            return true;
        }

        /// <summary>
        /// The six methods below wrap TryRepairBarriersToRate and CanRepairBarriersToRate at rates
        /// of 1, 0.2 and 0.5 of max HP, each paired with its matching price.
        /// </summary>
        public bool TryRepairBarriersFull()
        {
            return TryRepairBarriersToRate(1f, BarrierFullRepairCost);
        }

        public bool CanRepairBarriersFull()
        {
            return CanRepairBarriersToRate(1f);
        }

        public bool TryRepairBarriersEmergency()
        {
            return TryRepairBarriersToRate(0.2f, BarrierEmergencyRepairCost);
        }

        public bool CanRepairBarriersEmergency()
        {
            return CanRepairBarriersToRate(0.2f);
        }

        public bool TryRepairBarriersStandard()
        {
            return TryRepairBarriersToRate(0.5f, BarrierStandardRepairCost);
        }

        public bool CanRepairBarriersStandard()
        {
            return CanRepairBarriersToRate(0.5f);
        }

        /// <summary>
        /// Stops at CommunicationCatalog.MaxLevel. The price comes from the catalog at the next
        /// level, and a failed spend leaves the level unchanged.
        /// </summary>
        public bool TryUpgradeCommunication()
        {
            if (CommunicationLevel >= CommunicationCatalog.MaxLevel)
            {
                return false;
            }

            int nextLevel = CommunicationLevel + 1;
            int cost = CommunicationCatalog.GetUpgradeCost(nextLevel);
            if (!TrySpendTokens(cost))
            {
                return false;
            }

            CommunicationLevel = nextLevel;
            CommunicationTarget?.PlayUpgradeAudio();
            UI.ShowPreparation();
            return true;
        }

        /// <summary>
        /// Only in preparation. An unknown rush id is stored as whatever id RushCatalog.Get returns
        /// for it.
        /// </summary>
        public bool TrySelectRush(string rushId)
        {
            if (State != GameState.Preparation)
            {
                return false;
            }

            SelectedRushId = RushCatalog.Get(rushId).Id;
            UI.ShowPreparation();
            return true;
        }

        /// <summary>
        /// Only from a running battle. Enemies stop and the player is removed, but the stage stays
        /// built until Retry or the title clears it.
        /// </summary>
        public void GameOver(string reason)
        {
            if (State != GameState.Battle)
            {
                return;
            }

            State = GameState.GameOver;
            bgm.Play(BgmTrack.GameOver);
            ClearBattleActors();
            UI.ShowGameOver(reason);
        }

        /// <summary>
        /// The two multipliers combine by product: a communication multiplier of 1.5 and a rush
        /// multiplier of 2 give 3.
        /// </summary>
        public float GetCurrentEnemyCountMultiplier()
        {
            return Communication.EnemyMultiplier * SelectedRush.EnemyMultiplier;
        }

        /// <summary>
        /// Uses the same priority as ContinueGame: the snapshot first, with the preparation save
        /// merged in, then the preparation save on its own. With no save at all, the state in
        /// memory is kept and only barrier HP is clamped. The state is then saved and the shop is
        /// shown.
        /// </summary>
        public void RetryCurrentDay()
        {
            bool hasPreparation = Save.TryLoadPreparation(out var preparation);
            if (Save.TryLoadRetrySnapshot(out var snapshot))
            {
                ApplySaveData(snapshot);
                if (hasPreparation)
                {
                    MergePersistentProgress(preparation);
                }
            }
            else if (hasPreparation)
            {
                ApplySaveData(preparation);
            }
            else
            {
                ClampBarrierHpToCurrentMax();
            }

            Save.SavePreparation(this);
            State = GameState.Preparation;
            bgm.Play(BgmTrack.Shop);
            ClearBattleWorld();
            ShowPreparationAndStartStoryIfNeeded();
        }

        /// <summary>
        /// Switches to Story and clears the world. The callback is wrapped so a null onContinue is
        /// simply skipped when the button is pressed.
        /// </summary>
        private void ShowStory(string title, string body, string buttonLabel, Action onContinue)
        {
            State = GameState.Story;
            ClearBattleWorld();
            UI.ShowStory(title, body, buttonLabel, () => onContinue?.Invoke());
        }

        /// <summary>
        /// The id is normalised through NpcCatalog before the lookup, so every spelling the catalog
        /// maps to one NPC shares a single progress record.
        /// </summary>
        private NpcProgress GetOrCreateNpcProgress(string npcId)
        {
            npcId = NpcCatalog.Get(npcId).Id;
            if (!npcProgress.TryGetValue(npcId, out var progress))
            {
                progress = new NpcProgress();
                npcProgress[npcId] = progress;
            }

            return progress;
        }

        /// <summary>
        /// Every manager lives on this GameObject and is destroyed with it. EndingManager needs
        /// bgm, which Awake has already set.
        /// </summary>
        private void CreateManagers()
        {
            Save = gameObject.AddComponent<SaveManager>();
            Enemies = gameObject.AddComponent<EnemyManager>();
            Npcs = gameObject.AddComponent<NpcManager>();
            UI = gameObject.AddComponent<UIManager>();
            Ending = gameObject.AddComponent<EndingManager>();
            Ending.Initialize(bgm);
            DemoEnding = gameObject.AddComponent<DemoEndingController>();
            // The dialogue parts come before ScenarioManager, whose Awake subscribes to the
            // DialogueManager; the text SE player gets an AudioSource of its own.
            gameObject.AddComponent<DialogueDatabase>();
            gameObject.AddComponent<DialogueManager>();
            gameObject.AddComponent<Typewriter>();
            new GameObject("DialogueAudio", typeof(AudioSource), typeof(DialogueAudioPlayer)).transform.SetParent(transform, false);
            gameObject.AddComponent<ScenarioManager>();
        }

        // ConfigureCamera:
        // Keeps the whole stage visible even in the wider building.
        private void ConfigureCamera()
        {
            // Uses the camera tagged MainCamera, or creates and tags one when none exists, so
            // later Camera.main lookups find it.
            Camera cam = Camera.main;

            if (cam == null)
            {
                GameObject camObject = new GameObject("Main Camera");
                cam = camObject.AddComponent<Camera>();
                camObject.tag = "MainCamera";
            }

            cam.orthographic = true;

            // A stage whose runtime handles the camera setup takes priority. The fallback sizes
            // the camera from floor heights for the current day.
            if (stageRuntime == null || !stageRuntime.ApplyCamera(cam))
            {
                GameScaleSettings settings = GameScaleSettingsDatabase.Settings;
                // Fit the stage height: pad above the roof and just under the
                // floor, then center the camera between the two.
                int floorCount = BarrierManager.GetFloorCount(CurrentDay);
                float lowestY = BarrierManager.GetFloorY(1) - 1.4f;
                float highestY = BarrierManager.GetFloorY(floorCount) + 2.5f;

                // Worked value: if floor 1 is at Y 0 and floor 3 at Y 8, the view spans -1.4 to
                // 10.5, so half the span is 5.95. The camera uses that value or the configured
                // size, whichever is larger, and centres on Y 4.55.
                float requiredSize = Mathf.Max(settings.cameraOrthographicSize, (highestY - lowestY) * 0.5f);
                cam.orthographicSize = requiredSize;
                cam.transform.position = new Vector3(0f, (lowestY + highestY) * 0.5f, -10f);
            }

            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.06f, 0.07f, 0.08f);
        }

        // CreateBackground:
        // Creates a simple one-building stage made of floors and stairs.
        private void CreateBackground()
        {
            // Draws placeholder geometry. Each piece is attached under a named child of worldRoot
            // when that path exists, and under worldRoot itself when it does not.
            GameScaleSettings settings = GameScaleSettingsDatabase.Settings;
            float windowWidth = 13f * settings.buildingDisplayScale;
            float floorThickness = settings.floorThicknessUnits;
            int floorCount = BarrierManager.GetFloorCount(CurrentDay);
            float groundY = BarrierManager.GetFloorY(1);
            float topY = BarrierManager.GetFloorY(floorCount);

            Transform groundParent = worldRoot != null ? worldRoot.Find("Building/Floor_1") : null;
            Transform backgroundParent = worldRoot != null ? worldRoot.Find("Background/FarBackground") : null;
            Transform stairParent = worldRoot != null ? worldRoot.Find("Navigation/Stairs") : null;

            // The ground slab sits 1.05 units below floor 1's Y. The floors above use the same
            // offset, so floor surfaces line up.
            GameObject ground = PlaceholderArt.CreateBox(
                "Ground",
                new Vector2(0f, groundY - 1.05f),
                new Vector2(20f * settings.buildingDisplayScale, floorThickness),
                new Color(0.18f, 0.18f, 0.18f));
            ground.transform.SetParent(groundParent != null ? groundParent : worldRoot, true);
            HitboxLayerUtility.ApplyLayer(ground, "Ground");

            // At least 7 units tall. Worked value: floors 8 units apart give 8 + 7 = 15, and a
            // single floor gives 7.
            float backgroundHeight = Mathf.Max(7f, topY - groundY + 7f);

            // The plain backdrop box is made only when StageVisualRuntime did not supply the stage
            // visuals.
            if (!StageVisualRuntime.CreateVisuals(worldRoot, floorCount))
            {
            GameObject background = PlaceholderArt.CreateBox(
                "Background",
                new Vector2(0f, groundY + backgroundHeight * 0.5f - 2f),
                new Vector2(20f * settings.buildingDisplayScale, backgroundHeight),
                new Color(0.08f, 0.1f, 0.12f));
                background.transform.SetParent(backgroundParent != null ? backgroundParent : worldRoot, true);
                HitboxLayerUtility.ApplyLayer(background, HitboxLayerUtility.IgnoreRaycast);
                RenderLayerUtility.Apply(background.GetComponent<SpriteRenderer>(), "Background", 0);
            }
            RenderLayerUtility.Apply(ground.GetComponent<SpriteRenderer>(), "Floor", 0);

            // Floor 1 is the ground slab made above, so platforms start at floor 2. They are
            // narrower than the ground and shifted 1.5 units right.
            for (int floor = 2; floor <= floorCount; floor++)
            {
                GameObject floorPlatform = PlaceholderArt.CreateBox(
                    $"Floor {floor}",
                    new Vector2(1.5f, BarrierManager.GetFloorY(floor) - 1.05f),
                    new Vector2(windowWidth, floorThickness),
                    new Color(0.25f, 0.26f, 0.27f));
                Transform floorParent = worldRoot != null ? worldRoot.Find($"Building/Floor_{floor}") : null;
                floorPlatform.transform.SetParent(floorParent != null ? floorParent : worldRoot, true);
                HitboxLayerUtility.ApplyLayer(floorPlatform, "Ground");
                RenderLayerUtility.Apply(floorPlatform.GetComponent<SpriteRenderer>(), "Floor", 0);
            }

            // A single stairs column spans from floor 1 to the top floor. Worked value: 3 floors
            // with a floor height of 4 give a height of 8. It is drawn at order 100, above the
            // floor sprites.
            if (floorCount > 1)
            {
                float stairHeight = Mathf.Max(settings.floorHeightUnits, (floorCount - 1) * settings.floorHeightUnits);
                GameObject stairs = PlaceholderArt.CreateBox(
                    "Stairs",
                    new Vector2(2.5f, groundY + stairHeight * 0.5f - 0.3f),
                    new Vector2(0.45f * settings.buildingDisplayScale, stairHeight),
                    new Color(0.35f, 0.4f, 0.46f));
                stairs.transform.SetParent(stairParent != null ? stairParent : worldRoot, true);
                HitboxLayerUtility.ApplyLayer(stairs, "Ground");
                RenderLayerUtility.Apply(stairs.GetComponent<SpriteRenderer>(), "Floor", 100);
            }
        }

        /// <summary>
        /// The equipment keeps the communication HP carried from earlier days. Broken and normal
        /// visuals come from the prefab bindings only on prefab stages.
        /// </summary>
        private void CreateRuntimeCommunicationEquipment()
        {
            StagePrefabBindings bindings = stageRuntime.UsesStagePrefab ? stageRuntime.PrefabBindings : null;
            CommunicationTarget = CommunicationEquipment.Create(
                stageRuntime.Communication,
                stageRuntime.CommunicationPosition,
                CommunicationEquipmentHp,
                bindings != null ? bindings.CommunicationNormalVisual : null,
                bindings != null ? bindings.CommunicationBrokenVisual : null);
        }

        /// <summary>
        /// Stops enemy spawning and removes the player but leaves the stage built. CompleteDay and
        /// GameOver use this, and ClearBattleWorld adds the stage teardown on top.
        /// </summary>
        private void ClearBattleActors()
        {
            if (Enemies != null)
            {
                Enemies.StopDay();
            }

            if (Player != null)
            {
                Destroy(Player.gameObject);
                Player = null;
            }
        }

        private void ClearBattleWorld()
        {
            ClearBattleActors();
            if (worldRoot != null)
            {
                // Destroy takes effect only at the end of the frame, so the root is deactivated
                // first to hide it and stop its components at once.
                worldRoot.gameObject.SetActive(false);
                Destroy(worldRoot.gameObject);
                worldRoot = null;
            }

            // Every world reference is nulled, so later calls never touch destroyed objects; the
            // null Weapon also lets the next battle build a new one.
            stageRuntime = null;
            Barriers = null;
            Weapon = null;
            CommunicationTarget = null;
            stageRuntime = null;
        }

        /// <summary>
        /// Writes both saves. The retry snapshot is what RetryCurrentDay and ContinueGame prefer.
        /// </summary>
        private void SavePreparationCheckpoint()
        {
            Save.SavePreparation(this);
            Save.SaveRetrySnapshot(this);
        }

        /// <summary>
        /// Rebuilds all progress from a save, clamping every value. CurrentDay is set first,
        /// because barrier layout, story inference and NPC unlocks depend on it. BarrierLevel is
        /// set before any HP is clamped against BarrierMaxHp.
        /// </summary>
        private void ApplySaveData(SaveData data)
        {
            CurrentDay = Mathf.Clamp(data.currentDay, FirstPlayableDay, LastPlayableDay);
            // A gender value outside the enum falls back to Male.
            SelectedPlayerGender = Enum.IsDefined(typeof(PlayerGender), data.playerGender)
                ? data.playerGender
                : PlayerGender.Male;
            Tokens = Mathf.Max(0, data.tokens);
            weaponUpgrades.Clear();
            // The old single handgun damage field is applied first; a handgun entry in the
            // weaponUpgrades list then overrides it.
            EnsureWeaponUpgrade("handgun").damageLevel = Mathf.Clamp(data.handgunDamageLevel, 0, WeaponUpgradeMaxLevel);
            if (data.weaponUpgrades != null)
            {
                foreach (var upgrade in data.weaponUpgrades)
                {
                    string weaponId = WeaponCatalog.Get(upgrade.weaponId).Id;
                    var state = EnsureWeaponUpgrade(weaponId);
                    state.damageLevel = Mathf.Clamp(upgrade.damageLevel, 0, WeaponUpgradeMaxLevel);
                    state.fireRateLevel = Mathf.Clamp(upgrade.fireRateLevel, 0, WeaponUpgradeMaxLevel);
                    state.capacityLevel = Mathf.Clamp(upgrade.capacityLevel, 0, WeaponUpgradeMaxLevel);
                    state.reloadLevel = Mathf.Clamp(upgrade.reloadLevel, 0, WeaponUpgradeMaxLevel);
                }
            }
            SyncLegacyHandgunDamageLevel();
            LoadNpcProgress(data);
            npcFacilityLevels.Clear();
            if (data.npcFacilities != null)
            {
                foreach (var facility in data.npcFacilities)
                {
                    npcFacilityLevels[facility.facilityType] = Mathf.Clamp(facility.level, 0, 5);
                }
            }
            ownedWeaponIds.Clear();
            ownedWeaponIds.Add("handgun");
            if (data.ownedWeaponIds != null)
            {
                foreach (string ownedId in data.ownedWeaponIds)
                {
                    ownedWeaponIds.Add(WeaponCatalog.Get(ownedId).Id);
                }
            }

            // The older boolean SMG flag still grants the weapon, alongside the id list.
            if (data.smgOwned)
            {
                ownedWeaponIds.Add("smg");
            }
            // The equipped weapon falls back to the handgun when the saved id is not in the owned
            // set.
            EquippedWeaponId = IsWeaponOwned(data.equippedWeaponId)
                ? WeaponCatalog.Get(data.equippedWeaponId).Id
                : "handgun";
            var specialUpgrade = SpecialUpgradeCatalog.Get(data.selectedSpecialUpgradeId);
            // A special upgrade is restored only when the flag is set and the id still exists in
            // the catalog; otherwise both are reset.
            SpecialUpgradeUsed = data.specialUpgradeUsed && specialUpgrade != null;
            SelectedSpecialUpgradeId = SpecialUpgradeUsed ? specialUpgrade.Id : "";
            BarrierLevel = Mathf.Clamp(data.barrierLevel, 0, 10);
            // Clamped here for LoadBarrierHps, which puts it into slot 0 when the save has no HP
            // array. EnsureSavedBarrierStates then overwrites it from the barrier states.
            EntranceBarrierHp = Mathf.Clamp(data.entranceBarrierHp, 0, BarrierMaxHp);
            // A zero or negative saved HP means the value is missing and loads as full HP. Other
            // values are clamped to 1..DefaultMaximumHp.
            CommunicationEquipmentHp = data.communicationEquipmentHp > 0
                ? Mathf.Clamp(data.communicationEquipmentHp, 1, CommunicationEquipment.DefaultMaximumHp)
                : CommunicationEquipment.DefaultMaximumHp;
            savedBarrierHps = LoadBarrierHps(data.barrierCurrentHps);
            savedBarrierStates = data.barrierStates;
            EnsureSavedBarrierStates();
            SelectedRushId = RushCatalog.Get(data.selectedRushId).Id;
            CommunicationLevel = Mathf.Clamp(data.communicationLevel, 0, CommunicationCatalog.MaxLevel);
            LoadDayClearRewardGrantedDays(data.dayClearRewardGrantedDays);
            // Story flags also follow from the day reached. A Day 3 save counts ST01 and ST02 as
            // done even when the save holds false for them. ST04 has no day rule.
            HasCompletedST01 = data.hasCompletedST01 || CurrentDay > 1;
            HasCompletedST02 = data.hasCompletedST02 || CurrentDay > 2;
            HasCompletedST03 = data.hasCompletedST03 || CurrentDay >= 6;
            HasCompletedST04 = data.hasCompletedST04;
            HasCompletedST05 = data.hasCompletedST05 || CurrentDay >= 11;
            HasCompletedST06 = data.hasCompletedST06 || CurrentDay >= 16;
            HasCompletedST07 = data.hasCompletedST07 || CurrentDay >= 21;
            HasCompletedST08 = data.hasCompletedST08 || CurrentDay >= LastPlayableDay;
            CommunicationRepairCompleted = data.communicationRepairCompleted || CurrentDay >= LastPlayableDay;
            CommunicationRepairStarted = data.communicationRepairStarted || CurrentDay >= 21 || CommunicationRepairCompleted;
            // The ST09 inference depends on these markers. A Day 25 save that records neither ST08
            // nor the repair is treated as having seen ST09. If either marker was saved, only the
            // stored ST09 flag counts.
            bool secondPhaseMarkerActive = data.hasCompletedST08 || data.communicationRepairCompleted;
            HasCompletedST09 = data.hasCompletedST09 || (CurrentDay >= LastPlayableDay && !secondPhaseMarkerActive);
            GameCleared = data.gameCleared;
            // NPC joins match the story days: 6, 11, 16 and 21, which are reached after ST03,
            // ST05, ST06 and ST07. This covers saves made after those scenes.
            if (CurrentDay >= 6)
            {
                UnlockEmilyForST03();
            }

            if (CurrentDay >= 11)
            {
                UnlockMarcusForST05();
            }

            if (CurrentDay >= 16)
            {
                UnlockSophiaForST06();
            }

            if (CurrentDay >= 21)
            {
                UnlockDanielForST07();
            }

            ClearLastDayRewardSummary();
        }

        /// <summary>
        /// Only ever turns flags on, never off, so merging an older preparation save cannot undo
        /// progress. ST09 is also set by gameCleared and has no day rule here. NPC joins and
        /// encounters are raised, but weapon ownership is not merged.
        /// </summary>
        private void MergePersistentProgress(SaveData data)
        {
            if (data == null)
            {
                return;
            }

            int savedDay = Mathf.Clamp(data.currentDay, FirstPlayableDay, LastPlayableDay);
            HasCompletedST01 = HasCompletedST01 || data.hasCompletedST01 || savedDay > 1;
            HasCompletedST02 = HasCompletedST02 || data.hasCompletedST02 || savedDay > 2;
            HasCompletedST03 = HasCompletedST03 || data.hasCompletedST03 || savedDay >= 6;
            HasCompletedST04 = HasCompletedST04 || data.hasCompletedST04;
            HasCompletedST05 = HasCompletedST05 || data.hasCompletedST05 || savedDay >= 11;
            HasCompletedST06 = HasCompletedST06 || data.hasCompletedST06 || savedDay >= 16;
            HasCompletedST07 = HasCompletedST07 || data.hasCompletedST07 || savedDay >= 21;
            HasCompletedST08 = HasCompletedST08 || data.hasCompletedST08 || savedDay >= LastPlayableDay;
            CommunicationRepairCompleted = CommunicationRepairCompleted
                || data.communicationRepairCompleted
                || savedDay >= LastPlayableDay;
            CommunicationRepairStarted = CommunicationRepairStarted
                || data.communicationRepairStarted
                || savedDay >= 21
                || CommunicationRepairCompleted;
            HasCompletedST09 = HasCompletedST09 || data.hasCompletedST09 || data.gameCleared;
            GameCleared = GameCleared || data.gameCleared;

            if (data.npcProgress == null)
            {
                return;
            }

            foreach (var save in data.npcProgress)
            {
                if (save == null || string.IsNullOrEmpty(save.npcId))
                {
                    continue;
                }

                var progress = GetOrCreateNpcProgress(save.npcId);
                if (save.joined)
                {
                    progress.MarkJoined();
                }
                else if (save.encountered)
                {
                    progress.MarkEncountered();
                }
            }
        }

        /// <summary>
        /// On Day 2, ST02 plays over the shop with its input disabled. If the scenario cannot
        /// start, input is turned back on at once.
        /// </summary>
        private void ShowPreparationAndStartStoryIfNeeded()
        {
            UI.SetPreparationInputEnabled(true);
            UI.ShowPreparation();
            if (CurrentDay == 2 && !HasCompletedST02)
            {
                UI.SetPreparationInputEnabled(false);
                if (ScenarioManager.Active is ScenarioManager scenario && scenario.TryStartST02(CompleteST02))
                {
                    return;
                }

                UI.SetPreparationInputEnabled(true);
            }
        }

        /// <summary>
        /// Input is turned back on in either branch, so a repeated callback never leaves the shop
        /// locked.
        /// </summary>
        private void CompleteST02()
        {
            if (HasCompletedST02)
            {
                UI.SetPreparationInputEnabled(true);
                return;
            }

            HasCompletedST02 = true;
            SavePreparationCheckpoint();
            UI.SetPreparationInputEnabled(true);
        }

        /// <summary>
        /// The ST03 path after Day 5. The scenario receives three callbacks: move to the Day 6
        /// shop, unlock the NPC, and complete. If the scene was already seen or will not start, all
        /// three run directly in the same order.
        /// </summary>
        private void StartST03AfterDayFive()
        {
            UI.HideForScenario();

            if (HasCompletedST03)
            {
                MoveToDaySixPreparationBase();
                UnlockEmilyForST03();
                CompleteST03();
                return;
            }

            if (ScenarioManager.Active is ScenarioManager scenario)
            {
                bool started = scenario.TryStartST03(
                    MoveToDaySixPreparationBase,
                    UnlockEmilyForST03,
                    CompleteST03);
                if (started)
                {
                    return;
                }
            }

            MoveToDaySixPreparationBase();
            UnlockEmilyForST03();
            CompleteST03();
        }

        /// <summary>
        /// Like EnterPreparation, but without saving and with shop input disabled; CompleteST03
        /// saves and turns input back on.
        /// </summary>
        private void MoveToDaySixPreparationBase()
        {
            State = GameState.Preparation;
            bgm.Play(BgmTrack.Shop);
            ClearBattleWorld();
            ClampBarrierHpToCurrentMax();
            UI.ShowPreparation();
            UI.SetPreparationInputEnabled(false);
        }

        /// <summary>
        /// Marks the NPC "emily" as encountered and joined. This is called from the scenario, the
        /// fallback and the completion paths.
        /// </summary>
        private void UnlockEmilyForST03()
        {
            var progress = GetOrCreateNpcProgress("emily");
            progress.MarkEncountered();
            progress.MarkJoined();
        }

        /// <summary>
        /// Makes sure the shop base is in place even if the scenario never invoked the first
        /// callback, then unlocks, marks done and writes both saves.
        /// </summary>
        private void CompleteST03()
        {
            if (State != GameState.Preparation)
            {
                MoveToDaySixPreparationBase();
            }

            UnlockEmilyForST03();
            HasCompletedST03 = true;
            SavePreparationCheckpoint();
            UI.SetPreparationInputEnabled(true);
        }

        /// <summary>
        /// Writes only the preparation save, so a retry snapshot taken earlier still holds the old
        /// ST04 flag until the merge in Continue or Retry restores it.
        /// </summary>
        private void CompleteST04AndContinueBattleStart()
        {
            if (!HasCompletedST04)
            {
                HasCompletedST04 = true;
                Save.SavePreparation(this);
            }

            ContinueBattleStartAfterST04();
        }

        /// <summary>
        /// Same three-callback pattern as ST03, for the Day 11 shop and the NPC "marcus".
        /// </summary>
        private void StartST05AfterDayTen()
        {
            UI.HideForScenario();

            if (HasCompletedST05)
            {
                MoveToDayElevenPreparationBase();
                UnlockMarcusForST05();
                CompleteST05();
                return;
            }

            if (ScenarioManager.Active is ScenarioManager scenario)
            {
                bool started = scenario.TryStartST05(
                    MoveToDayElevenPreparationBase,
                    UnlockMarcusForST05,
                    CompleteST05);
                if (started)
                {
                    return;
                }
            }

            MoveToDayElevenPreparationBase();
            UnlockMarcusForST05();
            CompleteST05();
        }

        private void MoveToDayElevenPreparationBase()
        {
            State = GameState.Preparation;
            bgm.Play(BgmTrack.Shop);
            ClearBattleWorld();
            ClampBarrierHpToCurrentMax();
            UI.ShowPreparation();
            UI.SetPreparationInputEnabled(false);
        }

        private void UnlockMarcusForST05()
        {
            var progress = GetOrCreateNpcProgress("marcus");
            progress.MarkEncountered();
            progress.MarkJoined();
        }

        /// <summary>
        /// Guarantees the Day 11 shop base before unlocking, marking ST05 done and saving.
        /// </summary>
        private void CompleteST05()
        {
            if (State != GameState.Preparation)
            {
                MoveToDayElevenPreparationBase();
            }

            UnlockMarcusForST05();
            HasCompletedST05 = true;
            SavePreparationCheckpoint();
            UI.SetPreparationInputEnabled(true);
        }

        /// <summary>
        /// Same pattern for the Day 16 shop and the NPC "sophia".
        /// </summary>
        private void StartST06AfterDayFifteen()
        {
            UI.HideForScenario();

            if (HasCompletedST06)
            {
                MoveToDaySixteenPreparationBase();
                UnlockSophiaForST06();
                CompleteST06();
                return;
            }

            if (ScenarioManager.Active is ScenarioManager scenario)
            {
                bool started = scenario.TryStartST06(
                    MoveToDaySixteenPreparationBase,
                    UnlockSophiaForST06,
                    CompleteST06);
                if (started)
                {
                    return;
                }
            }

            MoveToDaySixteenPreparationBase();
            UnlockSophiaForST06();
            CompleteST06();
        }

        private void MoveToDaySixteenPreparationBase()
        {
            State = GameState.Preparation;
            bgm.Play(BgmTrack.Shop);
            ClearBattleWorld();
            ClampBarrierHpToCurrentMax();
            UI.ShowPreparation();
            UI.SetPreparationInputEnabled(false);
        }

        private void UnlockSophiaForST06()
        {
            var progress = GetOrCreateNpcProgress("sophia");
            progress.MarkEncountered();
            progress.MarkJoined();
        }

        /// <summary>
        /// Guarantees the Day 16 shop base before unlocking, marking ST06 done and saving.
        /// </summary>
        private void CompleteST06()
        {
            if (State != GameState.Preparation)
            {
                MoveToDaySixteenPreparationBase();
            }

            UnlockSophiaForST06();
            HasCompletedST06 = true;
            SavePreparationCheckpoint();
            UI.SetPreparationInputEnabled(true);
        }

        /// <summary>
        /// Same pattern for the Day 21 shop and the NPC "daniel".
        /// </summary>
        private void StartST07AfterDayTwenty()
        {
            UI.HideForScenario();

            if (HasCompletedST07)
            {
                MoveToDayTwentyOnePreparationBase();
                UnlockDanielForST07();
                CompleteST07();
                return;
            }

            if (ScenarioManager.Active is ScenarioManager scenario)
            {
                bool started = scenario.TryStartST07(
                    MoveToDayTwentyOnePreparationBase,
                    UnlockDanielForST07,
                    CompleteST07);
                if (started)
                {
                    return;
                }
            }

            MoveToDayTwentyOnePreparationBase();
            UnlockDanielForST07();
            CompleteST07();
        }

        private void MoveToDayTwentyOnePreparationBase()
        {
            State = GameState.Preparation;
            bgm.Play(BgmTrack.Shop);
            ClearBattleWorld();
            ClampBarrierHpToCurrentMax();
            UI.ShowPreparation();
            UI.SetPreparationInputEnabled(false);
        }

        private void UnlockDanielForST07()
        {
            var progress = GetOrCreateNpcProgress("daniel");
            progress.MarkEncountered();
            progress.MarkJoined();
        }

        /// <summary>
        /// Besides the unlock, finishing ST07 marks the communication repair as started.
        /// </summary>
        private void CompleteST07()
        {
            if (State != GameState.Preparation)
            {
                MoveToDayTwentyOnePreparationBase();
            }

            UnlockDanielForST07();
            CommunicationRepairStarted = true;
            HasCompletedST07 = true;
            SavePreparationCheckpoint();
            UI.SetPreparationInputEnabled(true);
        }

        /// <summary>
        /// ST08 needs no separate shop base. Its completion goes through EnterPreparation, which
        /// builds the shop and saves.
        /// </summary>
        private void StartST08AfterDayTwentyFour()
        {
            UI.HideForScenario();

            if (HasCompletedST08)
            {
                MarkCommunicationRepairCompletedForST08();
                CompleteST08();
                return;
            }

            if (ScenarioManager.Active is ScenarioManager scenario
                && scenario.TryStartST08(MarkCommunicationRepairCompletedForST08, CompleteST08))
            {
                return;
            }

            MarkCommunicationRepairCompletedForST08();
            CompleteST08();
        }

        private void MarkCommunicationRepairCompletedForST08()
        {
            CommunicationRepairStarted = true;
            CommunicationRepairCompleted = true;
        }

        /// <summary>
        /// Sets the repair flags again before marking ST08, so a scenario that skipped the first
        /// callback still leaves the repair completed.
        /// </summary>
        private void CompleteST08()
        {
            MarkCommunicationRepairCompletedForST08();
            HasCompletedST08 = true;
            EnterPreparation();
        }

        /// <summary>
        /// Saves the preparation file only once, then lets the final day's enemies start.
        /// </summary>
        private void CompleteST09AndBeginEnemies()
        {
            if (!HasCompletedST09)
            {
                HasCompletedST09 = true;
                Save.SavePreparation(this);
            }

            BeginCurrentDayEnemies();
        }

        /// <summary>
        /// Handles three save formats. Every catalog NPC gets an entry first. Version 2 or higher
        /// restores all three flags. Version 1 has no weapon flag, so weapons load as not acquired
        /// and joining implies an encounter. Anything older derives the flags from activation
        /// records.
        /// </summary>
        private void LoadNpcProgress(SaveData data)
        {
            npcProgress.Clear();
            foreach (var npc in NpcCatalog.All)
            {
                GetOrCreateNpcProgress(npc.Id);
            }

            if (data.npcProgressVersion >= 2 && data.npcProgress != null)
            {
                foreach (var save in data.npcProgress)
                {
                    if (save == null || string.IsNullOrEmpty(save.npcId))
                    {
                        continue;
                    }

                    var progress = GetOrCreateNpcProgress(save.npcId);
                    progress.Restore(save.encountered, save.weaponAcquired, save.joined);
                }

                return;
            }

            if (data.npcProgressVersion == 1 && data.npcProgress != null)
            {
                foreach (var save in data.npcProgress)
                {
                    if (save == null || string.IsNullOrEmpty(save.npcId))
                    {
                        continue;
                    }

                    var progress = GetOrCreateNpcProgress(save.npcId);
                    progress.Restore(save.encountered || save.joined, false, save.joined);
                }

                return;
            }

            foreach (var npc in NpcCatalog.All)
            {
                bool activated = false;
                if (data.npcActivations != null)
                {
                    foreach (var save in data.npcActivations)
                    {
                        if (save != null && string.Equals(save.npcId, npc.Id, StringComparison.Ordinal))
                        {
                            activated = save.activated;
                            break;
                        }
                    }
                }

                // In the oldest format, an activated NPC counts as encountered, armed and joined.
                // Otherwise it counts as encountered only once its unlock day has passed: with
                // UnlockAfterDay 5, a Day 6 save marks it encountered but not joined.
                bool encountered = activated || CurrentDay > npc.UnlockAfterDay;
                GetOrCreateNpcProgress(npc.Id).Restore(encountered, activated, activated);
            }
        }

        /// <summary>
        /// Days with no positive reward are never recorded. A day already in the set pays 0,
        /// because HashSet.Add returns false for it.
        /// </summary>
        private int AddDayClearReward(int day)
        {
            int reward = DayClearRewardCatalog.GetReward(day);
            if (reward <= 0 || !dayClearRewardGrantedDays.Add(day))
            {
                return 0;
            }

            Tokens += reward;
            Debug.Log($"Day {day} clear reward added: +{reward} tokens.");
            return reward;
        }

        /// <summary>
        /// Pays the selected rush's clear bonus on every cleared day; rushes with no positive bonus
        /// add nothing.
        /// </summary>
        private int AddRushClearBonus()
        {
            int bonus = SelectedRush.ClearBonusTokens;
            if (bonus <= 0)
            {
                return 0;
            }

            Tokens += bonus;
            Debug.Log($"Rush clear bonus added: {SelectedRush.DisplayName} +{bonus} tokens.");
            return bonus;
        }

        /// <summary>
        /// Saved days are kept only when the catalog still gives them a reward. With no saved list,
        /// each rewarding day before CurrentDay is treated as paid: CurrentDay 4 marks days 1 to 3.
        /// </summary>
        private void LoadDayClearRewardGrantedDays(int[] savedDays)
        {
            dayClearRewardGrantedDays.Clear();
            if (savedDays != null)
            {
                foreach (int day in savedDays)
                {
                    if (DayClearRewardCatalog.GetReward(day) > 0)
                    {
                        dayClearRewardGrantedDays.Add(day);
                    }
                }

                return;
            }

            // Backward compatibility: old saves stored only completed days.
            for (int day = 1; day < CurrentDay; day++)
            {
                if (DayClearRewardCatalog.GetReward(day) > 0)
                {
                    dayClearRewardGrantedDays.Add(day);
                }
            }
        }

        /// <summary>
        /// Negative parts are stored as 0, so the total shown is never reduced by a negative kill
        /// reward.
        /// </summary>
        private void SetLastDayRewardSummary(int day, int killReward, int dayClearReward, int rushReward)
        {
            LastRewardDay = day;
            LastKillRewardTokens = Mathf.Max(0, killReward);
            LastDayClearRewardTokens = Mathf.Max(0, dayClearReward);
            LastRushRewardTokens = Mathf.Max(0, rushReward);
        }

        private void ClearLastDayRewardSummary()
        {
            LastRewardDay = 0;
            LastKillRewardTokens = 0;
            LastDayClearRewardTokens = 0;
            LastRushRewardTokens = 0;
        }

        private bool TrySpendTokens(int cost)
        {
            if (Tokens < cost)
            {
                Debug.Log($"Not enough tokens. Need {cost}, have {Tokens}.");
                return false;
            }

            Tokens -= cost;
            return true;
        }

        /// <summary>
        /// Repairs raise each barrier below the target up to it and never lower one above it.
        /// Worked value: max 300 at rate 0.5 gives a target of 150; a barrier at 90 becomes 150 and
        /// one at 200 stays at 200. Live barriers are repaired as well.
        /// </summary>
        private bool TryRepairBarriersToRate(float rate, int cost)
        {
            // The check comes before spending, so tokens are not taken when no barrier would gain
            // HP.
            if (!CanRepairBarriersToRate(rate))
            {
                return false;
            }

            if (!TrySpendTokens(cost))
            {
                return false;
            }

            int repairedHp = Mathf.RoundToInt(BarrierMaxHp * Mathf.Clamp01(rate));
            EnsureSavedBarrierStates();
            for (int i = 0; i < savedBarrierStates.Length; i++)
            {
                var state = savedBarrierStates[i];
                state.currentHp = Mathf.Max(state.currentHp, repairedHp);
                state.currentHp = Mathf.Clamp(state.currentHp, 0, BarrierMaxHp);
                state.maxHp = BarrierMaxHp;
                state.isDestroyed = state.currentHp <= 0;
            }

            SyncLegacyBarrierHps();
            Barriers?.RepairAllTo(repairedHp);
            UI.ShowPreparation();
            return true;
        }

        /// <summary>
        /// True when at least one barrier is below the target. With max 300 and a full repair, any
        /// barrier under 300 makes this true.
        /// </summary>
        private bool CanRepairBarriersToRate(float rate)
        {
            int repairedHp = Mathf.RoundToInt(BarrierMaxHp * Mathf.Clamp01(rate));
            EnsureSavedBarrierStates();
            for (int i = 0; i < savedBarrierStates.Length; i++)
            {
                var state = savedBarrierStates[i];
                if (state != null && state.currentHp < repairedHp)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies live barrier HP into the carried states at day end. The entrance HP is read from
        /// the live barrier and then set again from slot 0 by the sync.
        /// </summary>
        private void CaptureBarrierState()
        {
            if (Barriers == null)
            {
                return;
            }

            if (Barriers.EntranceBarrier != null)
            {
                EntranceBarrierHp = Barriers.EntranceBarrier.CurrentHp;
            }

            savedBarrierStates = Barriers.CaptureStates();
            SyncLegacyBarrierHps();
        }

        private void CaptureCommunicationState()
        {
            if (CommunicationTarget != null)
            {
                CommunicationEquipmentHp = CommunicationTarget.CurrentHp;
            }
        }

        /// <summary>
        /// Refreshes each barrier's max, destroyed flag and clamped HP against the current
        /// BarrierMaxHp, and rebuilds the flat HP array to match.
        /// </summary>
        private void ClampBarrierHpToCurrentMax()
        {
            EnsureSavedBarrierStates();
            for (int i = 0; i < savedBarrierStates.Length; i++)
            {
                var state = savedBarrierStates[i];
                state.currentHp = Mathf.Clamp(state.currentHp, 0, BarrierMaxHp);
                state.maxHp = BarrierMaxHp;
                state.isDestroyed = state.currentHp <= 0;
            }

            SyncLegacyBarrierHps();
        }

        private int[] GetSavedBarrierHpsForCurrentDay()
        {
            return GetSavedBarrierHps();
        }

        /// <summary>
        /// Starts from full HP for the current day's barriers. With no saved array, only slot 0
        /// takes the entrance HP. Otherwise saved values fill slots in order: an expected count of
        /// 3, saved {40, 500} and max 300 give {40, 300, 300}.
        /// </summary>
        private int[] LoadBarrierHps(int[] savedHps)
        {
            int expectedCount = BarrierManager.GetExpectedBarrierCount(CurrentDay);
            int[] values = BarrierManager.BuildFullHpArray(CurrentDay, BarrierMaxHp);
            if (savedHps == null)
            {
                if (values.Length > 0)
                {
                    values[0] = Mathf.Clamp(EntranceBarrierHp, 0, BarrierMaxHp);
                }

                return values;
            }

            for (int i = 0; i < Mathf.Min(expectedCount, savedHps.Length); i++)
            {
                values[i] = Mathf.Clamp(savedHps[i], 0, BarrierMaxHp);
            }

            return values;
        }

        /// <summary>
        /// Builds a fresh state list for the current day's barriers, seeded from the flat HP array
        /// only when no states exist. Saved states are matched by barrierId. Unmatched barriers
        /// keep their template values, and saved ids the day does not have are dropped.
        /// </summary>
        private void EnsureSavedBarrierStates()
        {
            var states = BarrierManager.BuildFullStateArray(
                CurrentDay,
                BarrierMaxHp,
                savedBarrierStates == null ? savedBarrierHps : null);
            if (savedBarrierStates != null)
            {
                for (int i = 0; i < states.Length; i++)
                {
                    var saved = FindBarrierState(savedBarrierStates, states[i].barrierId);
                    if (saved != null)
                    {
                        states[i].currentHp = Mathf.Clamp(saved.currentHp, 0, BarrierMaxHp);
                        states[i].maxHp = BarrierMaxHp;
                        states[i].isDestroyed = states[i].currentHp <= 0;
                    }
                }
            }

            savedBarrierStates = states;
            SyncLegacyBarrierHps();
        }

        /// <summary>
        /// Derives the flat HP array and the entrance HP from the state list; null entries read as
        /// 0 HP, and an empty list sets the entrance HP to 0.
        /// </summary>
        private void SyncLegacyBarrierHps()
        {
            if (savedBarrierStates == null)
            {
                savedBarrierHps = Array.Empty<int>();
                EntranceBarrierHp = 0;
                return;
            }

            savedBarrierHps = new int[savedBarrierStates.Length];
            for (int i = 0; i < savedBarrierStates.Length; i++)
            {
                savedBarrierHps[i] = savedBarrierStates[i] != null
                    ? Mathf.Clamp(savedBarrierStates[i].currentHp, 0, BarrierMaxHp)
                    : 0;
            }

            EntranceBarrierHp = savedBarrierHps.Length > 0 ? savedBarrierHps[0] : 0;
        }

        /// <summary>
        /// Exact, case-sensitive id match. The first non-null match wins, and null is returned when
        /// there is no match or no list.
        /// </summary>
        private static BarrierStateSaveData FindBarrierState(BarrierStateSaveData[] states, string barrierId)
        {
            if (states == null)
            {
                return null;
            }

            foreach (var state in states)
            {
                if (state != null && string.Equals(state.barrierId, barrierId, StringComparison.Ordinal))
                {
                    return state;
                }
            }

            return null;
        }

        private static BarrierStateSaveData CopyBarrierState(BarrierStateSaveData source)
        {
            if (source == null)
            {
                return null;
            }

            return new BarrierStateSaveData
            {
                barrierId = source.barrierId,
                currentHp = source.currentHp,
                maxHp = source.maxHp,
                isDestroyed = source.isDestroyed
            };
        }

        /// <summary>
        /// The price doubles per level, from 100 to 1600. Any level outside 1..5 costs 0.
        /// </summary>
        private static int GetUpgradeCost(int level)
        {
            switch (level)
            {
                case 1: return 100;
                case 2: return 200;
                case 3: return 400;
                case 4: return 800;
                case 5: return 1600;
                default: return 0;
            }
        }

        /// <summary>
        /// The id is normalised through WeaponCatalog, so aliases of one weapon share one upgrade
        /// record.
        /// </summary>
        private WeaponUpgradeState EnsureWeaponUpgrade(string weaponId)
        {
            weaponId = WeaponCatalog.Get(weaponId).Id;
            if (!weaponUpgrades.TryGetValue(weaponId, out var state))
            {
                state = new WeaponUpgradeState(weaponId);
                weaponUpgrades.Add(weaponId, state);
            }

            return state;
        }

        /// <summary>
        /// An upgrade type outside the four handled values leaves the state unchanged.
        /// </summary>
        private static void SetWeaponUpgradeLevel(WeaponUpgradeState state, WeaponUpgradeType upgradeType, int level)
        {
            switch (upgradeType)
            {
                case WeaponUpgradeType.Damage:
                    state.damageLevel = level;
                    break;
                case WeaponUpgradeType.FireRate:
                    state.fireRateLevel = level;
                    break;
                case WeaponUpgradeType.Capacity:
                    state.capacityLevel = level;
                    break;
                case WeaponUpgradeType.Reload:
                    state.reloadLevel = level;
                    break;
            }
        }

        private void SyncLegacyHandgunDamageLevel()
        {
            HandgunDamageLevel = GetWeaponUpgradeLevel("handgun", WeaponUpgradeType.Damage);
        }

        /// <summary>
        /// Level 1 and level 2 both cost 200; from level 2 on, the cost is 100 per level, so level
        /// 10 costs 1000. Level 0 or below is free.
        /// </summary>
        private static int GetBarrierUpgradeCost(int level)
        {
            if (level <= 0) return 0;
            if (level == 1) return 200;
            return level * 100;
        }

        /// <summary>
        /// Counts level 0 as level 1 for pricing, then scales by the rate clamped to 0..1 and
        /// rounds. At level 6 (600), emergency repair costs 120.
        /// </summary>
        private int GetBarrierRepairCost(float repairRate)
        {
            return Mathf.RoundToInt(
                GetBarrierUpgradeCost(Mathf.Max(BarrierLevel, 1))
                * Mathf.Clamp01(repairRate));
        }

        /// <summary>
        /// HP grows by 50 per level up to level 3, then by 100 per level. Level 10 and every value
        /// not listed return 1000.
        /// </summary>
        private static int GetBarrierMaxHp(int level)
        {
            switch (level)
            {
                case 0: return 150;
                case 1: return 200;
                case 2: return 250;
                case 3: return 300;
                case 4: return 400;
                case 5: return 500;
                case 6: return 600;
                case 7: return 700;
                case 8: return 800;
                case 9: return 900;
                default: return 1000;
            }
        }

        /// <summary>
        /// Ignored unless paused. The flag tells the UI whether the pause was closed with Escape or
        /// through its button.
        /// </summary>
        private void ResumeGameInternal(bool cancelledByEscape)
        {
            if (State != GameState.Paused)
            {
                return;
            }

            Time.timeScale = 1f;
            State = GameState.Battle;
            UI.HidePause(cancelledByEscape);
        }

        /// <summary>
        /// Reads Escape through the Input System. It returns false when no keyboard is connected.
        /// </summary>
        private static bool WasPausePressedThisFrame()
        {
            Keyboard keyboard = Keyboard.current;
            return keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
        }

    }

    /// <summary>
    /// States that gate most public methods. Battle is the only state in which pause, game over and
    /// day completion are accepted.
    /// </summary>
    public enum GameState
    {
        Title,
        GenderSelection,
        Tutorial,
        Battle,
        Paused,
        Result,
        Story,
        GameOver,
        Preparation,
        Ending
    }

    /// <summary>
    /// ApplySaveData falls back to Male for saved values outside this enum.
    /// </summary>
    public enum PlayerGender
    {
        Male,
        Female
    }

    /// <summary>
    /// The four tracks each stop at WeaponUpgradeMaxLevel. GetWeaponUpgradeLevel and
    /// SetWeaponUpgradeLevel switch on these values.
    /// </summary>
    public enum WeaponUpgradeType
    {
        Damage,
        FireRate,
        Capacity,
        Reload
    }

    /// <summary>
    /// GetNpcFacilitySaveData lists these four values by hand, so a new value needs adding there to
    /// be saved.
    /// </summary>
    public enum NpcFacilityType
    {
        ShootingRange,
        MaintenanceBench,
        CustomWorkshop,
        TrainingRoom
    }
}
