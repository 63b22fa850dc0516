using System.Drawing;
using System.Windows.Forms;
using TelvoVex.Common;

namespace TelvoVex.UI
{
    /// <summary>
    /// Shows one image at its own size in a borderless window, as a splash screen appears; the
    /// form's TransparencyKey lets the image's key colour show through. A click or a key closes it.
    /// </summary>
    public class FormImageOnly : Form
    {
        private Image _image;

        public FormImageOnly()
        {
            Text = CommonSettings.ProductNameFlavored;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            KeyPreview = true;
            Click += (s, e) => Close();
            KeyDown += (s, e) => Close();
        }

        public Image Image
        {
            get { return _image; }
            set
            {
                _image = value;
                BackgroundImage = value;
                if (value != null)
                    ClientSize = value.Size;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _image != null)
                _image.Dispose();
            base.Dispose(disposing);
        }
    }
}
