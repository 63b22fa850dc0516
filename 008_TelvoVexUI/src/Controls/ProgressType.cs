namespace TelvoVex.UI.Controls {
	/// <summary>
	/// Chooses how progress is drawn; see each member for its behaviour.
	/// </summary>
	public enum ProgressType {
		// Jump to frame (Width of ContentControl) instantly on progress change.
		Simple,

		// Always same value (fixed overlap length). Fluent movement.
		Marquee,

		// Calculated overlap of step width. Fluent on progress per step.
		DetailedMarquee,

		// Present an sized progress bar at the bottom.
		Full
	}
}
