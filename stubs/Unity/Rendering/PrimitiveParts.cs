// Stand-in for the Unity engine: the rendering parts of GameObject.CreatePrimitive, a MeshFilter
// with the primitive's mesh and a MeshRenderer with a default material.
namespace UnityEngine
{
    public static class RenderPrimitives
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => EngineLoop.PrimitiveBuilder += AddRenderParts;

        static Material s_default;

        public static void AddRenderParts(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = s_default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
        }
    }
}
