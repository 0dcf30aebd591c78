/*
 * Maps each protected action to dialog texts and passes requests to the owner window's session
 * authorization. It first checks that the window can still show a prompt.
 */
using System;
using System.Threading.Tasks;

namespace MelriDor.Security;

/// <summary>
/// Central application-password authorization policy.
/// </summary>
internal static class ActionAuthorization
{
    internal static async Task<bool> RequestAsync(
        MainWindow owner,
        ProtectedAction action)
    {
        if (owner == null)
        {
            throw new ArgumentNullException(nameof(owner));
        }

        // Returns false without prompting once dispatcher shutdown has begun or the owner is
        // hidden, so the action is refused rather than prompted on a closing window.
        if (owner.Dispatcher.HasShutdownStarted || !owner.IsVisible)
        {
            return false;
        }

        string title = GetTitle(action);
        _ = title;
        return await owner.RequestSessionAuthorizationAsync(action);
    }

    /// <summary>
    /// Any action not listed throws ArgumentOutOfRangeException; GetDescription below does the
    /// same.
    /// </summary>
    internal static string GetTitle(ProtectedAction action) => action switch
    {
        ProtectedAction.ClearServiceArchive => "Delete controller fault records",
        ProtectedAction.SelectMonitoringVariables => "Select monitoring variables",
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    internal static string GetDescription(ProtectedAction action) => action switch
    {
        ProtectedAction.ClearServiceArchive => "Enter the application password to delete controller fault records. The complete controller service archive will also be erased. This cannot be undone.",
        ProtectedAction.SelectMonitoringVariables => "Enter the management password to select monitoring variables and import a MAP file.",
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };
}
