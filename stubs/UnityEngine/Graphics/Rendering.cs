// Stand-in for Unity's rendering enums and helpers (UnityEngine.Rendering): settings kept, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }

    public enum CullMode { Off, Front, Back }

    public enum IndexFormat { UInt16, UInt32 }

    // A list of drawing commands; the commands are kept by name only, nothing is drawn.
    public class CommandBuffer : IDisposable
    {
        private readonly List<string> _commands = new List<string>();

        public string name { get; set; } = "";

        public void SetRenderTarget(RenderTexture rt) => _commands.Add("SetRenderTarget");
        public void SetViewport(Rect pixelRect) => _commands.Add("SetViewport");
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => _commands.Add("ClearRenderTarget");
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => _commands.Add("SetViewProjectionMatrices");
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => _commands.Add("DrawRenderer");
        public void Clear() => _commands.Clear();
        public void Release() => _commands.Clear();
        public void Dispose() => Release();
    }

    // A GPU readback request: answers at once from the render texture's kept pixels.
    public struct AsyncGPUReadbackRequest
    {
        private Color32[] _data;
        private bool _hasError;

        internal AsyncGPUReadbackRequest(Color32[] data, bool hasError)
        {
            _data = data;
            _hasError = hasError;
        }

        public bool hasError => _hasError;

        /// <summary>
        /// Unity's GetData accepts any struct type that fits the data. This stub throws for
        /// anything other than Color32 and ignores layer.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (typeof(T) != typeof(Color32))
            {
                throw new InvalidOperationException("Only Color32 readbacks are kept.");
            }
            return new Unity.Collections.NativeArray<T>((T[])(object)(_data ?? new Color32[0]));
        }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// Unity finishes the request on a later frame and converts the data to dstFormat at the
        /// given mip. Here the callback runs before Request returns, and mipIndex and dstFormat are
        /// ignored.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            Color32[] data = src is RenderTexture rt ? rt.ReadPixels32() : src is Texture2D t ? t.GetPixels32() : null;
            var request = new AsyncGPUReadbackRequest(data, data == null);
            callback?.Invoke(request);
            return request;
        }
    }
}

namespace Unity.Collections
{
    // Stand-in for Unity's NativeArray (Unity.Collections): a plain managed array.
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;

        public NativeArray(T[] array)
        {
            _items = array;
        }

        public int Length => _items?.Length ?? 0;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public T[] ToArray() => (T[])_items.Clone();
    }
}
