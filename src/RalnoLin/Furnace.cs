using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RalnoLin
{
    // Un four : l'objet à cuire, le combustible, le résultat ; la cuisson en cours (6 s) et la flamme.
    [Serializable]
    public class Furnace
    {
        public ItemStack input, fuel, output;
        public float progress;          // secondes de la cuisson en cours
        public float burn, burnMax;     // combustion restante / durée du combustible allumé
    }

    /// <summary>
    /// JsonUtility cannot serialize a Dictionary, so the map is saved as a list of these.
    /// </summary>
    [Serializable]
    class FurnaceCell { public int x, y, z; public Furnace f; }

    [Serializable]
    class FurnaceSave { public List<FurnaceCell> list = new List<FurnaceCell>(); }

    // Les fours d'une dimension, par case ; furnaces.json dans le dossier de la dimension.
    public class FurnaceStore
    {
        public const float SmeltTime = 6f;     // une cuisson
        readonly string path;
        readonly Dictionary<Vector3Int, Furnace> map = new Dictionary<Vector3Int, Furnace>();

        public FurnaceStore(string dir)
        {
            // Without a folder nothing is loaded, and Save writes nothing.
            if (string.IsNullOrEmpty(dir)) return;
            path = Path.Combine(dir, "furnaces.json");
            try
            {
                if (File.Exists(path))
                {
                    FurnaceSave d = JsonUtility.FromJson<FurnaceSave>(File.ReadAllText(path));
                    if (d != null && d.list != null)
                        foreach (FurnaceCell c in d.list)
                            if (c.f != null) map[new Vector3Int(c.x, c.y, c.z)] = c.f;
                }
            }
            catch (Exception e) { Debug.LogWarning("furnaces.json illisible : " + e.Message); }
        }

        /// <summary>Le four de cette case (créé vide s'il n'existe pas).</summary>
        public Furnace Open(Vector3Int cell)
        {
            Furnace f;
            // Any cell asked for gets an entry, whether or not it holds a furnace block; Save
            // leaves the empty ones out.
            if (!map.TryGetValue(cell, out f)) map[cell] = f = new Furnace();
            return f;
        }

        /// <summary>Fait avancer tous les fours : ils cuisent même loin du joueur.</summary>
        public void StepAll(float dt)
        {
            foreach (Furnace f in map.Values) Step(f, dt);
        }

        // Allume un combustible quand il faut cuire et que la flamme est éteinte ;
        // au bout de 6 s de flamme, l'entrée devient le résultat, s'il y a la place.
        public static void Step(Furnace f, float dt)
        {
            Smelting.Smelt sm = null;
            // Smelting needs a recipe, enough input, and an output slot that is empty or holds the
            // same item with room for a whole batch.
            bool can = !f.input.Empty && Smelting.Find(f.input.id, out sm) && f.input.count >= sm.inCount
                && (f.output.Empty || (f.output.id == sm.output && f.output.count + sm.outCount <= Items.Info(sm.output).maxStack));
            // Fuel is lit only when something can smelt; a fuel worth 0 s is never burned.
            if (f.burn <= 0f && can && !f.fuel.Empty && Smelting.FuelValue(f.fuel.id) > 0f)
            {
                f.burn = f.burnMax = Smelting.FuelValue(f.fuel.id);
                if (--f.fuel.count <= 0) f.fuel = default;
            }
            // With no flame or nothing to smelt, progress resets, while a lit flame keeps burning
            // down.
            if (f.burn <= 0f || !can) { f.progress = 0f; f.burn = Mathf.Max(0f, f.burn - dt); return; }
            f.burn = Mathf.Max(0f, f.burn - dt);
            f.progress += dt;
            if (f.progress < SmeltTime) return;
            // The surplus carries over: 5.5 s plus a 1 s step finishes the item and keeps 0.5 s.
            // At most one item finishes per call.
            f.progress -= SmeltTime;
            // sm is set here, because can required Find to succeed.
            if ((f.input.count -= sm.inCount) <= 0) f.input = default;
            if (f.output.Empty) f.output = ItemStack.Make(sm.output, sm.outCount);
            else f.output.count += sm.outCount;
        }

        // Les fours vides et éteints (cassés, ou jamais remplis) ne sont pas écrits.
        public void Save()
        {
            if (path == null) return;
            var d = new FurnaceSave();
            foreach (KeyValuePair<Vector3Int, Furnace> kv in map)
            {
                Furnace f = kv.Value;
                // Progress alone does not keep a furnace in the file.
                if (f.input.Empty && f.fuel.Empty && f.output.Empty && f.burn <= 0f) continue;
                d.list.Add(new FurnaceCell { x = kv.Key.x, y = kv.Key.y, z = kv.Key.z, f = f });
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(d));
            }
            catch (Exception e) { Debug.LogWarning("furnaces.json non sauvegardé : " + e.Message); }
        }
    }
}
