/*
 * Builds the final, read-only page of a publish wizard. Back and Cancel are disabled, the message
 * and details show only when given, and an optional three-part link line calls back when clicked.
 * FitLayout caps one chosen child at the height its siblings leave over, and this page makes the
 * details box that child so long details don't push the page past its space.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Wizard.Common
{
    /// <summary>
    /// Last wizard step of a publish: shows its result, its details and an optional link.
    /// </summary>
    public partial class PublishResultStep : WizardPage
    {
        private readonly System.Action _linkClicked;

        public PublishResultStep(WizardWindow window, string heading, string message, string details,
            string[] linkLine, System.Action linkClicked)
            : base(window)
        {
            InitializeComponent();
            // Gives the details box whatever height the other parts of the layout leave.
            layout.Fit = this.details;
            DisableBackButton = true;
            DisableCancelButton = true;
            Heading = heading;
            Icon = BrandingImage("PublishToWeb");
            this.message.Text = message;
            if (string.IsNullOrEmpty(message))
                this.message.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(details))
            {
                this.details.Text = ToTextBoxLines(details);
                this.details.Visibility = Visibility.Visible;
            }

            _linkClicked = linkClicked;
            // The link line needs exactly three parts: the text before the link, the link text and
            // the text after, e.g. {"See ", "the log", " for more."}. Any other count hides the
            // line.
            if (linkLine == null || linkLine.Length != 3)
            {
                this.linkLine.Visibility = Visibility.Collapsed;
            }
            else
            {
                linkBefore.Text = linkLine[0];
                linkText.Text = linkLine[1];
                linkAfter.Text = linkLine[2];
                // With no message or details above it, the link line drops its margin so no gap is
                // left for the missing text.
                if (string.IsNullOrEmpty(message) && string.IsNullOrEmpty(details))
                {
                    this.linkLine.Margin = new Thickness(0);
                }
            }
        }

        public override void FocusFirst()
        {
            // Focuses the details only when they are shown; otherwise nothing is focused.
            if (details.Visibility == Visibility.Visible)
                details.Focus();
        }

        public static string ToTextBoxLines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            // Carriage-return pairs are folded first so they don't become two breaks. For example,
            // "a\r\nb\rc\n" becomes "a", "b" and "c" on three lines, with the trailing break
            // trimmed.
            return text.Replace("\r\n", "\n").Replace("\r", "\n")
                .Replace("\n", System.Environment.NewLine).TrimEnd();
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            _linkClicked?.Invoke();
        }
    }

    /// <summary>
    /// A grid whose <see cref="Fit"/> control is given the height left over from its other
    /// children, down to a minimum height.
    /// </summary>
    public class FitLayout : Grid
    {
        public const double MinFitHeight = 48;

        public FrameworkElement Fit { get; set; }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            // With unbounded height there is no leftover to share, so the grid measures normally.
            if (Fit != null && Fit.Visibility == Visibility.Visible &&
                !double.IsInfinity(constraint.Height))
            {
                // Starts from the Fit control's own vertical margins, then adds each shown sibling
                // measured at unlimited height.
                var others = Fit.Margin.Top + Fit.Margin.Bottom;
                foreach (UIElement child in Children)
                {
                    if (!ReferenceEquals(child, Fit) && child.Visibility != Visibility.Collapsed)
                    {
                        child.Measure(new System.Windows.Size(constraint.Width, double.PositiveInfinity));
                        others += child.DesiredSize.Height;
                    }
                }
                // For example, a grid 400 high with siblings taking 300 leaves 100. Siblings
                // taking 380 leave 20, which is raised to the 48 minimum.
                var available = System.Math.Max(MinFitHeight, constraint.Height - others);
                // Small differences are ignored because changing MaxHeight causes another measure
                // pass.
                if (System.Math.Abs(Fit.MaxHeight - available) > 0.5)
                    Fit.MaxHeight = available;
            }
            return base.MeasureOverride(constraint);
        }
    }
}
