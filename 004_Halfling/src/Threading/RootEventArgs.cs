using System;

namespace Halfling.Threading
{
	/// <summary>
	/// Arguments of the events raised when a node joins a rooted tree or is about to leave it.
	/// Handlers read the node's state directly; the arguments carry nothing more.
	/// </summary>
	public class RootEventArgs : EventArgs
	{
	}
}
