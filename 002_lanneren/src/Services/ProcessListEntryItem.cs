/*
 * Holds the bindable state of one row in a process list: name, icon, PID text, timer flags, a skip
 * badge, a remove button and relaunch options. Most properties write their private field through
 * SetField, which assigns the value and raises PropertyChanged only when it differs from the
 * stored one, so repeated identical writes cause no UI work. The plain auto-properties and the
 * computed IsActive raise nothing, so changes to them reach bindings only when those bindings are
 * evaluated again. IsCatalogOwned is the one setter with a side effect: a real change also updates
 * RemoveButtonVisibility.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Services;

/// <summary>
/// Observable backing item for each process shown in the
/// timer-resolution process list view. Holds the process name, its icon
/// and a PID label for the row.
///
/// Mutable properties raise <see cref="PropertyChanged"/> so the
/// <c>DataTemplate</c> bindings update in place.
/// </summary>
public sealed class ProcessListEntryItem : INotifyPropertyChanged
{
    private string _processName;
    private ImageSource? _iconSource;
    private bool _timerEnabled;
    private bool _isTimerProfile;
    private string _pidInfoText;
    private bool _isSelected;
    private int _listIndex;

    /// <summary>
    /// Set by whoever builds the row (an object initialiser or ProcessListIconHelper.CreateEntry);
    /// null until then despite the non-nullable type.
    /// </summary>
    public string ProcessName
    {
        get => _processName;
        set => SetField(ref _processName, value, nameof(ProcessName));
    }

    public ImageSource? IconSource
    {
        get => _iconSource;
        set => SetField(ref _iconSource, value, nameof(IconSource));
    }

    public bool TimerEnabled
    {
        get => _timerEnabled;
        set => SetField(ref _timerEnabled, value, nameof(TimerEnabled));
    }

    public bool IsTimerProfile
    {
        get => _isTimerProfile;
        set => SetField(ref _isTimerProfile, value, nameof(IsTimerProfile));
    }

    /// <summary>
    /// Computed from TimerEnabled, but setting TimerEnabled raises a notice only for TimerEnabled
    /// and not for IsActive.
    /// </summary>
    public bool IsActive => TimerEnabled;

    /// <summary>
    /// Human-readable PID indicator shown under the process name in the row.
    /// </summary>
    public string PIDInfoText
    {
        get => _pidInfoText;
        set => SetField(ref _pidInfoText, value, nameof(PIDInfoText));
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value, nameof(IsSelected));
    }

    public int ListIndex
    {
        get => _listIndex;
        set => SetField(ref _listIndex, value, nameof(ListIndex));
    }

    /// <summary>
    /// These auto-properties keep plain values with no change notice, so they should be filled in
    /// before the row is bound. The numeric ones start at 0 and KillByName starts at false.
    /// </summary>
    public int InstanceCount { get; set; }

    public int PrimaryPid { get; set; }

    /// <summary>The process (first instance when rows are grouped by name) the process killer closes.</summary>
    public int ProcessId { get; set; }

    /// <summary>Close every instance of the name rather than the one process.</summary>
    public bool KillByName { get; set; }

    public double RamUsageMB { get; set; }

    public bool IsMonitorOnly { get; set; }

    public double IconOpacity { get; set; }

    /// <summary>
    /// Visibility fields start at their default, Visible, so the skip badge, the remove button and
    /// the kill/relaunch controls show until a value is assigned. The string fields start null.
    /// </summary>
    private Visibility _skipBadgeVisibility;
    private string _skipBadgeText;
    private string _skipReasonTooltip;
    private Brush? _skipBadgeBackground;
    private Brush? _skipBadgeBorder;
    private Brush? _skipBadgeForeground;

    public Visibility SkipBadgeVisibility
    {
        get => _skipBadgeVisibility;
        set => SetField(ref _skipBadgeVisibility, value, nameof(SkipBadgeVisibility));
    }

    public string SkipBadgeText
    {
        get => _skipBadgeText;
        set => SetField(ref _skipBadgeText, value, nameof(SkipBadgeText));
    }

    public string SkipReasonTooltip
    {
        get => _skipReasonTooltip;
        set => SetField(ref _skipReasonTooltip, value, nameof(SkipReasonTooltip));
    }

    public Brush? SkipBadgeBackground
    {
        get => _skipBadgeBackground;
        set => SetField(ref _skipBadgeBackground, value, nameof(SkipBadgeBackground));
    }

    public Brush? SkipBadgeBorder
    {
        get => _skipBadgeBorder;
        set => SetField(ref _skipBadgeBorder, value, nameof(SkipBadgeBorder));
    }

    public Brush? SkipBadgeForeground
    {
        get => _skipBadgeForeground;
        set => SetField(ref _skipBadgeForeground, value, nameof(SkipBadgeForeground));
    }

    private bool _isCatalogOwned;
    private Visibility _removeButtonVisibility;

    public bool IsCatalogOwned
    {
        get => _isCatalogOwned;
        set
        {
            // SetField returns true only on a real change, so RemoveButtonVisibility is rewritten
            // only then. On a new row, setting false changes nothing and the button keeps its
            // default Visible; true collapses it, and a later false shows it again.
            if (SetField(ref _isCatalogOwned, value, nameof(IsCatalogOwned)))
            {
                RemoveButtonVisibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// This can also be set directly, which can leave it out of step with IsCatalogOwned until that
    /// flag next changes.
    /// </summary>
    public Visibility RemoveButtonVisibility
    {
        get => _removeButtonVisibility;
        set => SetField(ref _removeButtonVisibility, value, nameof(RemoveButtonVisibility));
    }

    private Visibility _killRelaunchUiVisibility;

    public Visibility KillRelaunchUiVisibility
    {
        get => _killRelaunchUiVisibility;
        set => SetField(ref _killRelaunchUiVisibility, value, nameof(KillRelaunchUiVisibility));
    }

    private bool _relaunchOnReturn;
    private string _relaunchCommandHint;
    private string _relaunchStatusText;

    public bool RelaunchOnReturn
    {
        get => _relaunchOnReturn;
        set => SetField(ref _relaunchOnReturn, value, nameof(RelaunchOnReturn));
    }

    public string RelaunchCommandHint
    {
        get => _relaunchCommandHint;
        set => SetField(ref _relaunchCommandHint, value, nameof(RelaunchCommandHint));
    }

    public string RelaunchStatusText
    {
        get => _relaunchStatusText;
        set => SetField(ref _relaunchStatusText, value, nameof(RelaunchStatusText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, string propertyName)
    {
        // Uses the default equality for T: value equality for strings, bools, numbers and
        // Visibility, and for brushes and image sources whatever Equals their types define.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Raises the event on the calling thread, with no dispatching.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
