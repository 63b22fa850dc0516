namespace TelvoVex.UI.Transforms {
	using System.ComponentModel;
	using System.Windows;
	using TelvoVex.CaptureSuccess.Controls;

	/// <summary>
	/// To be implemented by every type that renders a section of the wizard.
	/// </summary>
	public interface IRenderer : INotifyPropertyChanged {
		/// <summary>
		/// Redeclared with new so it hides the inherited PropertyChanged event.
		/// </summary>
		new event PropertyChangedEventHandler PropertyChanged;
		Page Page { get; set; }

		/// <summary>
		/// Cancel any running worker thread within a section.
		/// </summary>
		bool TryCancel();

		/// <summary>
		/// Raises PropertyChanged for propName.
		/// </summary>
		void NotifyPropertyChanged(string propName);
	}
}
