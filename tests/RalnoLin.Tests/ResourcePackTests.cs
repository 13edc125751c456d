/*
 * Writes a one-tile pack folder under ResourcePack.Root, then checks that Available lists it and
 * Load accepts it. It then builds the atlas and samples tile centres to see that the pack image
 * covers the stone tile and leaves its neighbour alone.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace RalnoLin.Tests
{
    public class ResourcePackTests
    {
        // PNG 1×1 rouge opaque.
        static readonly byte[] RedPng = System.Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==");

        [Fact]
        public void PackFolderTileReplacesTheAtlasTile()
        {
            string dir = Path.Combine(ResourcePack.Root, "rouge");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "pierre.png"), RedPng);
            // The second entry names an unknown id and a file that isn't there; Load must still
            // return a pack.
            File.WriteAllText(Path.Combine(dir, "pack.json"),
                "{\"name\":\"Rouge\",\"tileSize\":16,\"tiles\":[{\"id\":\"Stone\",\"file\":\"pierre.png\"},{\"id\":\"Nope\",\"file\":\"x.png\"}]}");
            Assert.Contains("rouge", ResourcePack.Available());
            var pack = ResourcePack.Load("rouge");
            Assert.NotNull(pack);
            Texture2D atlas = TextureAtlas.Build(pack);
            // Tuile 3 (pierre) : colonne 3 de la rangée du bas.
            Color c = atlas.GetPixel(3 * 16 + 8, 8);
            Assert.True(c.r > 0.9f && c.g < 0.1f && c.b < 0.1f);
            // Tile 2 is sampled at its centre, x 40 and y 8, and must not have taken the pack's
            // red.
            Color dirt = atlas.GetPixel(2 * 16 + 8, 8);
            Assert.False(dirt.r > 0.9f && dirt.g < 0.1f);
        }
    }
}
