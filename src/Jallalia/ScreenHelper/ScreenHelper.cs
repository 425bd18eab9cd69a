/*
 * Defines a destination record holding an id and title, and an exception for failed sends that
 * carries an Uncertain flag set by the thrower and false by default.
 */
using System;

namespace Jallalia.ScreenHelper
{
    internal sealed class CodexDestination
    {
        public string Id;
        public string Title;
    }

    internal sealed class CodexSendException : Exception
    {
        internal readonly bool Uncertain;
        internal CodexSendException(string message, bool uncertain = false) : base(message)
        {
            Uncertain = uncertain;
        }
    }
}
