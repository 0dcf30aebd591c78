/*
 * Asks for the application password before a protected action and ends with DialogResult true only
 * when the password is accepted. Enter or Continue starts one check at a time: the typed text is
 * taken, the box is cleared, and verification runs on the thread pool. Two flags prevent a second
 * check while one is running and stop the window from being touched after it closes. Escape or
 * Cancel ends the dialog with false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MelriDor.Diagnostics;
using MelriDor.Infrastructure;
using MelriDor.Security;

namespace MelriDor
{
    public partial class PasswordPromptWindow : Window
    {
        private bool _isChecking;
        private bool _isClosed;

        internal bool IsClosed => _isClosed;

        internal PasswordPromptWindow(ProtectedAction action)
        {
            InitializeComponent();
            Closed += Panel_Closed;
            Title = ActionAuthorization.GetTitle(action);
            ActionTitleText.Text = Title;
            ActionDescriptionText.Text = ActionAuthorization.GetDescription(action) + " Verification is remembered for this application session.";
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            ActionPassword.Focus();
        }

        private async void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            await VerifyPasswordAsync();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private async void ActionPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await VerifyPasswordAsync();
            }
        }

        private async Task VerifyPasswordAsync()
        {
            // Ignores a second Enter or click while a check is pending, and any call after the
            // window has closed.
            if (_isChecking || _isClosed) return;
            string? password = null;
            try
            {
                // SecurePassword returns a copy, which is disposed here; it is used only to test
                // for empty input without creating a string.
                using (var securePassword = ActionPassword.SecurePassword)
                {
                    if (securePassword.Length == 0)
                    {
                        ErrorText.Text = "Enter the application password to continue.";
                        ActionPassword.Focus();
                        return;
                    }
                }

                // The flag is set before Clear, so the PasswordChanged handler leaves the checking
                // message in place.
                _isChecking = true;
                SetCheckingState(true);
                ErrorText.Text = "Checking password...";
                password = ActionPassword.Password;
                ActionPassword.Clear();

                bool isValid = await Task.Run(() => PasswordVerifier.VerifyPassword(password));
                // If the window has closed, the application is shutting down, or the owning main
                // window is faulted, the result is dropped silently.
                if (_isClosed || Dispatcher.HasShutdownStarted || Owner is MainWindow { IsApplicationFaulted: true }) return;
                if (!IsVisible)
                {
                    ErrorText.Text = "Verification was interrupted. Enter the password again to continue.";
                    return;
                }
                if (isValid)
                {
                    // Setting DialogResult ends the modal dialog with true.
                    DialogResult = true;
                }
                else
                {
                    ErrorText.Text = "Incorrect password. Try again or cancel this action.";
                }
            }
            catch (Exception exception) when (!FailurePolicy.IsFatal(exception))
            {
                // Only the exception type name is reported, so no message text from the failure is
                // passed on.
                ApplicationErrors.Report(new InvalidOperationException("Management action authorization failed (" + exception.GetType().Name + ")."), "Management action authorization", false);
                if (!_isClosed && IsVisible && !Dispatcher.HasShutdownStarted)
                {
                    ErrorText.Text = "The password could not be checked. Please try again.";
                }
            }
            finally
            {
                password = null;
                _isChecking = false;
                // Controls are re-enabled only while the window is still open, and focus returns
                // only if it is visible.
                if (!_isClosed && !Dispatcher.HasShutdownStarted)
                {
                    SetCheckingState(false);
                    if (IsVisible)
                    {
                        ActionPassword.Focus();
                    }
                }
            }
        }

        private void PasswordWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is handled here because the Cancel button is not marked IsCancel; it ends the
            // dialog with false.
            if (e.Key != Key.Escape || _isClosed) return;
            e.Handled = true;
            DialogResult = false;
        }

        private void ActionPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (!_isChecking && ErrorText is not null) ErrorText.Text = string.Empty;
        }

        private void SetCheckingState(bool checking)
        {
            ContinueButton.IsEnabled = !checking;
            ActionPassword.IsEnabled = !checking;
        }

        private void Panel_Closed(object? sender, EventArgs e)
        {
            _isClosed = true;
            // Clearing drops the entered text once the window closes.
            ActionPassword.Clear();
        }
    }
}
