/*
 * Stores game progress as JSON in two files in Unity's persistent data folder: a preparation save
 * and a retry snapshot. Both are built the same way: BuildSaveData copies a GameManager's state
 * into a SaveData object, which JsonUtility writes out whole. Loading goes through
 * TryLoadSaveData, which logs the outcome, and TryReadSaveData, which turns any read or parse
 * error into a false result. HasAnySave and HasContinueSave only probe the files, and they read
 * and parse each file they check on every access.
 */
using System;
using System.IO;
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Upgrade levels for one weapon, stored as an element of SaveData.weaponUpgrades.
    /// </summary>
    [Serializable]
    public sealed class WeaponUpgradeSaveData
    {
        public string weaponId;
        public int damageLevel;
        public int fireRateLevel;
        public int capacityLevel;
        public int reloadLevel;
    }

    [Serializable]
    public sealed class BarrierStateSaveData
    {
        public string barrierId;
        public int currentHp;
        public int maxHp;
        public bool isDestroyed;
    }

    /// <summary>
    /// Field initializers give a new SaveData its starting values: day 1, the handgun as the only
    /// owned and equipped weapon, 150 barrier HP and no rush.
    /// </summary>
    [Serializable]
    public sealed class SaveData
    {
        public PlayerGender playerGender;
        public int currentDay = 1;
        public int tokens;
        public int handgunDamageLevel;
        public WeaponUpgradeSaveData[] weaponUpgrades;
        public bool smgOwned;
        public string equippedWeaponId = "handgun";
        public string[] ownedWeaponIds = new string[] { "handgun" };
        public bool specialUpgradeUsed;
        public string selectedSpecialUpgradeId = "";
        public int barrierLevel;
        public int entranceBarrierHp = 150;
        public int finalBarrierHp = 150;
        public BarrierStateSaveData[] barrierStates;
        public int[] barrierCurrentHps;
        public string selectedRushId = RushCatalog.None;
        public int communicationLevel;
        public int communicationEquipmentHp;
        public int[] dayClearRewardGrantedDays;
        public bool hasCompletedST01;
        public bool hasCompletedST02;
        public bool hasCompletedST03;
        public bool hasCompletedST04;
        public bool hasCompletedST05;
        public bool hasCompletedST06;
        public bool hasCompletedST07;
        public bool communicationRepairStarted;
        public bool hasCompletedST08;
        public bool communicationRepairCompleted;
        public bool hasCompletedST09;
        public bool gameCleared;
        /// <summary>
        /// A const, so JsonUtility does not store it. BuildSaveData copies its value into
        /// npcProgressVersion, so each file records the NPC progress format it was written with.
        /// </summary>
        public const int CurrentNpcProgressVersion = 2;
        public int npcProgressVersion;
        public NpcProgressSaveData[] npcProgress;
        public NpcActivationSaveData[] npcActivations;
        public NpcFacilitySaveData[] npcFacilities;
    }

    public sealed class SaveManager : MonoBehaviour
    {
        private const string SaveFileName = "zombie_defense_demo_preparation_save.json";
        private const string RetrySnapshotFileName = "zombie_defense_demo_retry_snapshot.json";

        private string SavePath
        {
            get
            {
                return Path.Combine(Application.persistentDataPath, SaveFileName);
            }
        }

        private string RetrySnapshotPath
        {
            get
            {
                return Path.Combine(Application.persistentDataPath, RetrySnapshotFileName);
            }
        }

        /// <summary>
        /// True when either file exists and parses into a SaveData; a file that fails to parse
        /// counts as absent.
        /// </summary>
        public bool HasAnySave
        {
            get
            {
                SaveData ignored;
                return TryReadSaveData(RetrySnapshotPath, out ignored) || TryReadSaveData(SavePath, out ignored);
            }
        }

        /// <summary>
        /// A cleared game never offers continue. Once the preparation save is past day 5, only a
        /// readable retry snapshot allows it. At day 5 or earlier either file is enough, and with
        /// no readable preparation save the snapshot alone decides. Example: a preparation save at
        /// day 6 with no snapshot gives false; at day 3 it gives true.
        /// </summary>
        public bool HasContinueSave
        {
            get
            {
                SaveData preparation;
                bool hasPreparation = TryReadSaveData(SavePath, out preparation);
                if (hasPreparation && preparation.gameCleared)
                {
                    return false;
                }

                SaveData retry;
                if (hasPreparation && preparation.currentDay > 5)
                {
                    return TryReadSaveData(RetrySnapshotPath, out retry);
                }

                return TryReadSaveData(RetrySnapshotPath, out retry) || hasPreparation;
            }
        }

        public void SavePreparation(GameManager game)
        {
            SaveData data = BuildSaveData(game);

            // Overwrites any earlier preparation save.
            WriteSaveData(SavePath, data, "Preparation autosaved");
        }

        public void SaveRetrySnapshot(GameManager game)
        {
            SaveData data = BuildSaveData(game);

            WriteSaveData(RetrySnapshotPath, data, "Retry snapshot saved");
        }

        /// <summary>
        /// Logs a warning when the preparation file is missing; the retry variant stays silent in
        /// that case.
        /// </summary>
        public bool TryLoadPreparation(out SaveData data)
        {
            return TryLoadSaveData(SavePath, "Preparation save", true, out data);
        }

        public bool TryLoadRetrySnapshot(out SaveData data)
        {
            return TryLoadSaveData(RetrySnapshotPath, "Retry snapshot", false, out data);
        }

        /// <summary>
        /// Copies the game's current state field by field. finalBarrierHp is written as 0 rather
        /// than read from the game, and npcProgressVersion is stamped with the current format
        /// version.
        /// </summary>
        private static SaveData BuildSaveData(GameManager game)
        {
            return new SaveData
            {
                currentDay = game.CurrentDay,
                playerGender = game.SelectedPlayerGender,
                tokens = game.Tokens,
                handgunDamageLevel = game.HandgunDamageLevel,
                weaponUpgrades = game.GetWeaponUpgradeSaveData(),
                smgOwned = game.SmgOwned,
                equippedWeaponId = game.EquippedWeaponId,
                ownedWeaponIds = game.GetOwnedWeaponIds(),
                specialUpgradeUsed = game.SpecialUpgradeUsed,
                selectedSpecialUpgradeId = game.SelectedSpecialUpgradeId,
                barrierLevel = game.BarrierLevel,
                entranceBarrierHp = game.EntranceBarrierHp,
                finalBarrierHp = 0,
                barrierStates = game.GetSavedBarrierStates(),
                barrierCurrentHps = game.GetSavedBarrierHps(),
                selectedRushId = game.SelectedRushId,
                communicationLevel = game.CommunicationLevel,
                communicationEquipmentHp = game.CommunicationEquipmentHp,
                dayClearRewardGrantedDays = game.GetDayClearRewardGrantedDays(),
                hasCompletedST01 = game.HasCompletedST01,
                hasCompletedST02 = game.HasCompletedST02,
                hasCompletedST03 = game.HasCompletedST03,
                hasCompletedST04 = game.HasCompletedST04,
                hasCompletedST05 = game.HasCompletedST05,
                hasCompletedST06 = game.HasCompletedST06,
                hasCompletedST07 = game.HasCompletedST07,
                communicationRepairStarted = game.CommunicationRepairStarted,
                hasCompletedST08 = game.HasCompletedST08,
                communicationRepairCompleted = game.CommunicationRepairCompleted,
                hasCompletedST09 = game.HasCompletedST09,
                gameCleared = game.GameCleared,
                npcProgressVersion = SaveData.CurrentNpcProgressVersion,
                npcProgress = game.GetNpcProgressSaveData(),
                npcActivations = game.GetNpcActivationSaveData(),
                npcFacilities = game.GetNpcFacilitySaveData()
            };
        }

        /// <summary>
        /// Passing true to JsonUtility.ToJson writes indented JSON. File.WriteAllText replaces the
        /// whole file, and IO exceptions are not caught here, so they reach the caller of the save
        /// method.
        /// </summary>
        private static void WriteSaveData(string path, SaveData data, string logPrefix)
        {
            string json = JsonUtility.ToJson(data, true);
            File.WriteAllText(path, json);
            Debug.Log(logPrefix + ": " + path);
        }

        /// <summary>
        /// Treats a missing file and an unparseable file differently: a missing file warns only
        /// when warnIfMissing is set, while a file that cannot be parsed always warns. data stays
        /// null on either failure.
        /// </summary>
        private static bool TryLoadSaveData(string path, string displayName, bool warnIfMissing, out SaveData data)
        {
            data = null;

            if (!File.Exists(path))
            {
                if (warnIfMissing)
                {
                    Debug.LogWarning(displayName + " not found: " + path);
                }
                return false;
            }

            if (!TryReadSaveData(path, out data))
            {
                Debug.LogWarning("Failed to parse " + displayName.ToLowerInvariant() + ": " + path);
                return false;
            }

            Debug.Log(displayName + " loaded: " + path);
            return true;
        }

        /// <summary>
        /// Any exception while reading or parsing, and any JSON that yields null, gives false with
        /// data left null.
        /// </summary>
        private static bool TryReadSaveData(string path, out SaveData data)
        {
            data = null;

            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                string json = File.ReadAllText(path);
                data = JsonUtility.FromJson<SaveData>(json);
                return data != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
