/*
 * Builds the set of SVM references needed to run an image: the VM path, an entry SVM, a startup
 * SVM and an ordered list of dependency SVMs. Create picks the first clean or base image as the
 * entry and adds the other images as dependencies. Images that carry a model are skipped, and
 * extra local images are appended at the end. A debug setting can replace the VM path.
 * SetStreamedLayer can later make a streamed layer the startup SVM and the first dependency.
 */
using Braretro.Cmd.Images.Resolver;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images.Base;
using Braretro.Common.Logging;
using PelvaZa;

namespace Braretro.Cmd.Images
{
    public class RunnableSvmSet
    {
        public string XvmPath { get; private set; }
        public SvmRef EntrySvm { get; private set; }
        public SvmRef StartupSvm { get; private set; }
        public List<SvmRef> DependencySvms { get; private set; }

        public RunnableSvmSet(string xvmPath, SvmRef entrySvm, SvmRef startupSvm, List<SvmRef> dependencySvms)
        {
            XvmPath = xvmPath;
            EntrySvm = entrySvm;
            StartupSvm = startupSvm;
            // The list is stored as given rather than copied, so SetStreamedLayer changes the
            // caller's list too.
            DependencySvms = dependencySvms;
        }

        public void SetStreamedLayer(StreamedSvmRef xlayerRef)
        {
            StartupSvm = xlayerRef;
            // Inserting at index 0 puts the streamed layer ahead of every dependency already in
            // the list.
            DependencySvms.Insert(0, xlayerRef);
        }

        public static RunnableSvmSet Create(RunnableImageSet images)
        {
            var mainImage = images.MainImage;

            // The main image supplies the startup files, and the flattened image list keeps its
            // base-first order.
            return Create(images.Xvm.Path, mainImage, images.ImagesFlattened.ToList(), images.AdditionalImagesForBraretroScript);
        }

        public static RunnableSvmSet Create(
            string xvmPath,
            DownloadedImages startFilesImage,
            ICollection<DownloadedImages> images,
            ICollection<string> additionalLocalImages)
        {
            // Only the first clean or base image is used as the entry. Any other clean or base
            // images are also left out of the dependencies by the next filter.
            var cleanImage = images.FirstOrDefault(i => BaseImage.IsCleanOrBase(i.Source.Namespace, i.Source.Name));
            var dependencyImages = images.Where(i => !BaseImage.IsCleanOrBase(i.Source.Namespace, i.Source.Name));

            var dependencySvms = new List<SvmRef>();

            SvmRef startupSvm = null;
            // An image whose path is null or empty gives no startup SVM, so startupSvm stays null.
            if (startFilesImage != null && !string.IsNullOrEmpty(startFilesImage.Path))
                startupSvm = new SvmRef(startFilesImage.Path);

            // The entry falls back to the startup SVM when there is no clean image. If both are
            // missing, the entry is null.
            SvmRef entrySvm = startupSvm;
            if (cleanImage != null)
                entrySvm = new SvmRef(cleanImage.Path);

            foreach (var dependencyImage in dependencyImages)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Dependency image: {0}", dependencyImage.Path);

                // An image with a model is a streaming model and gets no SVM reference here.
                if (dependencyImage.Model != null)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Dependency is streaming model, skipping: {0}",
                        dependencyImage.Path);

                    continue;
                }

                dependencySvms.Add(new SvmRef(dependencyImage.Path));
            }

            // Additional local paths go after all the image dependencies, in the order the
            // collection gives them.
            if (additionalLocalImages != null)
            {
                foreach (var additionalLocalImage in additionalLocalImages)
                {
                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Additional image: {0}", additionalLocalImage);
                    dependencySvms.Add(new SvmRef(additionalLocalImage));
                }
            }

            // A non-empty debug path overrides the VM path passed in.
            if (!string.IsNullOrEmpty(Settings.Current.DebugXvmPath))
            {
                xvmPath = Settings.Current.DebugXvmPath;
                LogManager.Current.Trace(
                    LogManager.TraceLevel.Debug,
                    string.Format(Properties.Resources.DebugXvmOverrideFormat1, xvmPath));
            }

            return new RunnableSvmSet(xvmPath, entrySvm, startupSvm, dependencySvms);
        }
    }
}
