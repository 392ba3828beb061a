/*
 * Builds static tables of raw function-pointer addresses that read a tray action's private fields:
 * the label, the description, the enabled and confirmation flags, and the title provider and Id.
 * Other code can then fetch these by table slot rather than by direct member access. The static
 * constructor fills every table once, before any instance or static member is used. Each slot
 * holds a managed function pointer cast to nint, so a reader must cast it back to exactly the same
 * signature before calling it.
 */
using System;

namespace lanneren.Core;

public sealed partial class CockpitTrayAction
{
    private readonly Func<string> _titleProvider;
    private readonly string _label;
    private readonly string _description;
    private readonly bool _isEnabled;
    private readonly bool _requiresConfirmation;

    private static nint[] _loggerTable;
    private static nint[] _labelAccessors;
    private static nint[] _descriptionAccessors;
    private static nint[] _isEnabledAccessors;
    private static nint[] _requiresConfirmationAccessors;
    private static nint[] _titleAccessors;

    /// <summary>
    /// Each initializer writes only its own array, so the call order here does not change the
    /// result, and all six arrays are non-null once this finishes.
    /// </summary>
    static CockpitTrayAction()
    {
        InitializeTitleAccessors();
        InitializeRequiresConfirmationAccessors();
        InitializeIsEnabledAccessors();
        InitializeDescriptionAccessors();
        InitializeLabelAccessors();
        InitializeLoggerTable();
    }

    private static unsafe void InitializeLoggerTable()
    {
        _loggerTable = new nint[1];
        _loggerTable[0] = (nint)(delegate*<object, void>)(&LogValue);
    }

    private static string GetLabel(CockpitTrayAction action) => action._label;

    private static unsafe void InitializeLabelAccessors()
    {
        _labelAccessors = new nint[1];
        _labelAccessors[0] = (nint)(delegate*<CockpitTrayAction, string>)(&GetLabel);
    }

    private static string GetDescription(CockpitTrayAction action) => action._description;

    private static unsafe void InitializeDescriptionAccessors()
    {
        _descriptionAccessors = new nint[1];
        _descriptionAccessors[0] = (nint)(delegate*<CockpitTrayAction, string>)(&GetDescription);
    }

    private static bool GetIsEnabled(CockpitTrayAction action) => action._isEnabled;

    private static unsafe void InitializeIsEnabledAccessors()
    {
        _isEnabledAccessors = new nint[1];
        _isEnabledAccessors[0] = (nint)(delegate*<CockpitTrayAction, bool>)(&GetIsEnabled);
    }

    private static bool GetRequiresConfirmation(CockpitTrayAction action) => action._requiresConfirmation;

    private static unsafe void InitializeRequiresConfirmationAccessors()
    {
        _requiresConfirmationAccessors = new nint[1];
        _requiresConfirmationAccessors[0] = (nint)(delegate*<CockpitTrayAction, bool>)(&GetRequiresConfirmation);
    }

    private static Func<string> GetTitleProvider(CockpitTrayAction action) => action._titleProvider;

    /// <summary>
    /// Calls the delegate directly, so a null provider makes this throw NullReferenceException.
    /// </summary>
    private static string InvokeTitleProvider(Func<string> provider) => provider.Invoke();

    private static string GetId(CockpitTrayAction action) => action.Id;

    private static unsafe void InitializeTitleAccessors()
    {
        // Slot 0 yields the provider, slot 1 runs a provider, and slot 2 reads Id, so chaining
        // slot 0 then slot 1 gives the title text.
        _titleAccessors = new nint[3];
        _titleAccessors[0] = (nint)(delegate*<CockpitTrayAction, Func<string>>)(&GetTitleProvider);
        _titleAccessors[1] = (nint)(delegate*<Func<string>, string>)(&InvokeTitleProvider);
        _titleAccessors[2] = (nint)(delegate*<CockpitTrayAction, string>)(&GetId);
    }
}
