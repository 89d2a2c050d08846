namespace DraraRel.WindowsAgent.Common.Diagnostics
{
	/// <summary>
	/// Represents the method that will handle the event that indicates <see cref="DiagnosticsApp"/>'s launch was successful.
	/// </summary>
	/// <param name="sender">The sender of the event, which is the <see cref="DiagnosticsApp"/> class.</param>
	/// <param name="e">A <see cref="DiagnosticsCompletedEventArgs"/> instance containing event data.</param>
	public delegate void DiagnosticsCompletedEventHandler(object sender, DiagnosticsCompletedEventArgs e);

	/// <summary>
	/// Represents the method that will handle the event that indicates <see cref="DiagnosticsApp"/> encountered an error upon launch.
	/// </summary>
	/// <param name="sender">The sender of the event, which is the <see cref="DiagnosticsApp"/> class.</param>
	/// <param name="e">A <see cref="DiagnosticsErrorEventArgs"/> instance containing event data.</param>
	public delegate void DiagnosticsErrorEventHandler(object sender, DiagnosticsErrorEventArgs e);
}
