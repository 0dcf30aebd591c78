/*
 * Application start: routes unhandled errors to ApplicationErrors, shows the splash while the main
 * window is built, then shows the main window, asks for the interface language and only then
 * starts the drive port discovery. The application ends when the main window closes.
 */
using System.Windows;
using MelriDor.Infrastructure;
using MelriDor.Localization;

namespace MelriDor;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ApplicationErrors.Initialize(this);
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            ApplicationErrors.HandleUnexpected(args.Exception, "User interface");
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            ApplicationErrors.ReportTerminating((Exception)args.ExceptionObject, "Unhandled exception");

        MainWindow? main = null;
        var splash = new SplashWindow();
        try
        {
            await splash.ShowForStartupAsync(() =>
            {
                splash.SetStatus(UiLocalization.T("Loading workspace…"));
                main = new MainWindow(waitForLanguageSelection: true);
                return Task.CompletedTask;
            });
            await splash.FadeOutAsync();
        }
        catch (OperationCanceledException)
        {
            Shutdown();
            return;
        }
        finally
        {
            splash.Close();
        }

        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main!.Show();
        ApplicationErrors.MarkReady();
        await main.ShowLanguageSelectionAsync();
        await main.StartLanguageSelectedWorkspaceAsync();
    }
}
