/*
 * Applies a script's env command to the engine: the uppercased key is recorded in the engine's key
 * list, any earlier entry for the same key is replaced, and the new "Key=value" entry is stored in
 * the metadata.
 */
using System.Linq;
using Braretro.Cmd.Output;
using PelvaZa.Config;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class EnvHandler
    {
        private readonly LineOutput _lineout;
        private readonly ScriptFeedBack _scriptFeed;

        public EnvHandler(LineOutput lineout, ScriptFeedBack scriptFeed)
        {
            _lineout = lineout;
            _scriptFeed = scriptFeed;
        }

        /// <summary>
        /// Earlier entries are matched case-insensitively, so setting "Path" drops an existing
        /// "PATH=..." before the new entry is added.
        /// </summary>
        public void Handle(BraretroScriptEngine context, EnvCommand cmd)
        {
            // environment variables will be written on container registry becase key with empty value wil make
            //   windows recognize them bacically to delete one.
            context.UppercaseEnvironmentVariablesNotInContainersRegistry.Add(cmd.Key.ToUpper());

            // update environment vars
            var envs = context.Meta.EnvVariables.Where(s => !s.ToUpper().StartsWith(cmd.Key.ToUpper() + "=")).ToList();

            var value = cmd.Value;
            if (value == null)
            {
                // A null value still writes "Key=" with nothing after it.
                envs.Add(cmd.Key + "=");
            }
            else
            {
                // Only a value that both starts and ends with a quote is unwrapped, e.g. "\"a b\""
                // becomes "a b"; path replacement runs afterwards.
                if (value.StartsWith("\"") && value.EndsWith("\"")) value = value.Substring(1, value.Length - 2); // dequote
                envs.Add(cmd.Key + "=" + PathReplacer.ReplacePath(value));
            }

            context.Meta.EnvVariables = envs.ToArray();
            
            // output result
            if (_scriptFeed == ScriptFeedBack.InteractiveFeedback)
                OutputResult(cmd.Key, value);
        }

        /// <summary>
        /// Receives the dequoted value before path replacement; nulls are shown as empty text.
        /// </summary>
        private void OutputResult(string name, string value)
        {
            if (name == null) name = string.Empty;
            if (value == null) value = string.Empty;

            _lineout.OutputLine(Properties.Resources.Env_Succeeded2, name, value);
        }
    }
}
