/*
 * Holds the downloaded images chosen for one run: the Xvm image, a main image, the full image list
 * and the resolved layer images. Its properties expose these, the flattened list of downloads, and
 * the streaming model and skin color derived from them.
 */
using System;
using System.Collections.Generic;

namespace Braretro.Cmd.Images.Resolver
{
    public class RunnableImageSet
    {
        private readonly DownloadedImages _xvm;
        private readonly DownloadedImages _mainImage;
        private readonly DownloadedImages[] _images;
        private readonly ResolvedImage[] _layerImages;
        public ICollection<string> AdditionalImagesForBraretroScript = null;

        public RunnableImageSet(DownloadedImages xvm, DownloadedImages mainImage, DownloadedImages[] images, ResolvedImage[] layerImages)
        {
            _xvm = xvm;
            _mainImage = mainImage;
            _images = images;
            _layerImages = layerImages;
        }

        public DownloadedImages Xvm { get { return _xvm; } }
        public ICollection<DownloadedImages> Images { get { return _images; } }
        public ICollection<ResolvedImage> LayerImages { get { return _layerImages; } }
        public DownloadedImages MainImage { get { return _mainImage; } }
        /// <summary>
        /// The main image counts as streaming only when it has a model URI; otherwise this is null.
        /// </summary>
        public DownloadedImages StreamingImage
        {
            get
            {
                return (_mainImage != null && _mainImage.Model != null) ? _mainImage : null;
            }
        }


        public IEnumerable<DownloadedImages> ImagesFlattened => DownloadedImages.Flatten(this.Images);
        /// <summary>
        /// Reads through StreamingImage, so it throws NullReferenceException when there is no
        /// streaming image.
        /// </summary>
        public Uri StreamModel => this.StreamingImage.Model;

        public uint SkinColor
        {
            get
            {
                // The first image whose source is a skin driver sets the color; later drivers are
                // ignored and, without any, the default color is returned.
                foreach (var img in _images)
                {
                    if (img.Source is DriverImage driver) return driver.SkinColor;
                }

                return DriverImage.SkinColorDefault;
            }
        }
    }
}
