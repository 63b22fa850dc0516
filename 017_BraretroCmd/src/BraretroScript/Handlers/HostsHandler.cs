/*
 * Turns a hosts command into normalized host entries, appends them to the engine metadata and
 * echoes each one in interactive mode.
 */
using System;
using System.Linq;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class HostsHandler
    {
        private readonly LineOutput _lineout;
        private readonly ScriptFeedBack _scriptFeed;

        public HostsHandler(LineOutput lineout, ScriptFeedBack scriptFeed)
        {
            _lineout = lineout;
            _scriptFeed = scriptFeed;
        }

        /// <summary>
        /// Key and value are joined with a colon, so Hosts.NormalizeHosts receives a one-item list
        /// in key:value form.
        /// </summary>
        public void Handle(BraretroScriptEngine context, HostsCommand cmd)
        {
            // normalize
            var hostsR = Hosts.NormalizeHosts(new[] { cmd.Key + ":" + cmd.Value });

            // A bad entry throws here, before anything is added to the metadata.
            if (hostsR.IsFailure)
                throw new ArgumentException(hostsR.ErrorMsg);

            // The meta hosts are appended, so entries from every hosts command are kept.
            context.Meta.Hosts = context.Meta.Hosts == null
                ? hostsR.Value
                : context.Meta.Hosts.Concat(hostsR.Value).ToArray();

            // output result
            if (_scriptFeed == ScriptFeedBack.InteractiveFeedback)
            {
                foreach (var host in hostsR.Value)
                {
                    _lineout.OutputLine(Properties.Resources.Hosts_Succeeded1, host);
                }
            }
        }
    }
}
