using UnityEngine;

namespace RalnoLin
{
    // Matériaux du jeu. Les shaders vivent sous Resources/Shaders ; chaque matériau part
    // opaque (faces arrière cachées, sans découpe, écriture de profondeur) et l'appelant
    // règle ensuite _Cull, _Cutoff, le mélange et la file de rendu selon son besoin.
    public static class Mats
    {
        public static Material Make(string shader, Texture tex = null)
        {
            Shader s = Resources.Load<Shader>(shader);
            if (s == null) s = Shader.Find(shader);
            if (s == null) s = Shader.Find("Unlit/Texture");
            var m = new Material(s) { name = shader };
            if (tex != null) m.mainTexture = tex;
            m.SetFloat("_Cull", 2f);
            m.SetFloat("_Cutoff", 0f);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
            m.SetFloat("_ZWrite", 1f);
            return m;
        }
    }
}
