using System;
using System.Collections.Generic;

namespace TelvoVex.Common.Wizard
{
    /// <summary>
    /// Drives wizard traversal: it calls the selected step's lifecycle, moves on past
    /// steps that report <see cref="WizardStepResult.Skip"/>, returns to the previous
    /// step on failure, and ends the traversal when a step selects no successor.
    /// </summary>
    public sealed class WizardNavigator
    {
        #region Constructors

        /// <summary>
        /// <paramref name="show"/> is called whenever a step succeeded and should be displayed.
        /// <paramref name="finish"/> is called once after the last step has completed.
        /// </summary>
        public WizardNavigator(Action<IWizardStep> show, Action finish)
        {
            if (show == null)
            {
                throw new ArgumentNullException(nameof(show));
            }

            if (finish == null)
            {
                throw new ArgumentNullException(nameof(finish));
            }

            _show   = show;
            _finish = finish;
        }

        #endregion

        #region Properties

        /// <summary>The step currently shown, or null before <see cref="Start"/>.</summary>
        public IWizardStep Current { get; private set; }

        /// <summary>True after the last step reported itself complete (or none was selected).</summary>
        public bool IsFinished { get; private set; }

        private readonly Action<IWizardStep>             _show;
        private readonly Action                          _finish;
        /// <summary>
        /// Maps each step to the step that was current when it was reached going forward; Back
        /// follows this map. A step reached again by another path gets a new predecessor.
        /// </summary>
        private readonly Dictionary<IWizardStep, IWizardStep> _previous = new Dictionary<IWizardStep, IWizardStep>();

        #endregion

        #region Methods

        /// <summary>Begins traversal at the given first step (null ends it immediately).</summary>
        public void Start(IWizardStep first)
        {
            _Display(first, true);
        }

        /// <summary>Previously shown predecessor of a step, used when going back.</summary>
        public IWizardStep PreviousOf(IWizardStep step)
        {
            IWizardStep previous;

            return step != null && _previous.TryGetValue(step, out previous) ? previous : null;
        }

        /// <summary>
        /// Tries to advance to <see cref="IWizardStep.NextStep"/>. Returns false and stays
        /// on the current step when the step rejects the selection or input (Fail).
        /// </summary>
        public bool Next()
        {
            if (Current == null || IsFinished)
            {
                return false;
            }

            // ToNext runs before NextStep is read, so a step can pick its successor based on input
            // it checked in ToNext.
            if (Current.ToNext() == WizardStepResult.Fail)
            {
                return false;
            }

            var next = Current.NextStep;

            if (next != null)
            {
                // The link is recorded before the next step is shown, so a failing or
                // backward-skipping next step can still return here.
                _previous[next] = Current;
            }

            _Display(next, true);

            return true;
        }

        /// <summary>Steps back to the previously shown step; no-op at the first step.</summary>
        public void Back()
        {
            var previous = PreviousOf(Current);

            if (previous == null)
            {
                return;
            }

            _Display(previous, false);
        }

        private void _Display(IWizardStep step, bool forward)
        {
            // Showing the current step again does nothing; once finished, no further navigation
            // runs.
            if (IsFinished || (step != null && ReferenceEquals(step, Current)))
            {
                return;
            }

            if (step == null)
            {
                IsFinished = true;

                // IsFinished is set before the callback, so a callback that calls Next or Start
                // again does nothing.
                _finish();

                return;
            }

            var current = Current;

            // Current is set before BeginStep, so a skipping step can advance through Next, which
            // needs Current to be this step.
            Current = step;

            switch (step.BeginStep())
            {
                case WizardStepResult.Ok:

                    _show(step);

                    break;

                case WizardStepResult.Skip:

                    if (forward)
                    {
                        if (!Next())
                        {
                            // The skipped step's own ToNext failed, so the view goes back to the
                            // step that was shown before.
                            Current = current; // cannot skip forward; stay on the previous step

                            return;
                        }
                    }
                    else
                    {
                        Back();
                    }

                    break;

                default:

                    // A failing step returns to its predecessor; with no predecessor (as for the
                    // first step) nothing is shown and Next stops working until Start is called
                    // again.
                    if (PreviousOf(step) != null)
                    {
                        Back();
                    }
                    else
                    {
                        Current = null;
                    }

                    break;
            }
        }

        #endregion
    }
}
