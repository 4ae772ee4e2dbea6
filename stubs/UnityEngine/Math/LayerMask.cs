// Stand-in for Unity's LayerMask (UnityEngine): layer bit masks with the game's fixed layer table.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // Unity's built-in layers plus the game's layers the plug-in names, each at a stable number.
        private static readonly string[] LayerNames = BuildTable();

        private int _mask;

        /// <summary>
        /// In Unity, layer names come from the project's tag and layer settings; here they are
        /// fixed in this table, so any layer not set in it gives "" from LayerToName and -1 from
        /// NameToLayer.
        /// </summary>
        private static string[] BuildTable()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[8] = "Player";
            names[9] = "PlayerOnlyCollision";
            names[10] = "PlayerVisualsLocal";
            names[11] = "PhysGrabObject";
            names[12] = "PhysGrabObjectCart";
            names[13] = "PhysGrabObjectHinge";
            names[14] = "Enemy";
            names[15] = "RoomVolume";
            names[16] = "StaticGrabObject";
            names[17] = "CollisionCheck";
            names[18] = "Triggers";
            return names;
        }

        public int value
        {
            get => _mask;
            set => _mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask._mask = intVal;
            return mask;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? LayerNames[layer] ?? "" : "";

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < LayerNames.Length; i++)
                if (LayerNames[i] != null && LayerNames[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
