/*
 * Applies route commands to the engine metadata. Handle accepts only the add and block actions and
 * sends both to HandleRouting, which parses the command into port and object mappings, appends
 * them to the metadata arrays and echoes each one in interactive mode. A parse failure is returned
 * as a failed result and leaves the metadata unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Commands.Mappings;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class RouteHandler
    {
        private readonly LineOutput _lineOutput;
        private readonly ScriptFeedBack _feedback;

        public RouteHandler(LineOutput lineOutput, ScriptFeedBack feedback)
        {
            _lineOutput = lineOutput;
            _feedback = feedback;
        }

        public Return<CommandResult> Handle(BraretroScriptEngine context, RouteCommand cmd)
        {
            switch (cmd.Action)
            {
                case RouteCommand.RouteAction.Add:
                case RouteCommand.RouteAction.Block:
                    {
                        var r = HandleRouting(context, cmd);
                        if (r.IsFailure)
                            return r.AsFailed();
                    }
                    break;
                default:
                    // Any other action returns a failure naming that action.
                    return Return.Failed(Properties.Resources.Error_UnknownRouteActionFormat1, cmd.Action);
            }

            // Success carries no CommandResult.
            return Return.Success<CommandResult>(null);
        }

        private Return HandleRouting(BraretroScriptEngine context, RouteCommand cmd)
        {
            Return<Mappings> r;
            if (cmd.Action == RouteCommand.RouteAction.Add)
            {
                // Add passes the mappings as the first list of ParseRoutingLists, with an empty
                // second list.
                r = Mappings.ParseRoutingLists(cmd.Mappings, Enumerable.Empty<string>());
            }
            else
            {
                // Block uses the given mappings or, when they are null, each protocol's ToString
                // in lowercase invariant form, and passes them as the second list.
                var sources = cmd.Mappings ?? cmd.Protocols.Select(proto => proto.ToString().ToLowerInvariant());
                r = Mappings.ParseRoutingLists(Enumerable.Empty<string>(), sources);
            }
            if (r.IsFailure)
                return r.AsFailed();

            var parsedMappings = r.Value;

            // PortMap
            var maps = context.Meta.PortMaps.ToList();
            // Existing port maps are kept and the new ones are added after them; object maps below
            // are handled the same way.
            var portMappingsToAdd = parsedMappings.PortMappingsList;
            maps.AddRange(portMappingsToAdd);
            context.Meta.PortMaps = maps.ToArray();

            // ObjectMap
            var objMaps = context.Meta.ObjectMaps.ToList();
            var objMappingIdentifiersToAdd = parsedMappings.ObjectMappingsList;
            objMaps.AddRange(objMappingIdentifiersToAdd);
            context.Meta.ObjectMaps = objMaps.ToArray();

            // output result
            foreach (var portMappingToAdd in portMappingsToAdd)
            {
                // Echo happens only after both arrays are written, and OutputResult prints only in
                // interactive mode.
                OutputResult(portMappingToAdd);
            }
            foreach (var objMappingIdentifierToAdd in objMappingIdentifiersToAdd)
            {
                OutputResult(objMappingIdentifierToAdd);
            }
            return Return.Success();
        }

        private void OutputResult(string route)
        {
            if (_feedback == ScriptFeedBack.InteractiveFeedback)
            {
                _lineOutput.OutputLine(Properties.Resources.Route_Succeeded1, route);
            }
        }
    }
}
