/*
 * Serializable record of one placed stage object: its prefab resource path, parent path, transform
 * values, visibility and lock flags, and layer and sorting settings.
 */
using System;
using UnityEngine;

namespace ZombieDefense
{
    [Serializable]
    public sealed class StageObjectData
    {
        public string id;
        public string displayName;
        public string category = "Furniture";
        public string prefabResourcePath;
        public string parentPath;
        public Vector2 position;
        public float rotationZ;
        public Vector2 scale = Vector2.one;
        public bool flipX;
        public bool visible = true;
        public bool locked;
        public string layerName = "Interaction";
        public string sortingLayerName = "ObjectBack";
        public int sortingOrder;

        /// <summary>
        /// Copies every field. All of them are strings or value types, so the clone shares no
        /// mutable state with the source and can be edited on its own.
        /// </summary>
        public StageObjectData Clone()
        {
            return new StageObjectData
            {
                id = id,
                displayName = displayName,
                category = category,
                prefabResourcePath = prefabResourcePath,
                parentPath = parentPath,
                position = position,
                rotationZ = rotationZ,
                scale = scale,
                flipX = flipX,
                visible = visible,
                locked = locked,
                layerName = layerName,
                sortingLayerName = sortingLayerName,
                sortingOrder = sortingOrder
            };
        }
    }
}
