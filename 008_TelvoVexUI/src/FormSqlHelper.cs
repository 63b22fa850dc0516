/*
 * Shows a dialog that lists the .mdf paths from the given file paths in a combo box and colors the
 * fixed C# and VB.NET code samples in two read-only rich text boxes. When it closes with OK, it
 * builds an environment variable from the combo box text, and the caller reads it back through
 * AttachDBFilename.
 */
using System.Collections.Generic;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using PelvaZa.Config;
using TelvoVex.Common;


namespace TelvoVex.UI
{
    /// <summary>
    /// Helps setting up the AttachDBFilename environment variable for SQL database files.
    /// </summary>
    public partial class FormSqlHelper : Form
    {
        // private vars
        private EnvironmentVariable _evAttachDBFilename;


        /// <summary>
        /// Stays null until the dialog has closed with OK at least once.
        /// </summary>
        public EnvironmentVariable AttachDBFilename
        {
            get { return _evAttachDBFilename; }
        }

        public FormSqlHelper(IEnumerable<string> aAllFilePaths)
        {
            InitializeComponent();

            this.Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + "SQL";

            _UpdateRichTextboxFormatting();

            List<string> lFilePaths = new List<string>();
            foreach (string lPath in aAllFilePaths)
            {
                // Path.GetExtension keeps the dot and the comparison ignores case, so "data.MDF"
                // is kept and "data.mdf.bak" is not.
                if(String.Compare(Path.GetExtension(lPath), ".mdf", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    lFilePaths.Add(lPath);
                }
            }
            if (lFilePaths.Count > 0)
            {
                this.comboBox1.Items.AddRange(lFilePaths.ToArray());
            }
            // An index is selected only when at least one path was added, so with no .mdf files
            // the combo box starts with no selection.
            if (this.comboBox1.Items.Count > 0)
            {
                this.comboBox1.SelectedIndex = 0;
            }
        }

        /// <summary>Cheesy copy/paste syntax highlighting.</summary>
        private void _UpdateRichTextboxFormatting()
        {
            // c#
            richTextBoxCSharp.SelectionStart = 0;
            // The offsets are fixed, so they depend on the sample text loaded from resources; if
            // that text changes, these numbers must change with it.
            richTextBoxCSharp.SelectionLength = 6;
            richTextBoxCSharp.SelectionColor = Color.Blue;

            Color lColor = Color.FromArgb(43, 145, 175);
            int lIdx = -1;
            string lString = "Environment.";
            // Colors the first two occurrences of "Environment." and leaves the trailing dot out,
            // since the length is 12 - 1 = 11.
            for (int liIdx = 0; liIdx < 2; liIdx++)
            {
                lIdx = richTextBoxCSharp.Text.IndexOf(lString, lIdx + 1);
                richTextBoxCSharp.SelectionStart = lIdx;
                richTextBoxCSharp.SelectionLength = lString.Length - 1;
                richTextBoxCSharp.SelectionColor = lColor;
            }

            Color lStringColor = Color.FromArgb(162, 21, 21);
            int lIdxBegin = -1;
            int lIdxEnd = -1;
            while(true)
            {
                // Each pass starts searching just past the previous closing quote. For quotes at
                // 10 and 20, it colors 10 characters from 10 (the opening quote plus the
                // contents), then resumes at 21.
                lIdxBegin = richTextBoxCSharp.Text.IndexOf('"', lIdxEnd + 1);
                if (lIdxBegin == -1 || lIdxBegin == richTextBoxCSharp.Text.Length)
                {
                    break;
                }
                lIdxEnd = richTextBoxCSharp.Text.IndexOf('"', lIdxBegin + 1);
                richTextBoxCSharp.SelectionStart = lIdxBegin;
                richTextBoxCSharp.SelectionLength = lIdxEnd - lIdxBegin;
                richTextBoxCSharp.SelectionColor = lStringColor;
            }

            // vb.net
            richTextBoxVBNet.SelectionStart = 0;
            richTextBoxVBNet.SelectionLength = 3;
            richTextBoxVBNet.SelectionColor = Color.Blue;

            // This is a second fixed-offset span, from 24 to 33, in the VB.NET sample.
            richTextBoxVBNet.SelectionStart = 24;
            richTextBoxVBNet.SelectionLength = 9;
            richTextBoxVBNet.SelectionColor = Color.Blue;

            Color lStringColorVB = Color.FromArgb(162, 21, 21);
            int lIdxBeginVB = -1;
            int lIdxEndVB = -1;
            while(true)
            {
                lIdxBeginVB = richTextBoxVBNet.Text.IndexOf('"', lIdxEndVB + 1);
                if (lIdxBeginVB == -1 || lIdxBeginVB == richTextBoxVBNet.Text.Length)
                {
                    break;
                }
                lIdxEndVB = richTextBoxVBNet.Text.IndexOf('"', lIdxBeginVB + 1);
                richTextBoxVBNet.SelectionStart = lIdxBeginVB;
                richTextBoxVBNet.SelectionLength = lIdxEndVB - lIdxBeginVB;
                richTextBoxVBNet.SelectionColor = lStringColorVB;
            }
        }

        private void FormSqlHelper_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel and every other close leave the previously built variable unchanged.
            if(this.DialogResult == DialogResult.OK)
            {
                _evAttachDBFilename = new EnvironmentVariable(Resources.SqlAttachDBFilename, this.comboBox1.Text);
            }
        }
    }
}
