/*
 * Defines the weapon table and the player component that fires it. WeaponManager.Create attaches
 * the component, reads the equipped weapon and its upgrade levels from GameManager, and fills the
 * magazine. TryFire checks reload and cooldown, spawns one Bullet per pellet, spends a round and
 * reloads when empty, while Update ends reloads. Every stat is recomputed on each call from the
 * catalog entry, the upgrade levels and the special upgrade selected in GameManager, which counts
 * only when its WeaponId matches the equipped weapon.
 */
using UnityEngine;

namespace ZombieDefense
{
    /// <summary>
    /// Static table of all weapons keyed by string id; the constants are the ids the table entries
    /// and WeaponManager's per-weapon branches compare against.
    /// </summary>
    public static class WeaponCatalog
    {
        public const string Handgun = "handgun";
        public const string Smg = "smg";
        public const string Shotgun = "shotgun";
        public const string Assault = "assault";
        public const string Revolver = "revolver";
        public const string Contender = "contender";
        public const string LeverAction = "lever_action";
        public const string Sniper = "sniper";
        public const string Lmg = "lmg";

        /// <summary>
        /// Order here is the order exposed by All. Unset fields keep their defaults (Penetration 0,
        /// SpreadAngle 0, PelletCount 1), so only the shotgun fires several pellets without a
        /// special upgrade.
        /// </summary>
        private static readonly WeaponData[] Weapons =
        {
            new WeaponData
            {
                Id = Handgun, DisplayName = "ハンドガン", Price = 0,
                Damage = 25, MagazineSize = 8, FireInterval = 0.25f, ReloadSeconds = 1.2f,
                DamageUpgrade = 5, CapacityUpgrade = 2, FireIntervalUpgrade = 0.02f, ReloadUpgrade = 0.1f
            },
            new WeaponData
            {
                Id = Smg, DisplayName = "サブマシンガン", Price = 1200,
                Damage = 12, MagazineSize = 30, FireInterval = 0.08f, ReloadSeconds = 1.8f,
                DamageUpgrade = 2, CapacityUpgrade = 5, FireIntervalUpgrade = 0.006f, ReloadUpgrade = 0.2f
            },
            new WeaponData
            {
                Id = Shotgun, DisplayName = "ショットガン", Price = 1500,
                Damage = 18, MagazineSize = 6, FireInterval = 0.8f, ReloadSeconds = 1.8f,
                PelletCount = 8, SpreadAngle = 18f,
                DamageUpgrade = 2, CapacityUpgrade = 1, FireIntervalUpgrade = 0.08f, ReloadUpgrade = 0.1f
            },
            new WeaponData
            {
                Id = Assault, DisplayName = "アサルトライフル", Price = 2000,
                Damage = 20, MagazineSize = 30, FireInterval = 0.1f, ReloadSeconds = 2.0f,
                DamageUpgrade = 4, CapacityUpgrade = 5, FireIntervalUpgrade = 0.006f, ReloadUpgrade = 0.2f
            },
            new WeaponData
            {
                Id = Revolver, DisplayName = "リボルバー", Price = 2500,
                Damage = 45, MagazineSize = 6, FireInterval = 0.35f, ReloadSeconds = 2.2f,
                Penetration = 1,
                DamageUpgrade = 7, CapacityUpgrade = 1, FireIntervalUpgrade = 0.03f, ReloadUpgrade = 0.15f
            },
            new WeaponData
            {
                Id = Contender, DisplayName = "コンテンダー", Price = 2500,
                Damage = 180, MagazineSize = 1, FireInterval = 0.2f, ReloadSeconds = 1.4f,
                Penetration = 2,
                DamageUpgrade = 20, CapacityUpgrade = 1, FireIntervalUpgrade = 0.01f, ReloadUpgrade = 0.1f
            },
            new WeaponData
            {
                Id = LeverAction, DisplayName = "レバーアクション", Price = 3000,
                Damage = 55, MagazineSize = 8, FireInterval = 0.45f, ReloadSeconds = 2.5f,
                DamageUpgrade = 9, CapacityUpgrade = 1, FireIntervalUpgrade = 0.04f, ReloadUpgrade = 0.2f
            },
            new WeaponData
            {
                Id = Sniper, DisplayName = "スナイパーライフル", Price = 3500,
                Damage = 120, MagazineSize = 5, FireInterval = 1f, ReloadSeconds = 2.5f,
                Penetration = 2,
                DamageUpgrade = 20, CapacityUpgrade = 1, FireIntervalUpgrade = 0.08f, ReloadUpgrade = 0.2f
            },
            new WeaponData
            {
                Id = Lmg, DisplayName = "ライトマシンガン", Price = 4500,
                Damage = 18, MagazineSize = 100, FireInterval = 0.07f, ReloadSeconds = 4.5f,
                DamageUpgrade = 2, CapacityUpgrade = 20, FireIntervalUpgrade = 0.006f, ReloadUpgrade = 0.5f
            }
        };

