// Stand-in for Unity's Graphics and GL (UnityEngine): nothing is drawn, so commands are accepted and dropped.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    public static class GL
    {
        // The stand-in renders in OpenGL's convention, where the GPU matrix is the projection itself.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
