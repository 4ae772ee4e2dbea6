using UnityEngine;

namespace IncreaseHardMod
{
    /// <summary>
    /// Marks an object with the game's physical-grab tag.
    /// </summary>
    internal static class GrabSurface
    {
        internal const string Tag = "Phys Grab Object";

        /// <summary>
        /// Sets the grab tag; a failing tag setter is ignored.
        /// </summary>
        internal static GameObject Mark(GameObject obj)
        {
            if (obj == null) return obj;
            // A tag missing from the game's tag list makes the setter throw; the object is then
            // returned untagged.
            try { obj.tag = Tag; }
            catch (UnityEngine.UnityException) { }
            return obj;
        }
    }
}
