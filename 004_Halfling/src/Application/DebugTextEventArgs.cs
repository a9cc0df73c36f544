/*
 * Event arguments that carry a text buffer: each AppendDebugText call adds text to it, and
 * GetDebugText returns everything appended so far as one string.
 */
using System;
using System.Text;

namespace Halfling.Application
{
    public class DebugTextEventArgs : EventArgs
    {
        private readonly StringBuilder _sb = new();

        public void AppendDebugText(string text)
        {
            _sb.Append(text);
        }

        public string GetDebugText()
        {
            return _sb.ToString();
        }
    }
}