        /// <summary>
        /// Must stay below Weapons: static field initializers run in textual order, and BuildLookup
        /// would iterate a null array if this came first.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, WeaponData> ById = BuildLookup();

        /// <summary>
        /// Exposed as a read-only list, though the WeaponData objects it holds have public writable
        /// fields.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<WeaponData> All => Weapons;

        /// <summary>
        /// Null, empty or unknown ids all fall back to the handgun entry, so callers always get a
        /// weapon; e.g. Get("rifle") returns the handgun data.
        /// </summary>
        public static WeaponData Get(string id)
        {
            return string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out WeaponData data) ? ById[Handgun] : data;
        }

        private static System.Collections.Generic.Dictionary<string, WeaponData> BuildLookup()
        {
            var lookup = new System.Collections.Generic.Dictionary<string, WeaponData>();
            foreach (WeaponData data in Weapons)
            {
                // Indexer assignment rather than Add, so a repeated id would replace the earlier
                // entry instead of throwing.
                lookup[data.Id] = data;
            }

            return lookup;
        }
    }

    /// <summary>
    /// Mutable data for one weapon: base stats plus the per-level increments that WeaponManager
    /// multiplies by upgrade levels.
    /// </summary>
    public sealed class WeaponData
    {
        public string Id;
        public string DisplayName;
        public int Price;
        public int Damage;
        public int MagazineSize;
        public float FireInterval;
        public float ReloadSeconds;
        public int Penetration;
        public float SpreadAngle;
        public int DamageUpgrade;
        public int CapacityUpgrade;
        public float FireIntervalUpgrade;
        public float ReloadUpgrade;

        /// <summary>
        /// The handgun, priced 0, is the only entry this marks as initial.
        /// </summary>
        public bool IsInitialWeapon => Price <= 0;

        /// <summary>
        /// Defaults to 1 so single-shot weapons need not set it; WeaponManager also clamps it to at
        /// least 1.
        /// </summary>
        public int PelletCount = 1;
    }

    /// <summary>
    /// プレイヤーのオブジェクトに付与して射撃する。強化値は GameManager から読む。
    /// </summary>
    public sealed class WeaponManager : MonoBehaviour
    {
        /// <summary>
        /// Speed passed to every Bullet.Create call, identical for all weapons and pellets.
        /// </summary>
        private const float BulletSpeed = 18f;

        private WeaponData weaponData;
        private WeaponUpgradeState upgradeState;
        private PlayerController player;
        private CharacterVisual visual;
        private WeaponAudioPlayer audioPlayer;
        /// <summary>次に発射できる Time.time。連射間隔のクールダウン管理に使う。</summary>
        private float nextFireTime;
        /// <summary>リロード完了予定の Time.time。</summary>
        private float reloadEndTime;

        public string CurrentWeaponName => weaponData.DisplayName;

        /// <summary>
        /// Rounds left in the magazine; set to full by Create and by Update when a reload ends.
        /// </summary>
        public int Ammo { get; private set; }

        /// <summary>
        /// Recomputed on each read, so a change of special upgrade or capacity level changes it
        /// without refilling Ammo.
        /// </summary>
        public int MagazineSize => GetCurrentMagazineSize();

        /// <summary>
        /// True from StartReload until Update sees Time.time reach reloadEndTime; TryFire refuses
        /// to shoot meanwhile.
        /// </summary>
        public bool IsReloading { get; private set; }

        /// <summary>
        /// Use this rather than a bare AddComponent: it sets the fields TryFire and the stat
        /// getters read, and it needs GameManager.Instance to exist.
        /// </summary>
        public static WeaponManager Create(Transform playerTransform)
        {
            var manager = playerTransform.gameObject.AddComponent<WeaponManager>();
            manager.weaponData = WeaponCatalog.Get(GameManager.Instance.EquippedWeaponId);
            // Upgrade state is looked up by the resolved id, so an unknown equipped id reads the
            // handgun's upgrades.
            manager.upgradeState = GameManager.Instance.GetWeaponUpgradeState(manager.weaponData.Id);
            manager.player = playerTransform.GetComponent<PlayerController>();
            manager.visual = playerTransform.GetComponent<CharacterVisual>();
            // The audio player is chosen by weapon id and later receives the PlayFire and
            // PlayReload calls.
            manager.audioPlayer = WeaponAudioPlayer.Create(playerTransform, manager.weaponData.Id);
            if (manager.visual != null)
            {
                manager.visual.SetWeapon(manager.weaponData.Id);
            }

            // Starts full at the size with upgrades and special applied, e.g. a handgun at
            // capacity level 2 starts with 8 + 2*2 = 12 rounds.
            manager.Ammo = manager.MagazineSize;
            return manager;
        }

        private void Update()
        {
            // Reload completion is polled here, not scheduled; the magazine refills to the size
            // current at that moment.
            if (IsReloading && Time.time >= reloadEndTime)
            {
                IsReloading = false;
                Ammo = MagazineSize;
            }
        }

        /// <summary>
        /// Returns false without firing while reloading, cooling down or empty; an empty magazine
        /// also starts the reload here. The target only sets the aim direction.
        /// </summary>
        public bool TryFire(Vector3 targetWorldPosition)
        {
            if (IsReloading || Time.time < nextFireTime)
            {
                return false;
            }

            if (Ammo <= 0)
            {
                StartReload();
                return false;
            }

            // Muzzle position prefers CharacterVisual, then PlayerController, then the object's
            // own position.
            Vector3 origin = visual != null
                ? visual.MuzzleWorldPosition
                : player != null
                    ? player.MuzzleWorldPosition
                    : transform.position;
            Vector3 direction = targetWorldPosition - origin;
            // Aim is flattened to the XY plane, matching the Z-axis rotation used to fan pellets.
            direction.z = 0f;
            // A target within 0.1 units of the muzzle (squared length below 0.01) gives no usable
            // direction, so the muzzle or object facing replaces it before normalizing.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = visual != null ? visual.MuzzleWorldDirection : transform.right;
            }

            FireProjectiles(origin, direction.normalized);
            audioPlayer.PlayFire();
            if (visual != null)
            {
                visual.PlayShootRecoil();
            }

            // One round is spent per trigger pull regardless of pellet count, so an 8-pellet
            // shotgun blast uses one shell.
            Ammo -= 1;
            // Cooldown counts from this shot, e.g. a handgun at fire-rate level 3 waits 0.25 -
            // 3*0.02 = 0.19 seconds.
            nextFireTime = Time.time + GetCurrentFireInterval();
            // Reload starts on the last round instead of waiting for the next trigger pull.
            if (Ammo <= 0)
            {
                StartReload();
            }

            return true;
        }

        /// <summary>
        /// The duration is read once, so upgrades changed mid-reload do not move its end time; the
        /// audio gets the same duration.
        /// </summary>
        private void StartReload()
        {
            float seconds = GetCurrentReloadSeconds();
            IsReloading = true;
            reloadEndTime = Time.time + seconds;
            audioPlayer.PlayReload(seconds);
        }

        /// <summary>
        /// Pellets are fanned evenly across the spread, centred on the aim direction.
        /// </summary>
        private void FireProjectiles(Vector3 origin, Vector3 direction)
        {
            int pellets = GetCurrentPelletCount();
            float spread = GetCurrentSpreadAngle();
            // Example: the base shotgun has 8 pellets over 18 degrees, so angles run from -9 in
            // steps of 18/7 ≈ 2.57 up to +9; a single pellet goes straight with step 0, avoiding a
            // division by zero.
            float startAngle = pellets == 1 ? 0f : -spread * 0.5f;
            float step = pellets <= 1 ? 0f : spread / (pellets - 1);
            int damage = GetCurrentDamage();
            for (int i = 0; i < pellets; i++)
            {
                float angle = startAngle + step * i;
                Vector3 pelletDirection = Quaternion.Euler(0f, 0f, angle) * direction;
                // Each pellet receives the full per-shot damage and penetration, so total damage
                // grows with pellet count.
                Bullet.Create(origin, pelletDirection.normalized, damage, BulletSpeed, GetCurrentPenetration(), GetCurrentDamageDecayMultiplier(), AppliesBurn());
            }
        }

        /// <summary>
        /// Base damage plus damage level times DamageUpgrade, then the active special adds to it or
        /// replaces it with a fixed value; e.g. a revolver at level 2 deals 45 + 2*7 = 59, or 99
        /// with revolver_magnum, while shotgun_slug always deals 350.
        /// </summary>
        private int GetCurrentDamage()
        {
            int damage = weaponData.Damage + upgradeState.damageLevel * weaponData.DamageUpgrade;
            return CurrentApplicableSpecialId() switch
            {
                "handgun_head_hunter" => damage + 25,
                "shotgun_slug" => 350,
                "assault_dmr" => damage + 40,
                "revolver_magnum" => damage + 40,
                "contender_elephant" => 1120,
                "sniper_anti_material" => 400,
                "sniper_piercing" => 200,
                _ => damage
            };
        }

        /// <summary>
        /// contender_double_barrel fixes the magazine at 2; revolver and contender ignore capacity
        /// levels, which raise their penetration instead; the sniper gains rounds in steps; other
        /// weapons add CapacityUpgrade per level and then a special bonus.
        /// </summary>
        private int GetCurrentMagazineSize()
        {
            if (CurrentApplicableSpecialId() == "contender_double_barrel")
            {
                return 2;
            }

            if (weaponData.Id == WeaponCatalog.Revolver || weaponData.Id == WeaponCatalog.Contender)
            {
                return weaponData.MagazineSize;
            }

            if (weaponData.Id == WeaponCatalog.Sniper)
            {
                return weaponData.MagazineSize + SniperCapacityBonus(upgradeState.capacityLevel);
            }

            // Example: an SMG at capacity level 2 holds 30 + 2*5 = 40, or 90 with smg_drum.
            int baseSize = weaponData.MagazineSize + upgradeState.capacityLevel * weaponData.CapacityUpgrade;
            return CurrentApplicableSpecialId() switch
            {
                "smg_drum" => baseSize + 50,
                "assault_tactical" => baseSize + 20,
                "contender_double_barrel" => 2,
                "lever_double_shot" => baseSize + 4,
                "lmg_belt" => baseSize + 150,
                _ => baseSize
            };
        }

        private int GetCurrentPenetration()
        {
            if (weaponData.Id == WeaponCatalog.Revolver || weaponData.Id == WeaponCatalog.Contender)
            {
                // Each capacity level adds one penetration here; e.g. a revolver at level 3 gets 1
                // + 3 = 4, or 6 with revolver_magnum, and contender_elephant sets a flat 10.
                int capacityPenetration = weaponData.Penetration + upgradeState.capacityLevel;
                return CurrentApplicableSpecialId() switch
                {
                    "revolver_magnum" => capacityPenetration + 2,
                    "contender_elephant" => 10,
                    _ => capacityPenetration
                };
            }

            if (weaponData.Id == WeaponCatalog.Sniper)
            {
                // Base 2 grows to 4 at capacity level 2 and 6 at level 4, plus 6 more with
                // sniper_piercing.
                int penetration = weaponData.Penetration + SniperPenetrationBonus(upgradeState.capacityLevel);
                return CurrentApplicableSpecialId() == "sniper_piercing"
                    ? penetration + 6
                    : penetration;
            }

            // Other weapons gain no penetration from upgrade levels, only from their base value
            // and the matching special.
            int basePenetration = weaponData.Penetration;
            return CurrentApplicableSpecialId() switch
            {
                "handgun_head_hunter" => basePenetration + 2,
                "shotgun_slug" => basePenetration + 4,
                "assault_dmr" => basePenetration + 2,
                "revolver_magnum" => basePenetration + 2,
                "contender_elephant" => 10,
                "sniper_piercing" => basePenetration + 6,
                _ => basePenetration
            };
        }

        private float GetCurrentFireInterval()
        {
            // Each fire-rate level shortens the interval; specials then set a fixed interval or,
            // for lever_cowboy, scale the upgraded one by 0.7.
            float fireInterval = weaponData.FireInterval - upgradeState.fireRateLevel * weaponData.FireIntervalUpgrade;
            switch (CurrentApplicableSpecialId())
            {
                case "smg_suppressive":
                    fireInterval = 0.035f;
                    break;
                case "assault_dmr":
                    fireInterval = 0.18f;
                    break;
                case "revolver_fanning":
                    fireInterval = 0.12f;
                    break;
                case "lever_cowboy":
                    fireInterval *= 0.7f;
                    break;
                case "lmg_overdrive":
                    fireInterval = 0.025f;
                    break;
            }

            // A floor of 0.025 seconds keeps the interval positive however many levels are bought;
            // e.g. an SMG at level 10 computes 0.08 - 0.06 = 0.02, raised to 0.025.
            return Mathf.Max(0.025f, fireInterval);
        }

        private float GetCurrentReloadSeconds()
        {
            // Reload shrinks by ReloadUpgrade per level, then specials add to, subtract from,
            // scale or replace it.
            float reload = weaponData.ReloadSeconds - upgradeState.reloadLevel * weaponData.ReloadUpgrade;
            switch (CurrentApplicableSpecialId())
            {
                case "handgun_dual":
                    reload *= 1.5f;
                    break;
                case "smg_drum":
                    reload += 0.4f;
                    break;
                case "assault_tactical":
                    reload -= 0.3f;
                    break;
                case "revolver_magnum":
                    reload += 0.5f;
                    break;
                case "contender_elephant":
                    reload = 1.1f;
                    break;
                case "contender_double_barrel":
                    reload *= 1.5f;
                    break;
                case "lever_cowboy":
                    reload *= 0.7f;
                    break;
                case "lmg_belt":
                    reload += 1f;
                    break;
            }

            // Never below 0.25 seconds; e.g. an LMG at reload level 10 computes 4.5 - 5.0 = -0.5,
            // raised to 0.25.
            return Mathf.Max(0.25f, reload);
        }

        private float GetCurrentDamageDecayMultiplier()
        {
            return 1f;
        }

        /// <summary>
        /// Flag passed to every Bullet; true only when shotgun_dragon applies to the equipped
        /// shotgun.
        /// </summary>
        private bool AppliesBurn()
        {
            return CurrentApplicableSpecialId() == "shotgun_dragon";
        }

        /// <summary>
        /// Queried fresh by every stat getter, so a changed selection applies from the next shot; a
        /// null special or one for another weapon yields an empty string, which no case matches, so
        /// base stats apply.
        /// </summary>
        private string CurrentApplicableSpecialId()
        {
            SpecialUpgradeData special = SpecialUpgradeCatalog.Get(GameManager.Instance.SelectedSpecialUpgradeId);
            return special == null || special.WeaponId != weaponData.Id ? "" : special.Id;
        }

        /// <summary>
        /// Specials can override the pellet count; otherwise the catalog value is used, never below
        /// 1, so FireProjectiles always spawns at least one bullet.
        /// </summary>
        private int GetCurrentPelletCount()
        {
            return CurrentApplicableSpecialId() switch
            {
                "handgun_dual" => 2,
                "shotgun_slug" => 1,
                "shotgun_dragon" => 12,
                "lever_double_shot" => 2,
                _ => Mathf.Max(1, weaponData.PelletCount)
            };
        }

        /// <summary>
        /// Spread matters only with several pellets; handgun_dual and lever_double_shot fire two
        /// bullets 5 and 4 degrees apart.
        /// </summary>
        private float GetCurrentSpreadAngle()
        {
            return CurrentApplicableSpecialId() switch
            {
                "handgun_dual" => 5f,
                "shotgun_slug" => 0f,
                "lever_double_shot" => 4f,
                _ => weaponData.SpreadAngle
            };
        }

        /// <summary>
        /// One extra round at each of levels 1, 3 and 5: levels 1-2 give +1, 3-4 give +2, 5 and
        /// above +3.
        /// </summary>
        private static int SniperCapacityBonus(int level)
        {
            int bonus = 0;
            if (level >= 1)
            {
                bonus++;
            }

            if (level >= 3)
            {
                bonus++;
            }

            if (level >= 5)
            {
                bonus++;
            }

            return bonus;
        }

        /// <summary>
        /// Adds 2 at level 2 and another 2 at level 4; higher levels add nothing more.
        /// </summary>
        private static int SniperPenetrationBonus(int level)
        {
            int bonus = 0;
            if (level >= 2)
            {
                bonus += 2;
            }

            if (level >= 4)
            {
                bonus += 2;
            }

            return bonus;
        }
    }

    /// <summary>
    /// Per-weapon upgrade levels, marked serializable so Unity can store it; every level starts at
    /// 0.
    /// </summary>
    [System.Serializable]
    public sealed class WeaponUpgradeState
    {
        public string weaponId;
        public int damageLevel;
        public int fireRateLevel;
        public int capacityLevel;
        public int reloadLevel;

        public WeaponUpgradeState(string weaponId)
        {
            this.weaponId = weaponId;
        }
    }
}
