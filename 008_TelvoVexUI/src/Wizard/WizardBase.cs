using System;
using System.Collections.Generic;

namespace TelvoVex.UI.Wizard
{
    /// <summary>
    /// A wizard's pages and shared state; its WizardForm shows them from StartPage on.
    /// </summary>
    public class WizardBase : IDisposable
    {
        public WizardBase(WizardForm formWizard)
        {
            WizardForm = formWizard;
        }

        public WizardForm WizardForm { get; private set; }

        public WizardPageControl StartPage { get; set; }

        /// <summary>
        /// Starts the wizard over at its start page, when its form shows it.
        /// </summary>
        public virtual void Reset()
        {
            if (WizardForm != null && ReferenceEquals(WizardForm.Wizard, this))
                WizardForm.Wizard = this;
        }

        /// <summary>
        /// Disposes the pages reached from the start page through NextPage.
        /// </summary>
        public virtual void Dispose()
        {
            var seen = new HashSet<WizardPageControl>();
            for (var page = StartPage; page != null && seen.Add(page); page = page.NextPage)
                page.Dispose();
        }
    }
}
