/*
 * Implements the script's meta command, which reads or writes image identity and metadata on the
 * script engine's context. A blank key prints every built-in field and then the custom items. A
 * key with a blank value prints that one field. A key with a value sets it and, under interactive
 * feedback, echoes the new pair. Namespace, name and release live on context.Image, which is
 * rebuilt on each change; the other built-in fields live in Meta.Metadata, and any other key goes
 * to Meta.CustomMetadata.
 */
using System;
using PelvaZa.Config;
using Braretro.Cmd.Output;
using Braretro.Cmd.Images;
using Braretro.Cmd.Properties;
using Braretro.Cmd.BraretroScript.CommandGrammar;
using Braretro.Common.Utility;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class MetaHandler
    {
        private readonly LineOutput _lineOutput;
        private readonly ScriptFeedBack _feedback;

        public MetaHandler(LineOutput lineOutput, ScriptFeedBack feedback)
        {
            _lineOutput = lineOutput;
            _feedback = feedback;
        }

        public void Handle(BraretroScriptEngine context, MetaCommand cmd)
        {
            //
            var isGetCommand = string.IsNullOrWhiteSpace(cmd.Key) || string.IsNullOrWhiteSpace(cmd.Value);
            //
            if (isGetCommand && string.IsNullOrWhiteSpace(cmd.Key))
            {
                // A blank key lists everything even when a value was given. A key whose value is
                // blank or whitespace falls through to the single get below, so a field can never
                // be set to blank through this command.
                _HandleGetAll(context);
                return;
            }
            //
            // Get specific parameter
            //
            else if (isGetCommand)
            {
                //
                _HandleGet(context, cmd.Key);
                return;
            }
            //
            // Set parameter (interactive)
            //
            _HandleSet(context, cmd.Key, cmd.Value);
            //
            if (_feedback == ScriptFeedBack.InteractiveFeedback)
            {
                // The echo reports "tag" under the name release, the same label the get path uses.
                // For example, "meta tag 1.0" passes release and 1.0 to the format.
                OutputResult(StringComparer.CurrentCultureIgnoreCase.Equals("tag", cmd.Key) ? "release" : cmd.Key, cmd.Value);
            }
        }

        /// <summary>
        /// Prints a name and value through the Meta_Succeeded2 resource format; a null part prints
        /// as empty text.
        /// </summary>
        public void OutputResult(string name, string value)
        {
            if (name == null)
                name = string.Empty;
            if (value == null)
                value = string.Empty;
            _lineOutput.OutputLine(Resources.Meta_Succeeded2, name, value);
        }

        // private methods
        private void _HandleGetAll(BraretroScriptEngine context)
        {
            // Built-in fields print in this fixed order. "tag" is absent because the release case
            // already prints the same Tag value.
            _HandleGet(context, "namespace");
            _HandleGet(context, "name");
            _HandleGet(context, "release");
            _HandleGet(context, "description");
            _HandleGet(context, "publisher");
            _HandleGet(context, "title");
            _HandleGet(context, "version");
            _HandleGet(context, "website");
            //
            foreach (var item in context.Meta.CustomMetadata)
            {
                // Custom items print with the property name as stored, not lowercased like the
                // built-in keys.
                _lineOutput.OutputLine("{0}: {1}", item.Property, item.Value);
            }
        }

        //
        private void _HandleGet(BraretroScriptEngine context, string key)
        {
            //
            switch (key.ToLower())
            {
                case "namespace":
                    // Built-in keys are matched through ToLower and printed lowercased, so the key
                    // "Name" prints as "name".
                    _lineOutput.OutputLine("{0}: {1}", key.ToLower(), context.Image.Namespace);
                    break;
                case "name":
                    _lineOutput.OutputLine("{0}: {1}", key.ToLower(), context.Image.Name);
                    break;
                case "release":
                case "tag":
                    // Both "release" and "tag" read the image's Tag and print it under the label
                    // release.
                    _lineOutput.OutputLine("{0}: {1}", "release", context.Image.Tag);
                    break;
                case "description":
                    _lineOutput.OutputLine("{0}: {1}", key.ToLower(), context.Meta.Metadata.Description);
                    break;
                case "publisher":
                    _lineOutput.OutputLine("{0}: {1}", key.ToLower(), context.Meta.Metadata.Publisher);
                    break;
                case "title":
                    _lineOutput.OutputLine("{0}: {1}", key.ToLower(), context.Meta.Metadata.Title);
                    break;
                case "version":
                    _lineOutput.OutputLine("{0}: {1}", key.ToLower(), context.Meta.Metadata.Version);
                    break;
                case "website":
                    _lineOutput.OutputLine("{0}: {1}", key.ToLower(), context.Meta.Metadata.Website);
                    break;
                default:
                    // If none of the above options are matched go here and try to match any of the custom metadata
                    // items the user has defined. If after this we still have no match it means the user
                    // is attempting to read a non-existing custom metadata item.
                    foreach (var item in context.Meta.CustomMetadata)
                    {
                        // Every matching custom item prints, so a key that was set more than once
                        // prints once per stored item. A key with no match prints nothing at all.
                        if (item.Property.CaseInsensitiveEquals(key))
                        {
                            _lineOutput.OutputLine("{0}: {1}", item.Property, item.Value);
                        }
                    }
                    break;
            }
        }

        private void _HandleSet(BraretroScriptEngine context, string key, string value)
        {
            //
            switch (key.ToLower())
            {
                case "namespace":
                    // Each identity change builds a new Image from the new part plus the other two
                    // parts of the current image.
                    context.Image = Image.Create(Namespace.Parse(value, "image name"), context.Image.Name, context.Image.Tag);
                    break;
                case "name":
                    context.Image = Image.Create(context.Image.Namespace, Name.Parse(value), context.Image.Tag);
                    break;
                case "release":
                case "tag":
                    // The release value is wrapped in a Release directly, with no Parse step like
                    // the one namespace and name go through.
                    context.Image = Image.Create(context.Image.Namespace, context.Image.Name, new Release(value));
                    break;
                case "description":
                    // The remaining built-in fields are written into Meta.Metadata in place.
                    context.Meta.Metadata.Description = value;
                    break;
                case "publisher":
                    context.Meta.Metadata.Publisher = value;
                    break;
                case "title":
                    context.Meta.Metadata.Title = value;
                    break;
                case "version":
                    context.Meta.Metadata.Version = value;
                    break;
                case "website":
                    context.Meta.Metadata.Website = value;
                    break;
                default:
                    // If none of the above options are matched we know we're dealing with a custom metadata item so add it to XTI.
                    context.Meta.CustomMetadata.Add(new CustomMetadataItem(key, value));
                    break;
            }
        }
    }
}
