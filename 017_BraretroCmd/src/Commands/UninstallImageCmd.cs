/*
 * Implements "uninstalli", which unregisters installed images through the Installer and deletes
 * them from an installation store. With --all and no positional argument, every stored item is
 * unregistered. Otherwise the single argument is parsed as an image list, and if parsing fails it
 * is used as an install name. Uninstall searches the store selected by AllUsers.Enabled. If
 * nothing matches, it reads the opposite store only to choose a more specific error message.
 */
using Braretro.Cmd.Images;
using Braretro.Cmd.Install;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

using System.Linq;

using IOPath = System.IO.Path;
using ImageList = System.Collections.Generic.List<Braretro.Cmd.Images.Image>;
using System.Collections.Generic;
using System;

using Braretro.Common.Logging;


namespace Braretro.Cmd.Commands
{
    public class UninstallImageCmd : OutputCommand
    {
        private bool _all;
        /// <summary>
        /// An empty string means no name was given, since every check uses IsNullOrEmpty. Both
        /// install-name and -n/--name write this field.
        /// </summary>
        private string _installName = "";

        public UninstallImageCmd() : base(true)
        {
            IsCommand("uninstalli", Resources.UninstallImageHelp);
            HasOption("a|all", Resources.UninstallAllHelp, v => _all = true);
            HasOption("install-name=", "", opt => _installName = opt, true);
            HasOption("n|name=", Resources.InstallNameHelp, opt => _installName = opt);
            HasOption("offline", Resources.Uninstalli_Command_Offline, v => _offline = true);
         
            AllowsAnyAdditionalArguments(Resources.UninstallImageArgs);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);

            // At least one of --all, a name option, or a positional argument must be supplied.
            if (!_all && string.IsNullOrEmpty(_installName) && remainingArguments.Length == 0)
            {
                return new ManyConsole.ConsoleHelpError(Resources.UninstallImageArgs);
            }

            // More than one positional argument is rejected, so later code sees at most one.
            if (remainingArguments.Length > 1)
            {
                return new ManyConsole.ConsoleHelpError(Resources.UninstallImageArgs);
            }

            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput line)
        {
            Installer installer = factory.GetInstaller();

            // --all takes effect only without a positional argument. If both are given, the flow
            // falls through to the single-item path.
            if (remainingArguments.Length == 0 && _all)
            {
                // The result starts at 0 (success). Any failed item sets it to -1, but the loop
                // keeps processing the remaining items.
                Result result = new Result(0);
                using (var installationStorage = new InstallationStorage(Paths.Current.InstallationStorageDir(AllUsers.Enabled)))
                {
                    var items = installationStorage.ReadDictionary();
                    // ToArray snapshots the values so that items.Remove inside the loop does not
                    // modify the dictionary being enumerated.
                    foreach (var item in items.Values.ToArray())
                    {
                        bool uninstallItemSuccess = installer.UnregisterNamedImage(AllUsers.Enabled, item.InstallName, item.Services.Select(s => s.Name));
                        if (uninstallItemSuccess)
                        {
                            items.Remove(item.InstallName);
                        }
                        else
                        {
                            result = new Result(-1);
                        }
                    }
                    // The store is written once after the loop, so only items that unregistered
                    // successfully are removed and failed ones stay listed.
                    installationStorage.Write(items);
                }

                return result;
            }

            string nameOrImage = remainingArguments.FirstOrDefault();
            ImageList images = null;
            if (!string.IsNullOrEmpty(nameOrImage))
            {
                var imagesResult = Images.ImageList.ParseImages(nameOrImage, true);
                if (!imagesResult.IsFailure)
                {
                    images = imagesResult.Value;
                }
                else
                {
                    // When the argument does not parse as images, it becomes the install name and
                    // replaces any value from --name.
                    _installName = String.Join(" ",remainingArguments);
                }
            }

            // With no positional argument, images stays null and the lookup depends on
            // _installName.
            return Uninstall(factory, installer, images, _installName, AllUsers.Enabled);
        }

