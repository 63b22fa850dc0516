/*
 * Base control with a text value and an event that fires only when OnPropertyChanged is called,
 * not when Text is set.
 */
using System;

namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// Control
    /// </summary>
    public class Control 
    {
        public string Text { get; set; }

        public event Action<Control> PropertyChanged;

        public Control()
        {
        }

        public void OnPropertyChanged()
        {
            this.PropertyChanged?.Invoke(this);
        }
    }
}
