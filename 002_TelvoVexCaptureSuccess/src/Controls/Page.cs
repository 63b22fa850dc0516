/*
 * A container page with a header (held in Text), a description, a validation message, a link to
 * the next page and a completion event.
 */
using System;

namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// Page
    /// </summary>
    public class Page : Container
    {
        public string Header 
        { 
            get => Text; set => Text = value; 
        }

        public string Description { get; set; }

        public string ValidationError { get; set; }

        public event Action<Page, PageCompleteEventArgs> PageComplete;

        public bool IsPageCompleteHandled => this.PageComplete != null;

        public Page NextPage { get; set; }

        public Page(string header, string description)
        {
            this.Header = header;
            this.Description = description;
        }

        /// <summary>
        /// Handlers may set Cancel on args, and the caller still holds that same object after this
        /// returns. With no subscribers, nothing happens.
        /// </summary>
        public void OnPageComplete(PageCompleteEventArgs args)
        {
            if (this.PageComplete != null)
            {
                this.PageComplete(this, args);
            }
        }
    }
}
