/*
 * Top-level object of the layout JSON file: the list of stage layouts.
 */
using System.Collections.Generic;

namespace ZombieDefense
{
    public sealed class StageLayoutSaveData
    {
        public List<StageLayoutData> stages = new List<StageLayoutData>();
    }
}
