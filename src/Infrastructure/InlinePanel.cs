/*
 * Base of the panels that the main window shows inline in its InlinePanelHost instead of as
 * separate windows. A panel has a Title, an Owner set by the host, and a DialogResult; setting
 * DialogResult closes it. Close raises Closed once and completes Completion with the result,
 * which is null when the panel closed without one. DismissForShutdown closes it the same way.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelriDor.Infrastructure;

public class InlinePanel : UserControl
{
    private readonly TaskCompletionSource<bool?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool? _dialogResult;

    public string Title { get; set; } = string.Empty;

    public MainWindow? Owner { get; set; }

    public bool IsClosed { get; private set; }

    public Task<bool?> Completion => _completion.Task;

    public event EventHandler? Closed;

    public bool? DialogResult
    {
        get => _dialogResult;
        set
        {
            _dialogResult = value;
            Close();
        }
    }

    public void Close()
    {
        if (IsClosed)
            return;
        IsClosed = true;
        _completion.TrySetResult(_dialogResult);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void DismissForShutdown() => Close();
}
