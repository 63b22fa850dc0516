/*
 * Adds layer images to the engine and, in interactive mode, lists the resulting layer images with
 * the new ones highlighted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Output;

namespace Braretro.Cmd.BraretroScript.Handlers
{
    public class LayerHandler
    {
        private readonly LineOutput _output;
        private readonly ScriptFeedBack _feedback;

        public LayerHandler(LineOutput output, ScriptFeedBack feedback)
        {
            _output = output;
            _feedback = feedback;
        }

        public void Handle(BraretroScriptEngine context, LayerCommand cmd)
        {
            // Read before AddAndResolveImages so the output can tell which images that call added.
            var previous = context.LayerImages;
            context.AddAndResolveImages(cmd.Images);

            if (_feedback == ScriptFeedBack.InteractiveFeedback)
                OutputResult(previous, context.LayerImages);
        }

        private void OutputResult(IEnumerable<DownloadedImages> previous, IEnumerable<DownloadedImages> current)
        {           
            // Images found in the earlier list print plainly; the rest are wrapped in <h> tags,
            // with names shortened by TagDisplay.Trimmed.
            var items = current.Select(i => { return previous.Contains(i) ? i.Source.PrintNameTag(TagDisplay.Trimmed) : "<h>" + i.Source.PrintNameTag(TagDisplay.Trimmed) + "</h>"; });
            _output.OutputLine(Properties.Resources.BraretroShell_CommandLayer_ImagesList, string.Join(", ", items));
        }
    }
}
