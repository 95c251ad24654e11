/*
 * Holds one tray balloon message (title, text, display time, icon, a tag used to match newer
 * messages, and a click callback) and forwards a click to that callback. Disposing clears the
 * stored values and raises a flag, so a queued message that was replaced can be recognised and
 * skipped before it is shown.
 */
namespace DUC40 {
    using System;

    using System.Windows.Forms;
    using ducapi;

    public class Notification : IDisposable {
        #region Constructor

        /// <summary>
        /// Stores the values as given without checking them, so a null title, tip, tag or callback
        /// is accepted.
        /// </summary>
        public Notification(string title, string tip, int timeout, ToolTipIcon icon, object tag, EventHandler clickedEvent) {
            this._title = title;
            this._tip = tip;
            this._timeout = timeout;
            this._icon = icon;
            this._tag = tag;
            this._clickedEvent = clickedEvent;
        }
        #endregion
        #region IDisposable Members

        ~Notification() {
            Dispose(false);
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the explicit path (isDisposing true) clears the fields and sets the flag; the
        /// finalizer call changes nothing. A second Dispose returns at once.
        /// </summary>
        protected virtual void Dispose(bool isDisposing) {
            if(_alreadyDisposed) return;
            if(isDisposing) {
                this._alreadyDisposed = true;
                this._timeout = 0;
                this._tip = null;
                this._title = null;
                this._tag = null;
                this._clickedEvent = null;
            }
        }

        #endregion
        #region Properties

        private bool _alreadyDisposed = false;
        private string _title = null;
        private string _tip = null;
        private int _timeout = 0;
        private ToolTipIcon _icon;
        private object _tag = null;
        private EventHandler _clickedEvent;


        public object Tag {
            get { return this._tag; }
        }
        public string Title {
            get { return this._title; }
        }
        public string Tip {
            get { return this._tip; }
        }
        public int Timeout {
            get { return this._timeout; }
        }
        public ToolTipIcon Icon {
            get { return this._icon; }
        }
        public bool AlreadyDisposed {
            get { return this._alreadyDisposed; }
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Raises the callback with this object as sender and empty arguments. Any exception it
        /// throws is logged and not rethrown. After Dispose the callback is null, so a click does
        /// nothing.
        /// </summary>
        public void NotificationClicked() {
            try {
                if(this._clickedEvent != null) this._clickedEvent(this, EventArgs.Empty);
            } catch(Exception e) {
                Logging.Add(e);
            }
        }
        #endregion
    }
}
