/*
 * Choices of UI language and of how layout direction is set.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Runtime.CompilerServices;

namespace MelriDor.Localization;

public enum UiLanguage
{
    English,
    Persian
}

public enum UiLayoutDirection { Inherit, Localized, MaintainLTR }
