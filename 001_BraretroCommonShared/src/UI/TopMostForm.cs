/*
 * Base form whose window is created with the topmost extended style, so it sits above normal
 * windows.
 */
using System.Windows.Forms;

namespace Braretro.Common.Shared.UI
{
    public class TopMostForm : System.Windows.Forms.Form
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 8;  // WS_EX_TOPMOST

                return cp;
            }
        }
    }
}
