/*
 * Event arguments that carry a canvas and two flags, next and previous, each exposed to script as
 * a read-write property and starting as null or false.
 */
using ValsaVio.Runtime.Interop;
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
    public class DetailEventArgs : ClientEventArgs
    {
        Canvas _canvas = null;
        bool _next = false;
        bool _previous = false;

        /// <summary>
        /// Only the sender reaches the base class; the canvas and flags must be set after
        /// construction.
        /// </summary>
        public DetailEventArgs(object senderObj) : base(senderObj) { }

        [ScriptExport]
        public Canvas canvas
        {
            get { return _canvas; }
            set { _canvas = value; }
        }

        [ScriptExport]
        public bool next
        {
            get { return _next; }
            set { _next = value; }
        }

        [ScriptExport]
        public bool previous
        {
            get { return _previous; }
            set { _previous = value; }
        }
    }
}
