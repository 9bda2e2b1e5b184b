/*
 * Declares message-box button values and an event handler type taking a source and EventArgs.
 */
using System;

namespace Utils.Forms
{
	public enum MessageBoxButtonValue
	{
		Yes,
		All,
		No,
		Cancel
	}

	public delegate void MessageBoxEventHandler(object source, EventArgs e);
}
