// Stand-in for the Unity engine (UnityEngine): asset bundles, in this stand-in's own JSON format:
// { "<asset path>": {"size": [x, y, z], "submeshes": n} (a box mesh) or {} (a material), ... }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        // Asset path -> box size and submesh count; null for a material.
        readonly Dictionary<string, (Vector3 size, int submeshes)?> specs = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> loaded = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var b = new AssetBundle { name = Path.GetFileName(path) };
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.TryGetProperty("size", out var s))
                    {
                        var a = s.EnumerateArray().Select(x => x.GetSingle()).ToArray();
                        if (a.Length != 3) return null;
                        int n = p.Value.TryGetProperty("submeshes", out var sm) ? sm.GetInt32() : 1;
                        b.specs[p.Name] = (new Vector3(a[0], a[1], a[2]), Math.Clamp(n, 1, 6));
                    }
                    else b.specs[p.Name] = null;
                }
                return b;
            }
            catch (Exception) { return null; }   // not JSON of this shape
        }

        // The same object for the same name; null for a name not held or an asset of another type.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!loaded.TryGetValue(name, out var asset))
            {
                if (!specs.TryGetValue(name, out var spec)) return null;
                string short_ = Path.GetFileNameWithoutExtension(name);
                asset = spec is { } m ? Box(short_, m.size, m.submeshes) : new Material(short_);
                loaded[name] = asset;
            }
            return asset as T;
        }

        // 24 vertices (4 per face) with face normals; face f goes to submesh f % n. UV0 holds the face
        // corners, UV1 a weight: (1, 0) below the box's middle, else (0, 0).
        static Mesh Box(string name, Vector3 size, int n)
        {
            var h = size * 0.5f;
            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var uv0 = new List<Vector2>(); var uv1 = new List<Vector2>();
            var tris = Enumerable.Range(0, n).Select(_ => new List<int>()).ToArray();
            Vector3[] e = { Vector3.right, Vector3.up, Vector3.forward };
            for (int f = 0; f < 6; f++)
            {
                int i = f / 2, j = (i + 1) % 3, k = (i + 2) % 3;
                float s = f % 2 == 0 ? 1 : -1;
                var normal = e[i] * s;
                // u and v span the face with Cross(v, u) along the normal, so the triangles face outwards.
                var u = Vector3.Scale(s > 0 ? e[k] : e[j], h);
                var v = Vector3.Scale(s > 0 ? e[j] : e[k], h);
                var c = Vector3.Scale(normal, h);
                int b = verts.Count;
                foreach (var (p, uv) in new[] { (c - u - v, new Vector2(0, 0)), (c - u + v, new Vector2(0, 1)),
                                                (c + u + v, new Vector2(1, 1)), (c + u - v, new Vector2(1, 0)) })
                {
                    verts.Add(p); norms.Add(normal); uv0.Add(uv);
                    uv1.Add(p.y < 0 ? new Vector2(1, 0) : new Vector2(0, 0));
                }
                tris[f % n].AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var mesh = new Mesh { name = name, vertices = verts.ToArray(), normals = norms.ToArray(), subMeshCount = n };
            for (int t = 0; t < n; t++) mesh.SetTriangles(tris[t].ToArray(), t);
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(1, uv1);
            return mesh;
        }
    }
}
