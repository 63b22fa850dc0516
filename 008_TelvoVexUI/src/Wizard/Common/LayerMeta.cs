/*
 * Pairs a layer's name with its parsed image reference as returned by IncludedLayers; ToString
 * shows only the layer name.
 */
using Braretro.Cmd;
using Braretro.Cmd.Images;

namespace TelvoVex.UI.Wizard.Common
{
    public class LayerMeta
    {
        public string LayerName { get; set; }

        public Return<Image> Image { get; set; }

        public LayerMeta(string layerName, Return<Image> image)
        {
            LayerName = layerName;
            Image = image;
        }

        public override string ToString()
        {
            return LayerName;
        }
    }
}
