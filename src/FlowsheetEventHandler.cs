using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PfsCtrl
{
	/// <summary>
	/// Signature of the handlers that receive flowsheet events from the control.
	/// </summary>
	public delegate void FlowsheetEventHandler(object sender, FlowsheetEventArgs e);
}