        /// <summary>
        /// Looks up one item, unregisters it, and rewrites the store. A failed unregister leaves
        /// the store untouched and returns -1.
        /// </summary>
        public static Result Uninstall(ApplicationFactory factory, Installer installer, ImageList images, string installName, bool allUsers)
        {
            using (var installationStorage = new InstallationStorage(Paths.Current.InstallationStorageDir(allUsers)))
            {
                var items = installationStorage.ReadDictionary();
                // The dictionary is keyed by install name, which the later Remove call relies on.
                var itemToRemove = FindByNameOrImages(factory, items, installName, images);

                if (itemToRemove != null)
                {
                    bool uninstallSuccess = installer.UnregisterNamedImage(allUsers, itemToRemove.InstallName, itemToRemove.Services.Select(s => s.Name));
                    if (uninstallSuccess)
                    {
                        items.Remove(itemToRemove.InstallName);
                        installationStorage.Write(items);

                        return Result.Success();
                    }
                    else
                    {
                        return new Result(-1);
                    }
                }

                // The opposite store is opened only for diagnosis and nothing is removed from it.
                // For example, with allUsers true and a match only in the per-user store, the
                // single-user message is chosen.
                using (var installationStorageOtherUsers = new InstallationStorage(Paths.Current.InstallationStorageDir(!allUsers)))
                {
                    var otherItems      = installationStorageOtherUsers.ReadDictionary();
                    var itemInOtherList = FindByNameOrImages(factory, otherItems, installName, images) != null;
                    var msg             = GetImageNotFoundErrorMsg(images, installName, itemInOtherList, !allUsers);
                    return Result.Failed(msg);
                }
            }
        }

        /// <summary>
        /// Searches by install name when one is given. Otherwise it tries, in order, the full image
        /// list, the generated install name of the first image, and that image's trimmed
        /// identifier. The first hit wins.
        /// </summary>
        private static InstalledItem FindByNameOrImages(ApplicationFactory factory,
                    Dictionary<string, InstalledItem> items, string installName, ImageList images)
        {
            InstalledItem item = null;

            // 1. try exact match
            if (!String.IsNullOrEmpty(installName))
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Uninstalli searching for exact match: {0}", installName);
                item = FindCaseInsensitive(installName, items);
            }
            else
            {
                // This branch runs with an empty installName. From RunWithOutput that means the
                // argument parsed as images. The SequenceEqual check that follows needs the same
                // images in the same order, and it skips items whose Images is null.
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Uninstalli searching for images match: {0}",
                    string.Join(",", images.Select(i => i.PrintIdentifierFull).ToList()));

                // 2. search for the InstalledItem by Image
                item = items.Values.FirstOrDefault(i => i.Images != null && i.Images.SequenceEqual(images));
                if (item == null)
                {
                    // 3. search for GeneratedInstallName
                    var image = images.First();
                    // Only the first image is used to build the generated name.
                    var generatedName = InstallImageCommand.InstallName(factory, image, false);

                    LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Uninstalli searching for generated name match: {0}", generatedName);
                    item = FindCaseInsensitive(generatedName, items);
                    if (item == null)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Uninstalli searching for image match with install name: {0}", image.PrintIdentifier(TagDisplay.Trimmed, true));
                        // The last fallback treats the trimmed identifier, with its extra flag, as
                        // an install name.
                        item = FindCaseInsensitive(image.PrintIdentifier(TagDisplay.Trimmed, true), items);
                    }
                }
            }

            return item;
        }

        private static InstalledItem FindCaseInsensitive(string key, Dictionary<string, InstalledItem> items)
        {
            InstalledItem item = null;
            // A direct key lookup is tried first. If there is no key or the stored value is null,
            // it falls back to a scan of InstallName ignoring case, so "MyApp" finds an item
            // stored as "myapp".
            if (items.ContainsKey(key))
            {
                item = items[key];
            }
            if (item == null)
            {
                item = items.Values.FirstOrDefault(i => String.Equals(i.InstallName, key, StringComparison.OrdinalIgnoreCase));
            }
            return item;
        }

        private static string GetImageNotFoundErrorMsg(ImageList images, string installName, bool imageExists, bool installedForAllUsers)
        {
            string imageStr = installName;
            // The displayed text prefers the install name and otherwise joins the trimmed image
            // identifiers with commas.
            if (String.IsNullOrEmpty(imageStr) && images != null)
            {
                imageStr = String.Join(",", images.Select(i => i.PrintIdentifier(TagDisplay.Trimmed, true)).ToList());
            }

            // imageExists means the item was found in the other store. installedForAllUsers says
            // whether that other store is the all-users one, which selects between the two
            // messages.
            if (imageExists)
            {
                if (installedForAllUsers)
                {
                    return String.Format(Resources.UninstallImage_ImageFoundInAllUsersStoreFormat1, imageStr);
                }

                return String.Format(Resources.UninstallImage_ImageFoundInSingleUserStoreFormat1, imageStr);
            }

            if (!String.IsNullOrEmpty(imageStr))
            {
                return String.Format(Resources.UninstallImage_ImageNotFoundFormat1, imageStr);
            }

            // This branch is reached only when there is neither an install name nor any images to
            // show.
            return String.Format(Resources.UninstallImage_ImageNotFound, imageStr);
        }
    }
}
