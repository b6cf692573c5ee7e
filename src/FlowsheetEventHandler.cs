/*
 * Declares the delegate type for flowsheet event handlers taking FlowsheetEventArgs.
 */
namespace PfsCtrl
{
	public delegate void FlowsheetEventHandler(object sender, FlowsheetEventArgs e);
}
