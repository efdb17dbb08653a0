/*
 * Assigns ids to the meshes, textures, materials, actor definitions and light definitions seen
 * while recording a QA replay, and queues each new one for a QaReplayWriter. Catalogued assets
 * resolve to a catalog key, readable meshes are copied and deduplicated by a content hash, and
 * materials are serialized to JSON and deduplicated by that text. A material that shares shader
 * and source asset with an earlier one is stored as a delta against that first one. Short
 * time-limited caches avoid re-copying meshes and re-reading materials every frame. Flush sends
 * queued resources before any definitions, and the Ready checks let callers wait until what they
 * reference has been written.
 */
#nullable enable annotations
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Project.Core.Scripts.QA.Replay
{
    public sealed class QaReplayAssets : IDisposable
    {
        public static Func<MeshRenderer, ReplayMesh>? EditorBatchCapture;
        private readonly QaReplayWriter writer;
        private readonly QaReplayCatalog? catalog;
        /// <summary>
        /// Per-object key cache, including null results, so a miss is not looked up again in the
        /// catalog.
        /// </summary>
        private readonly Dictionary<UnityEngine.Object, string> keys = new();
        private readonly Dictionary<string, string> materials = new();
        /// <summary>
        /// Keyed by "shader|asset": the id and per-property JSON of the first material written for
        /// that pair, used as the base for later deltas.
        /// </summary>
        private readonly Dictionary<string, (string key, Dictionary<string,string> properties)> roots = new();
        private readonly Dictionary<Material, MaterialCache> materialCache = new();
        private readonly Dictionary<Mesh, MeshCache> meshCache = new();
        private sealed class MeshCache { public int vertices, subMeshes; public Bounds bounds; public string key = null!; public float checkedAt; }
        private sealed class MaterialCache { public string key = null!; public float checkedAt; }
        /// <summary>
        /// Mesh content hash to its "mesh:N" id, so identical geometry from different Mesh objects
        /// is queued once.
        /// </summary>
        private readonly Dictionary<ulong, string> geometry = new();
        private readonly Dictionary<string, int> defs = new();
        private readonly Dictionary<string, int> lightDefs = new();
        /// <summary>
        /// Resources with an id but not yet accepted by the writer; Ready reports false for these
        /// keys.
        /// </summary>
        private readonly Dictionary<string, ReplayResource> pending = new();
        private readonly Dictionary<int, ReplayActorDef> pendingDefs = new();
        private readonly Dictionary<int, ReplayLightDef> pendingLights = new();
        /// <summary>
        /// Names of meshes and textures that could not be captured, prefixed with their kind.
        /// </summary>
        public readonly HashSet<string> Missing = new();
        public long Resources { get; private set; }
        /// <summary>
        /// sequence numbers both meshes and materials, so "mesh:" and "material:" ids never share a
        /// number; defSequence likewise serves actor and light definitions.
        /// </summary>
        private int sequence, defSequence;
        private readonly Dictionary<Shader, (int id, ShaderPropertyType type)[]> shaderProperties = new();
        private readonly Dictionary<ulong, string> blockKeys = new();
        /// <summary>
        /// Scratch block reused by BlockHash and overwritten on each slot it reads.
        /// </summary>
        private readonly MaterialPropertyBlock probe = new();

        public QaReplayAssets(QaReplayWriter writer)
        {
            this.writer = writer;
            catalog = UnityEngine.Resources.Load<QaReplayCatalog>("QaReplayCatalog");
        }

        public string? Asset(UnityEngine.Object? asset)
        {
            if (asset == null) return null;
            if (!keys.TryGetValue(asset, out var key))
                keys[asset] = key = QaReplayCatalog.EditorKey(asset) ?? catalog?.Key(asset)!;
            return key;
        }

        /// <summary>
        /// changing skips both the catalog lookup and the mesh cache, forcing a fresh copy each
        /// call, for meshes whose data is edited at runtime.
        /// </summary>
        public string? Mesh(Mesh? mesh, bool changing = false)
        {
            if (mesh == null || mesh.vertexCount == 0) return null;
            if (!changing)
            {
                var catalogued = Asset(mesh);
                if (catalogued != null) return catalogued;
            }
            // Non-readable meshes have no CPU-side data to copy, so they are reported and given no
            // id.
            if (!mesh.isReadable) { Missing.Add("Mesh: " + mesh.name); return null; }
            var checkedAt = Time.realtimeSinceStartup;
            // A cache hit needs equal vertex count, submesh count and bounds, and a full copy less
            // than one second ago, e.g. copied at 10.0s and asked again at 10.6s returns the
            // cached key, while at 11.2s the mesh is copied and hashed again, though an unchanged
            // result still maps to the same id through Geometry.
            if (!changing && meshCache.TryGetValue(mesh, out var cached) && cached.vertices == mesh.vertexCount
                && cached.subMeshes == mesh.subMeshCount && cached.bounds == mesh.bounds && checkedAt - cached.checkedAt < 1f)
                return cached.key;
            var copy = Copy(mesh);
            var key = Geometry(copy);
            if (!changing) meshCache[mesh] = new MeshCache { vertices = mesh.vertexCount, subMeshes = mesh.subMeshCount, bounds = mesh.bounds, key = key, checkedAt = checkedAt };
            return key;
        }

        public string? Geometry(ReplayMesh? mesh)
        {
            if (mesh == null || mesh.vertices.Length == 0) return null;
            // Identical content gives the same hash and thus the existing id, without queuing a
            // second resource.
            var hash = Hash(mesh);
            if (geometry.TryGetValue(hash, out var existing)) return existing;
            var id = "mesh:" + ++sequence;
            geometry[hash] = id;
            pending[id] = new ReplayResource { id = id, mesh = mesh };
            return id;
        }

        /// <summary>
        /// Only catalogued textures get a key; texture pixels are never copied.
        /// </summary>
        public string? Texture(Texture? texture)
        {
            if (texture == null) return null;
            var catalogued = Asset(texture);
            if (catalogued != null) return catalogued;
            Missing.Add("Texture: " + texture.name);
            return null;
        }

        /// <summary>
        /// Returns the plain material key when there is no block, or when the block sets none of
        /// the shader's properties or BlockFloats; otherwise a key for the material with the block
        /// applied, cached by a hash of the block's values.
        /// </summary>
        public string? Material(Material? material, MaterialPropertyBlock? block = null)
        {
            if (material == null) return null;
            var normal = Full(material, null);
            if (block == null || block.isEmpty) return normal;
            // The property id and type list is built once per shader and shared with BlockHash.
            if (!shaderProperties.TryGetValue(material.shader, out var properties))
            {
                Shader shader = material.shader;
                shaderProperties[shader] = properties = Enumerable.Range(0, shader.GetPropertyCount())
                    .Select(i => (Shader.PropertyToID(shader.GetPropertyName(i)), shader.GetPropertyType(i))).ToArray();
            }
            // Multiply-xor (FNV-1a style) hash over the plain key's characters, so the same block
            // on two materials gives two hashes.
            ulong hash = 14695981039346656037UL;
            void Mix(int v) { hash ^= (uint)v; hash *= 1099511628211UL; }
            bool changed = false;
            foreach (var ch in normal) Mix(ch);
            for (int i = 0; i < properties.Length; i++)
            {
                var (id, type) = properties[i];
                // The property index, not its id, is mixed in, followed by the value bits for its
                // type.
                if (!block.HasProperty(id)) continue;
                changed = true; Mix(i);
                switch (type)
                {
                    case ShaderPropertyType.Color: var color = block.GetColor(id); Mix(BitConverter.SingleToInt32Bits(color.r)); Mix(BitConverter.SingleToInt32Bits(color.g)); Mix(BitConverter.SingleToInt32Bits(color.b)); Mix(BitConverter.SingleToInt32Bits(color.a)); break;
                    case ShaderPropertyType.Vector: var vector = block.GetVector(id); Mix(BitConverter.SingleToInt32Bits(vector.x)); Mix(BitConverter.SingleToInt32Bits(vector.y)); Mix(BitConverter.SingleToInt32Bits(vector.z)); Mix(BitConverter.SingleToInt32Bits(vector.w)); break;
                    // Textures are hashed by object hash code, so swapping to a different texture
                    // object changes the key.
                    case ShaderPropertyType.Texture: var texture = block.GetTexture(id); Mix(texture != null ? texture.GetHashCode() : 0); break;
                    case ShaderPropertyType.Int: Mix(block.GetInt(id)); break;
                    default: Mix(BitConverter.SingleToInt32Bits(block.GetFloat(id))); break;
                }
            }
            // BlockFloats are rounded to two decimals first, e.g. 0.4321 and 0.4349 both hash as
            // 0.43 and reuse one key.
            foreach (string name in QaReplayGlobals.BlockFloats) if (block.HasFloat(name)) { changed = true; Mix(name.GetHashCode()); Mix(BitConverter.SingleToInt32Bits((float)System.Math.Round(block.GetFloat(name), 2))); }
            if (!changed) return normal;
            if (blockKeys.TryGetValue(hash, out var blocked)) return blocked;
            // On a miss, Full serializes the material with the block values, and the result is
            // stored under this hash.
            blockKeys[hash] = normal = Full(material, block);
            return normal;
        }

        /// <summary>
        /// Rounds in place and returns the same array.
        /// </summary>
        private static float[] Round(float[] v, int digits) { for (int i = 0; i < v.Length; i++) v[i] = (float)System.Math.Round(v[i], digits); return v; }

        /// <summary>
        /// Hashes every non-empty property block on the renderer, renderer-wide and per material
        /// slot, into one value that changes when a block value moves by at least about 0.005.
        /// </summary>
        public ulong BlockHash(Renderer renderer)
        {
            ulong hash = 1469598103934665603UL;
            var materials = renderer.sharedMaterials;
            // Slot -1 reads the renderer-wide block and uses material 0's shader to enumerate
            // properties; slots 0 to n-1 read per-material blocks.
            for (int slot = -1; slot < materials.Length; slot++)
            {
                if (slot < 0) renderer.GetPropertyBlock(probe);
                else renderer.GetPropertyBlock(probe, slot);
                if (probe.isEmpty) continue;
                var material = materials[Math.Max(0, slot)];
                if (material == null) continue;
                if (!shaderProperties.TryGetValue(material.shader, out var properties))
                {
                    Shader shader = material.shader;
                    shaderProperties[shader] = properties = Enumerable.Range(0, shader.GetPropertyCount())
                        .Select(i => (Shader.PropertyToID(shader.GetPropertyName(i)), shader.GetPropertyType(i))).ToArray();
                }
                // Mixing slot+7 keeps identical blocks on different slots from cancelling into the
                // same hash.
                hash ^= (uint)(slot + 7); hash *= 1099511628211UL;
                foreach (var (id, type) in properties)
                {
                    if (!probe.HasProperty(id)) continue;
                    Vector4 packed = type switch
                    {
                        ShaderPropertyType.Color => probe.GetColor(id),
                        ShaderPropertyType.Vector => probe.GetVector(id),
                        ShaderPropertyType.Texture => new Vector4(probe.GetTexture(id)?.GetHashCode() ?? 0, 0, 0, 0),
                        _ => new Vector4(probe.GetFloat(id), 0, 0, 0)
                    };
                    hash ^= (uint)id; hash *= 1099511628211UL;
                    // Components are rounded to two decimals before hashing, so tiny animated
                    // drift does not change the result.
                    packed = new Vector4((float)System.Math.Round(packed.x,2),(float)System.Math.Round(packed.y,2),(float)System.Math.Round(packed.z,2),(float)System.Math.Round(packed.w,2));
                    hash ^= (uint)packed.GetHashCode(); hash *= 1099511628211UL;
                }
                foreach (string name in QaReplayGlobals.BlockFloats)
                    if (probe.HasFloat(name)) { hash ^= (uint)name.GetHashCode(); hash *= 1099511628211UL; hash ^= (uint)System.Math.Round(probe.GetFloat(name), 2).GetHashCode(); hash *= 1099511628211UL; }
            }
            // The result is never 0; a renderer without blocks returns the starting constant.
            return hash == 0 ? 1 : hash;
        }

        /// <summary>
        /// Serializes a material, with optional block overrides, into a ReplayMaterial and returns
        /// its "material:N" id, queuing it when its JSON is new.
        /// </summary>
        private string Full(Material material, MaterialPropertyBlock? block)
        {
            bool steady = block == null || block.isEmpty;
            var checkedAt = Time.realtimeSinceStartup;
            // Only block-free lookups use the per-material cache, valid for half a second from the
            // last full read.
            if (steady && materialCache.TryGetValue(material, out var cached) && checkedAt - cached.checkedAt < .5f) return cached.key;
            var properties = new List<ReplayUniform>();
            var shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                var type = shader.GetPropertyType(i);
                bool inBlock = block != null && block.HasProperty(name);
                var item = new ReplayUniform { name = name, type = (int)type };
                switch (type)
                {
                    case ShaderPropertyType.Color:
                        // Colors are rounded to two decimals, vectors and floats to three, so
                        // near-identical materials serialize to the same JSON.
                        item.vector = Round(ReplayValue.Pack(inBlock ? block!.GetColor(name) : material.GetColor(name)),2);
                        break;
                    case ShaderPropertyType.Vector:
                        item.vector = Round(ReplayValue.Pack(inBlock ? block!.GetVector(name) : material.GetVector(name)),3);
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        item.value = (float)System.Math.Round(inBlock ? block!.GetFloat(name) : material.GetFloat(name), 3);
                        break;
                    case ShaderPropertyType.Int:
                        item.value = inBlock ? block!.GetInt(name) : material.GetInt(name);
                        break;
                    case ShaderPropertyType.Texture:
                        item.texture = Texture(inBlock ? block!.GetTexture(name) : material.GetTexture(name));
                        // Scale and offset always come from the material, even when the texture
                        // itself comes from the block.
                        var scale = material.GetTextureScale(name);
                        var offset = material.GetTextureOffset(name);
                        item.uv = new[] { scale.x, scale.y, offset.x, offset.y };
                        break;
                }
                properties.Add(item);
            }
            foreach (string name in QaReplayGlobals.BlockFloats)
                if (block != null && block.HasFloat(name))
                    properties.Add(new ReplayUniform { name = name, type = (int)ShaderPropertyType.Float, value = (float)System.Math.Round(block.GetFloat(name), 2) });
            // Falls back to the catalog's original asset when the material itself has no key.
            ReplayMaterial value = new ReplayMaterial { asset = Asset(material) ?? Asset(catalog?.Original(material)), shader = shader.name, queue = material.renderQueue, keywords = material.shaderKeywords, properties = properties.ToArray() };
            string bareId = QaReplayCodec.ToJson(value);
            // The serialized JSON is the deduplication key: equal property values always yield the
            // same id.
            if (!materials.TryGetValue(bareId, out var id))
            {
                materials[bareId] = id = "material:" + ++sequence;
                var root = value.shader + "|" + value.asset;
                var json = value.properties.ToDictionary(u => u.name, u => QaReplayCodec.ToJson(u));
                // Later materials with the same shader and asset keep only properties whose JSON
                // differs from the root's, e.g. if only _Color changed, only _Color is stored plus
                // a root reference.
                if (roots.TryGetValue(root, out var seen))
                {
                    value = new ReplayMaterial { root = seen.key, asset = value.asset, shader = value.shader, queue = value.queue, keywords = value.keywords,
                        properties = value.properties.Where(u => !seen.properties.TryGetValue(u.name, out var old) || old != json[u.name]).ToArray() };
                }
                else roots[root] = (id, json);
                pending[id] = new ReplayResource { id = id, material = value };
            }
            // Block-specific results are not cached per material, since the same material can
            // carry many blocks.
            if (steady) materialCache[material] = new MaterialCache { key = id, checkedAt = checkedAt };
            return id;
        }

        public string?[] Materials(Renderer renderer)
        {
            var materials = renderer.sharedMaterials;
            // A slot's own non-empty block takes precedence over the renderer-wide block.
            if (!renderer.HasPropertyBlock()) return materials.Select(m => Material(m)).ToArray();
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return materials.Select((material, index) =>
            {
                var slot = new MaterialPropertyBlock(); renderer.GetPropertyBlock(slot, index);
                return Material(material, slot.isEmpty ? block : slot);
            }).ToArray();
        }

        public int Def(ReplayActorDef def)
        {
            // The id is cleared before matching; a duplicate returns the existing id but leaves
            // def.id at 0, so only the queued def carries its id.
            def.id = 0;
            // Any field difference, including serialized particle or line settings, makes a
            // distinct definition.
            var key = string.Join("|", def.kind, def.mesh, string.Join(",", def.materials ?? Array.Empty<string>()), def.shadow, def.receiveShadows,
                def.sortingLayer, def.sortingOrder, def.boneParents == null ? "" : string.Join(",", def.boneParents), def.particles == null ? "" : QaReplayCodec.ToJson(def.particles), def.line == null ? "" : QaReplayCodec.ToJson(def.line));
            if (defs.TryGetValue(key, out var id)) return id;
            def.id = id = ++defSequence;
            defs[key] = id;
            pendingDefs[id] = def;
            return id;
        }

        public int LightDef(ReplayLightDef def)
        {
            def.id = 0;
            var key = string.Join("|", def.type, def.shadows, string.Join(",", def.color), def.range, def.spot, def.innerSpot);
            if (lightDefs.TryGetValue(key, out var id)) return id;
            def.id = id = ++defSequence;
            lightDefs[key] = id;
            pendingLights[id] = def;
            return id;
        }

        /// <summary>
        /// Writes queued items until the writer refuses one, leaves the rest for the next call, and
        /// returns how many are still queued.
        /// </summary>
        public int Flush()
        {
            foreach (var pair in pending.ToArray())
            {
                var mesh = pair.Value.mesh;
                // The size estimate is 4096 plus 16 bytes per vertex float plus 4 per index, e.g.
                // 300 floats and 600 indices give 4096 + 4800 + 2400 = 11296.
                if (!(mesh != null ? writer.AddMesh(pair.Key, mesh, 4096 + mesh.vertices.Length * 16L + mesh.triangles.Sum(t => t.Length) * 4L) : writer.Add(new ReplayPacket { resource = pair.Value }, 4096))) break;
                pending.Remove(pair.Key);
                Resources++;
            }
            // Definitions wait until every mesh and material is written, so none is sent before a
            // resource it may refer to.
            if (pending.Count == 0)
            {
                foreach (var pair in pendingDefs.ToArray())
                {
                    if (!writer.Add(new ReplayPacket { def = pair.Value }, 1024)) break;
                    pendingDefs.Remove(pair.Key);
                }
                foreach (var pair in pendingLights.ToArray())
                {
                    if (!writer.Add(new ReplayPacket { lightDef = pair.Value }, 512)) break;
                    pendingLights.Remove(pair.Key);
                }
            }
            return pending.Count + pendingDefs.Count + pendingLights.Count;
        }
        /// <summary>
        /// A key that was never queued, such as a catalog key, counts as ready; a null key never
        /// does.
        /// </summary>
        public bool Ready(string? key) => key != null && !pending.ContainsKey(key);
        public bool DefReady(int id) => !pendingDefs.ContainsKey(id);
        public bool LightReady(int id) => !pendingLights.ContainsKey(id);
        /// <summary>
        /// Flattens mesh channels into float arrays and keeps triangles per submesh.
        /// </summary>
        public static ReplayMesh Copy(Mesh mesh)
        {
            var replay = new ReplayMesh
            {
                vertices = mesh.vertices.SelectMany(v => ReplayValue.Pack(v)).ToArray(),
                normals = mesh.normals.SelectMany(v => ReplayValue.Pack(v)).ToArray(),
                uv = mesh.uv.SelectMany(v => new[] { v.x, v.y }).ToArray(),
                uv2 = mesh.uv2.SelectMany(v => new[] { v.x, v.y }).ToArray(),
                colors = mesh.colors.SelectMany(v => ReplayValue.Pack(v)).ToArray(),
                tangents = mesh.tangents.SelectMany(v => ReplayValue.Pack(v)).ToArray(),
                triangles = Enumerable.Range(0, mesh.subMeshCount).Select(mesh.GetTriangles).ToArray(),
            };
            var bones = mesh.boneWeights;
            // Bone data is copied only when every vertex has weights and the mesh has bindposes;
            // each bindpose becomes 16 floats in Matrix4x4 index order.
            if (bones.Length == mesh.vertexCount && mesh.bindposeCount > 0)
            {
                replay.boneIndices = bones.SelectMany(w => new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 }).ToArray();
                replay.boneWeights = bones.SelectMany(w => new[] { w.weight0, w.weight1, w.weight2, w.weight3 }).ToArray();
                replay.bindposes = mesh.bindposes.SelectMany(m => Enumerable.Range(0,16).Select(i=>m[i])).ToArray();
            }
            return replay;
        }
        /// <summary>
        /// Covers positions, normals, both UV sets, colors, bone weights and triangles; a null
        /// channel mixes -1 so it differs from an empty one.
        /// </summary>
        private static ulong Hash(ReplayMesh mesh)
        {
            ulong hash = 14695981039346656037UL;
            void Add(int value) { hash ^= (uint)value; hash *= 1099511628211UL; }
            void Floats(float[]? values) { if (values == null) Add(-1); else { Add(values.Length); foreach (float item in values) Add(BitConverter.SingleToInt32Bits(item)); } }
            Floats(mesh.vertices); Floats(mesh.normals); Floats(mesh.uv); Floats(mesh.uv2); Floats(mesh.colors); Floats(mesh.boneWeights);
            foreach (int[] indices in mesh.triangles) { Add(indices.Length); foreach (int value in indices) Add(value); }
            return hash;
        }

        public void Dispose()
        {
            keys.Clear(); materials.Clear(); roots.Clear(); blockKeys.Clear(); shaderProperties.Clear(); pending.Clear(); pendingDefs.Clear(); pendingLights.Clear(); materialCache.Clear(); meshCache.Clear();
        }
    }
}
