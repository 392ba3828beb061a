/*
 * Bindable view model for one game suggestion row, holding its vote count, catalog, remove and
 * voting state. Votes, HasVoted and VoteLabel raise PropertyChanged only when the value actually
 * changes. Votes and HasVoted also announce the derived VotesText or CanVote. The other settable
 * properties raise no notification, so later changes to them do not refresh bound UI.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;

namespace lanneren.Engine.Windows;

public sealed class GameSuggestionRow : INotifyPropertyChanged
{
    private int _votes;
    private bool _hasVoted;

    public string Name { get; set; } = string.Empty;
    public int Votes
    {
        get => _votes;
        set
        {
            if (_votes == value) return;
            _votes = value;
            OnPropertyChanged(nameof(Votes));
            // VotesText is computed from Votes, so it must be announced here or bindings to it
            // would keep showing the old count.
            OnPropertyChanged(nameof(VotesText));
        }
    }
    public string VotesText => Votes.ToString();
    public bool IsInCatalog { get; set; }
    public string InCatalogLabel { get; set; } = string.Empty;
    public Visibility InCatalogVisibility => IsInCatalog ? Visibility.Visible : Visibility.Collapsed;
    public bool CanRemove { get; set; }
    public Visibility RemoveVisibility => CanRemove ? Visibility.Visible : Visibility.Collapsed;
    public bool VotingEnabled { get; set; } = true;
    public bool HasVoted
    {
        get => _hasVoted;
        set
        {
            if (_hasVoted == value) return;
            _hasVoted = value;
            OnPropertyChanged(nameof(HasVoted));
            // CanVote depends on HasVoted, but changing VotingEnabled raises nothing. With
            // VotingEnabled true, setting HasVoted true turns CanVote false.
            OnPropertyChanged(nameof(CanVote));
        }
    }

    public bool CanVote => VotingEnabled && !HasVoted;

    private string _voteLabel = string.Empty;
    public string VoteLabel
    {
        get => _voteLabel;
        set
        {
            if (_voteLabel == value) return;
            _voteLabel = value;
            OnPropertyChanged(nameof(VoteLabel));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
