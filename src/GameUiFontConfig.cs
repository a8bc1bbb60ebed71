/*
 * Keeps the UI font assets in one asset that Load reads from the Resources folder at
 * UI/GameUiFontConfig.
 */
using TMPro;
using UnityEngine;

namespace ZombieDefense
{
    [CreateAssetMenu(
        fileName = "GameUiFontConfig",
        menuName = "Zombie Defense/UI Font Config")]
    public sealed class GameUiFontConfig : ScriptableObject
    {
        public static GameUiFontConfig Load()
        {
            return Resources.Load<GameUiFontConfig>("UI/GameUiFontConfig");
        }

        public TMP_FontAsset japaneseTmpFont;
        public Font developmentGuiFont;
    }
}
