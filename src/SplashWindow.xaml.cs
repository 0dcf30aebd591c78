/*
 * Shows a borderless splash window while a startup task supplied by the caller runs, then fades it
 * out. ShowForStartupAsync shows the window and waits until its content has painted. It then runs
 * the startup work alongside a three-second minimum delay, and reports an early close as
 * cancellation. SetStatus updates the status line during that work, and FadeOutAsync animates the
 * opacity to zero without closing the window.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System;
using System.Threading.Tasks;
using MelriDor.Localization;

namespace MelriDor;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        UiLocalization.Apply(this);
    }

    public async Task ShowForStartupAsync(Func<Task> initializeAsync)
    {
        if (initializeAsync == null)
        {
            throw new ArgumentNullException(nameof(initializeAsync));
        }

        Dispatcher.VerifyAccess();
        // Continuations run asynchronously, so completing these sources from inside
        // ContentRendered or Closed does not resume this method within the event handler.
        var rendered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler renderedHandler = (_, _) => rendered.TrySetResult(true);
        EventHandler closedHandler = (_, _) =>
        {
            // Closing before the first render cancels the render wait, and that await then throws
            // TaskCanceledException.
            rendered.TrySetCanceled();
            closed.TrySetResult(true);
        };

        ContentRendered += renderedHandler;
        Closed += closedHandler;
        try
        {
            Show();
            await rendered.Task.ConfigureAwait(true);

            // Startup begins only after rendering, so the splash is visible first, and the delay
            // keeps it up for at least three seconds even if startup is quick.
            var minimumDisplay = Task.Delay(TimeSpan.FromSeconds(3));
            var startup = initializeAsync();
            var work = Task.WhenAll(minimumDisplay, startup);
            if (await Task.WhenAny(work, closed.Task).ConfigureAwait(true) == closed.Task)
            {
                // Even after an early close, startup is awaited to completion, so its exception
                // surfaces before the cancellation is reported.
                await work.ConfigureAwait(true);
                throw new OperationCanceledException("Startup splash was closed.");
            }
            await work.ConfigureAwait(true);
        }
        finally
        {
            ContentRendered -= renderedHandler;
            Closed -= closedHandler;
        }
    }

    public void SetStatus(string status)
    {
        if (StatusText != null)
        {
            StatusText.Text = status;
        }
    }

    public async Task FadeOutAsync()
    {
        if (!IsVisible)
        {
            return;
        }
        var completion = new TaskCompletionSource<bool>();
        EventHandler closedHandler = (_, _) => completion.TrySetResult(true);
        var animation = new DoubleAnimation
        {
            From = Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(520),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        animation.Completed += (_, _) => completion.TrySetResult(true);
        Closed += closedHandler;
        try
        {
            BeginAnimation(OpacityProperty, animation);
            await completion.Task.ConfigureAwait(true);
        }
        finally
        {
            Closed -= closedHandler;
        }
    }
}
