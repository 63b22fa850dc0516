/*
 * Resets a container's sandbox directory by deleting every top-level subdirectory and every
 * top-level file except the container's metadata file. Argument handling settles the container id
 * before the run step. The run step looks that id up through ContainerStorage and refuses to touch
 * a sandbox whose client is still running. The result it returns describes the container.
 */
using ManyConsole;
using System;

using Braretro.Cmd;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.Cmd.Rpc;
using Braretro.Common;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands
{
    public class RevertCommand : OutputCommand
    {
        /// <summary>
        /// Set during argument handling and read by RunWithOutput, which resolves it against stored
        /// containers through GetMatchingContainer.
        /// </summary>
        private string _containerId = string.Empty;

        public RevertCommand() : base(true)
        {
            IsCommand("revert", Properties.Resources.Revert_Command_ShortDescription, "");
            AllowsAnyAdditionalArguments(Properties.Resources.Revert_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // With no positional argument the id comes from the named containerId argument, and
            // with exactly one it is that argument. With two or more it stays empty, so the help
            // error below fires.
            switch (remainingArguments.Length)
            {
                case 0:
                    _containerId = GetNamedArg("containerId", null);
                    break;
                case 1:
                    _containerId = remainingArguments[0];
                    break;
            }

            if (string.IsNullOrWhiteSpace(_containerId))
            {
                return new ConsoleHelpError(Properties.Resources.Command_NoParams);
            }

            return null;
        }

        public override Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            ContainerStorage containerStorage = new ContainerStorage();

            var meta = containerStorage.GetMatchingContainer(_containerId);
            if (meta.IsFailure)
            {
                return meta.ToResult();
            }

            // normalize _containerId
            var containerMeta = meta.Value;

            string path = Paths.Current.GetContainerSandboxPath(containerMeta.Id);
            // A sandbox with a running client is not wiped; a notice is printed and a default
            // Result is returned rather than a failure.
            if (CmdClient.IsRunning(path))
            {
                lineOutput.OutputLine(Properties.Resources.Revert_Command_Running, containerMeta.PrintId(false));
                return new Result();
            }

            foreach (string dir in LongFile.GetDirectories(path, "*", System.IO.SearchOption.TopDirectoryOnly))
            {
                LongFile.DeleteDirectory(dir, true, true);
            }

            // Only the file name of the metadata path is compared, ignoring case. That file
            // survives the wipe while every other top-level file is deleted.
            var d = LongFile.GetFileName(Paths.Current.GetContainerMetaPath(containerMeta.Id));
            foreach (string fName in LongFile.GetFiles(path, "*", System.IO.SearchOption.TopDirectoryOnly))
            {
                if (!LongFile.GetFileName(fName).Equals(d, StringComparison.OrdinalIgnoreCase))
                {
                    LongFile.DeleteFile(fName, false);
                }
            }

            lineOutput.OutputLine(Properties.Resources.Revert_Command_Success, containerMeta.PrintId(false));
            var result = new Result(0);
            result.Container = ContainerResult.FromMeta(containerMeta);
            return result;
        }


    }
}
