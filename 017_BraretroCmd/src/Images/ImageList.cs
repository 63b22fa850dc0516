/*
 * Parses a user image list such as "a,b+c+d": text after the first '+' is a '+'-separated list of
 * drivers, and text before it is a comma-separated list of images. Drivers are added first, then
 * plain images and at most one base image, all into one ordered list seeded from any existing
 * images. Repeated images are dropped and logged, not treated as errors. Every other kind of
 * image, a second distinct base, or a base that does not end up first among the non-driver images
 * makes the whole parse fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Images.Xvm;
using Braretro.Common.Logging;
using PelvaZa;

namespace Braretro.Cmd.Images
{
    public static class ImageList
    {
        /// <summary>
        /// Keeps the accepted images in order; an image added again is moved to the end rather than
        /// stored twice.
        /// </summary>
        private class ParsedImages
        {
            private readonly List<Image> _valid = new List<Image>();

            public ParsedImages(List<Image> existing)
            {
                if (existing != null)
                {
                    // The caller's list is copied, so later changes here do not alter it.
                    _valid.AddRange(existing);
                }
            }

            public bool AddValid(Image img)
            {
                // Remove finds an equal image, so the return value tells whether the image was
                // new.
                var present = _valid.Remove(img);
                _valid.Add(img);
                return !present;
            }

            public List<Image> Images { get { return _valid; } }
        }

        public static Return<List<Image>> ParseImages(string imagesString, bool allowBase = true,
            List<Image> existing = null)
        {
            var parsed = new ParsedImages(existing);
            var ignored = new List<Image>();

            int plusSplit = imagesString.IndexOf('+');
            if (plusSplit != -1)
            {
                string driversString = imagesString.Substring(plusSplit + 1);
                imagesString = imagesString.Substring(0, plusSplit);

                var driverResult = Return.Collect(
                    driversString.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(driver => Image.Parse(driver, null, false)));
                if (driverResult.IsFailure) return driverResult.AsFailed();

                foreach (var driver in driverResult.Value)
                {
                    // Exact type check: any other type, including a type derived from DriverImage,
                    // is rejected as not a driver.
                    if (driver.GetType() == typeof(DriverImage))
                    {
                        if (!parsed.AddValid(driver))
                        {
                            ignored.Add(driver);
                        }
                    }
                    else
                    {
                        return Return.Failed(
                            Properties.Resources.New_Commnad_NotDriver1, driver);
                    }
                }
            }

            var imageResult = Return.Collect(
            imagesString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(imgId => Image.Parse(imgId, null, true)));
            if (imageResult.IsFailure) return imageResult.AsFailed();

            foreach (var img in imageResult.Value)
            {
                var imgType = img.GetType();

                // A base image is accepted only when every base already collected is equal to it,
                // so a second, different base falls through to the errors below.
                if (allowBase && imgType == typeof(BaseImage) &&
                    parsed.Images.All(i => i.GetType() != typeof(BaseImage) || i.Equals(img)))
                {
                    // Checked before adding so that a repeated base keeps its first position
                    // instead of being moved to the end.
                    if (parsed.Images.Contains(img))
                    {
                        ignored.Add(img);
                    }
                    else
                    {
                        parsed.AddValid(img);
                    }
                    continue;
                }
                else if (imgType == typeof(Image))
                {
                    if (!parsed.AddValid(img))
                    {
                        ignored.Add(img);
                    }
                    continue;
                }

                if (img is XvmImage)
                {
                    return Return.Failed(
                        Properties.Resources.New_Commnad_XvmNotAllowed1, img);
                }

                if (img is DriverImage)
                {
                    return Return.Failed(
                        Properties.Resources.New_Commnad_SkinAsImageError1, img);
                }

                // With bases allowed, the image reaching here is an unsupported type or a second
                // base, so the error lists the collected bases together with it.
                if (allowBase)
                {
                    var baseImages = parsed.Images.OfType<BaseImage>().Concat(new[] { img });
                    return Return.Failed(
                            Properties.Resources.New_Commnad_OnlyOnBase1, string.Join(",", baseImages));
                }
                else
                {
                    return Return.Failed(
                        Properties.Resources.New_Commnad_NoBaseAllowed1, img);
                }
            }

            if (ignored.Any())
            {
                var ignoredString = ignored.Select(i => i.PrintIdentifier());
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Ignored input images {0}", string.Join(",", ignoredString));
            }

            // Drivers are skipped, and the first remaining image is the only one allowed to be a
            // base; for example "app,base" puts the base second and fails here.
            var nonDriverImgs = parsed.Images.Where(i => !(i is DriverImage)).Skip(1);
            var baseImgs = nonDriverImgs.OfType<BaseImage>();
            if (baseImgs.Any())
            {
                return Return.Failed(Properties.Resources.New_Commnad_BaseImageHasBeFirst, baseImgs.First());
            }

            return parsed.Images;
        }
    }
}
