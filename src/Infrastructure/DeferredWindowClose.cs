/*
 * Cancels each close request until the cleanup task finishes, then closes the window again with
 * approval. If cleanup fails, the flags are reset so a later close retries, and the failure
 * callback runs only if the window is still open.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace MelriDor.Infrastructure {
    /// <summary>
    /// Defers closing a window until a single asynchronous cleanup operation completes.
    /// </summary>
    public sealed class DeferredWindowClose {
        readonly Window _window;
        readonly Func<Task> _cleanup;
        readonly Action<Exception>? _onFailure;
        bool _requested;
        bool _approved;
        bool _closed;

        public DeferredWindowClose(Window window, Func<Task> cleanup, Action<Exception>? onFailure) {
            _window = window ?? throw new ArgumentNullException(nameof(window));
            _cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
            _onFailure = onFailure;
            _window.Closed += (_, _) => _closed = true;
        }

        public void OnClosing(CancelEventArgs e) {
            _window.Dispatcher.VerifyAccess();
            // The second Closing event, raised by Close from CloseApproved, passes through here
            // because _approved is set.
            if (_approved || _closed) return;
            e.Cancel = true;
            // Repeated close attempts while cleanup runs are cancelled without starting a second
            // cleanup.
            if (_requested) return;
            _requested = true;
            CompleteCloseAsync();
        }

        async void CompleteCloseAsync() {
            try {
                await Task.Yield();
                await _cleanup();
            } catch (Exception ex) {
                _approved = false;
                _requested = false;
                if (!_closed) _onFailure?.Invoke(ex);
                return;
            }
            CloseApproved();
        }

        void CloseApproved() {
            if (_closed) return;
            _approved = true;
            try {
                _window.Close();
            } finally {
                // If another Closing handler cancelled, the window stays open and the flags reset
                // so the next close runs cleanup again.
                if (!_closed) { _approved = false; _requested = false; }
            }
        }
    }
}
