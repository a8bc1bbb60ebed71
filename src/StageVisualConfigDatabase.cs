/*
 * Loads the default StageVisualConfig from Resources on first access and caches it for later
 * calls.
 */
using UnityEngine;

namespace ZombieDefense
{
    public static class StageVisualConfigDatabase
    {
        private const string DefaultConfigResourcePath =
            "StageVisualConfigs/DefaultStageVisualConfig";

        private static StageVisualConfig cached;

        public static StageVisualConfig Default
        {
            get
            {
                // A failed load leaves the cache null, so each later access tries Resources.Load
                // again.
                if (cached == null)
                {
                    cached = Resources.Load<StageVisualConfig>(
                        DefaultConfigResourcePath);
                }

                return cached;
            }
        }
    }
}
