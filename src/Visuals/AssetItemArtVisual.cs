/*
 * Declares the serializable shapes that item-art JSON maps onto: a model with parts, pivots and
 * poses, all checked by ArtModelReader.Parse. DonorVisuals strips geometry from existing renderers
 * and hides them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IncreaseHardMod.Visuals
{
    [Serializable]
    internal sealed class ArtModel
    {
        public int version;
        public int fps;
        public int frames;
        public ArtPart[] parts;
        public ArtPivot[] pivots;
    }

    [Serializable]
    internal sealed class ArtPivot
    {
        public string name;
        public Vector3 position;
    }

    [Serializable]
    internal sealed class ArtPart
    {
        public string name;
        public string texture;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
        public Color color;
        public ArtPose rest;
        /// <summary>
        /// When non-empty, samples holds exactly one pose per model frame, as Parse enforces.
        /// </summary>
        public ArtPose[] samples;
    }

    [Serializable]
    internal sealed class ArtPose
    {
        public Vector3 position;
        public Vector3 scale;
        public Quaternion rotation;
    }

    /// <summary>Empties and hides donor renderers.</summary>
    internal static class DonorVisuals
    {
        /// <summary>
        /// One empty mesh is created lazily and shared by every donor that is processed.
        /// </summary>
        private static Mesh _empty;

        /// <summary>
        /// Null donors are skipped. A MeshFilter's mesh and a skinned renderer's mesh are swapped
        /// for the empty mesh, and forceRenderingOff keeps the renderer invisible even if enabled
        /// is later set back to true.
        /// </summary>
        internal static void RemoveGeometry(IEnumerable<Renderer> donors)
        {
            if (_empty == null)
                _empty = new Mesh { name = "IHM Empty Donor Geometry" };
            foreach (var donor in donors)
            {
                if (donor == null)
                    continue;
                MeshFilter filter = donor.GetComponent<MeshFilter>();
                if (filter != null)
                    filter.sharedMesh = _empty;
                if (donor is SkinnedMeshRenderer skinned)
                    skinned.sharedMesh = _empty;
                donor.enabled = false;
                donor.forceRenderingOff = true;
            }
        }
    }
}
