/*
 * Carries the chosen message box button to event handlers; Result is settable, so handlers can
 * change it afterwards.
 */
using System;

namespace Utils.Forms
{
    public class MessageBoxEventArgs:EventArgs
    {
        private MessageBoxButtonValue result;

        public MessageBoxEventArgs(MessageBoxButtonValue result)
        {
            Result = result;
        }

        public MessageBoxButtonValue Result
        {
            get { return result; }
            set { result = value; }
        }
    }
}
