/*
 * Handles a script copy command. The raw source is first checked against the copy policy, then
 * both paths are parsed as container paths and the copy is handed to the copy action. The first
 * failure along the way is returned as is.
 */
using System;
using System.IO;
using PelvaZa.Config;
using Braretro.Cmd.Containers;
using Braretro.Cmd.FileSystem;
using Braretro.Cmd.Output;
using Braretro.Cmd.BraretroScript.CommandGrammar;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class CopyHandler
    {
        private readonly CopyAction _action;
        private readonly CopyPolicy _policy;

        public CopyHandler(CopyAction action, CopyPolicy policy)
        {
            _action = action;
            _policy = policy;
        }

        public Return<CommandResult> Handle(BraretroScriptEngine context, CopyCommand cmd)
        {
            //
            Return checkSourceResult = this._CheckSource(cmd.Source);
            // The policy check runs on the unparsed source text, so a rejected source is never
            // parsed.
            if (checkSourceResult.IsFailure)
            {
                return (Return<CommandResult>)checkSourceResult.AsFailed();
            }
            var srcResult = ContainerPath.Parse(cmd.Source);
            // Only the destination is parsed with the current container's id; the source is parsed
            // without one.
            var dstResult = ContainerPath.Parse(cmd.Destination, context.Meta.Id);
            //
            if (srcResult.IsFailure)
            {
                return (Return<CommandResult>)srcResult.AsFailed();
            }
            if (dstResult.IsFailure)
            {
                return (Return<CommandResult>)dstResult.AsFailed();
            }
            //
            var copyResult = _action.Copy(srcResult.Value, dstResult.Value);
            if (copyResult.IsFailure)
            {
                return (Return<CommandResult>)copyResult.AsFailed();
            }
            // A copy produces no command output, so success carries a null result.
            return Return.Success<CommandResult>(null);
        }

        /// <summary>
        /// Under the Restricted policy, a rooted source is rejected, and so is any source
        /// containing "..", even inside a name such as "a..b". Under any other policy every source
        /// passes.
        /// </summary>
        private Return _CheckSource(string source)
        {
            //
            // Do not allow rooted paths to be copied
            //
            if (_policy == CopyPolicy.Restricted)
            {
                if (Path.IsPathRooted(source))
                {
                    return Return.Failed(Resources.Build_Command_Error_IllegalPathRooted);
                }

                if (source.Contains(".."))
                {
                    return Return.Failed(Resources.Build_Command_Error_IllegalPathCdup);
                }
            }

            return Return.Success();
        }
    }
}
