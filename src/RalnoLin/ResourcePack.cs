/*
 * Finds texture-pack folders under a ResourcePacks directory and turns one into a Loaded object.
 * Available lists the folder names that hold a pack.json, sorted. Load reads that JSON and
 * resamples each listed PNG into a square Color32 array of tileSize² pixels. Each array goes into
 * the slot whose index is the tile id's position in TextureAtlas.TileNames, and LoadTexture then
 * picks up the optional sun and moon images. Errors are logged and give an empty list or null
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    // Packs de textures. Un dossier ResourcePacks/<nom>/ avec un pack.json
    // ({"name","credit","sun","moon","tileSize","tiles":[{id, file}]}) et les PNG ;
    // les tuiles du pack remplacent celles de l'atlas, le reste retombe sur
    // l'atlas embarqué.
    public static class ResourcePack
    {
        [Serializable] class TileDef { public string id; public string file; }
        [Serializable] class PackDef { public string name, credit, sun, moon; public int tileSize; public TileDef[] tiles; }

        /// <summary>
        /// Goes one level up from the data folder and is normalized to an absolute path.
        /// </summary>
        public static string Root
            => Path.GetFullPath(Path.Combine(Application.dataPath, "..", "ResourcePacks"));

        public static List<string> Available()
        {
            var list = new List<string>();
            // Any IO error is logged and whatever was gathered, possibly nothing, is returned.
            try
            {
                if (Directory.Exists(Root))
                    foreach (var dir in Directory.GetDirectories(Root))
                        if (File.Exists(Path.Combine(dir, "pack.json"))) list.Add(Path.GetFileName(dir));
                // The ordinal comparison ignores case, so "alpha" sorts before "Beta".
                list.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e) { Debug.LogWarning("ResourcePacks illisible : " + e.Message); }
            return list;
        }

        // Image de ciel (soleil, lune) à charger avec le pack : null = celle du défaut.
        static Texture2D LoadTexture(string dir, string file)
        {
            // Null tells the caller to keep the default sky image: no file name given, file
            // absent, or bytes that do not decode.
            if (string.IsNullOrEmpty(file)) return null;
            string path = Path.Combine(dir, file);
            if (!File.Exists(path)) return null;
            // LoadImage resizes this 2×2 placeholder to the image's real size; point filtering and
            // clamping keep pixel edges sharp.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return tex;
            // A texture that failed to decode is destroyed here because nothing else holds it.
            UnityEngine.Object.Destroy(tex);
            return null;
        }

        // Un pack chargé : des tuiles (tileSize² pixels Color32) qui remplacent
        // l'atlas pour les ids donnés ; les autres restent null.
        public class Loaded
        {
            public string folder, name, credit;
            public Texture2D sun, moon;
            /// <summary>
            /// One entry per atlas slot; a null entry means that tile comes from the embedded
            /// atlas.
            /// </summary>
            public Color32[][] tiles = new Color32[256][];
            public int tileSize;
        }

        // null si le pack est illisible ou sans aucune tuile valable.
        public static Loaded Load(string folder)
        {
            // Declared outside the try so the catch can destroy the scratch texture after a
            // failure.
            Texture2D tex = null;
            try
            {
                string dir = Path.Combine(Root, folder);
                var def = JsonUtility.FromJson<PackDef>(File.ReadAllText(Path.Combine(dir, "pack.json")));
                // Out-of-range sizes are pulled into range: 0 (field absent) or 8 becomes 16, and
                // 512 becomes 256.
                int size = Mathf.Clamp(def.tileSize, 16, 256);
                var pack = new Loaded { folder = folder, name = def.name, credit = def.credit, tileSize = size };
                // A single scratch texture is reused for every tile, since each LoadImage replaces
                // its pixels and size.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                int loaded = 0;
                foreach (var td in def.tiles)
                {
                    // An unknown id gives -1 and the tile is skipped. A null file name makes the
                    // path the pack folder itself, which File.Exists rejects.
                    int slot = Array.IndexOf(TextureAtlas.TileNames, td.id);
                    string file = Path.Combine(dir, td.file ?? "");
                    if (slot < 0 || !File.Exists(file)) continue;
                    if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file))) continue;
                    var px = new Color32[size * size];
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            px[y * size + x] = tex.width == size && tex.height == size
                                ? tex.GetPixel(x, y) : tex.GetPixelBilinear((x + .5f) / size, (y + .5f) / size);
                    pack.tiles[slot] = px;
                    loaded++;
                }
                UnityEngine.Object.Destroy(tex);
                pack.sun = LoadTexture(dir, def.sun);
                pack.moon = LoadTexture(dir, def.moon);
                Debug.Log($"Pack de textures '{pack.name}' : {loaded} tuiles chargées");
                // With no valid tile the result is null, even if sun or moon images were found.
                return loaded > 0 ? pack : null;
            }
            catch (Exception e)
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
                Debug.LogWarning($"Pack '{folder}' impossible à charger : " + e.Message);
                return null;
            }
        }
    }
}
