/*
 * Defines a destination record holding an id and title, and an exception for failed sends that
 * carries an Uncertain flag set by the thrower and false by default.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;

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
