/*
 * Code-behind for a form that holds a log file path and start and end offsets, returning the
 * offsets as integers or -1 when the text is not a plain non-negative number.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System;
    using System.Windows.Controls;
    
    public partial class TruncateLogControl : UserControl
    {
        public TruncateLogControl()
        {
            InitializeComponent();
        }

        public string FilePath
        {
            // Surrounding whitespace and then double quotes are stripped, so a pasted "C:\x.log"
            // with its quotes still gives a usable path.
            get { return filePath.Text.Trim().Trim('"'); }
            set { filePath.Text = value; }
        }

        public int StartLocation
        {
            get
            {
                // Text such as "-3", "abc" or an empty box fails to parse as unsigned and yields
                // -1, which the window treats as invalid.
                if(uint.TryParse(startLocation.Text, out uint val)) return (int)val;
                return -1;
            }
            set { startLocation.Text = value.ToString(); }
        }

        public int EndLocation
        {
            get
            {
                if(uint.TryParse(endLocation.Text, out uint val)) return (int)val;
                return -1;
            }
            set { endLocation.Text = value.ToString(); }
        }
    }
}
