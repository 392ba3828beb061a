/*
 * Immutable records describe catalog avatars, each with four image strings, and the categories
 * that group them; both pick a Polish or English display name.
 */
using System.Collections.Generic;

namespace lanneren.Services;

/// <summary>
/// Official avatar catalog.
/// </summary>
internal sealed record OfficialAvatar(
    string Id,
    string Category,
    string NamePl,
    string NameEn,
    string Webp128,
    string Webp512,
    string Png128,
    string Png512)
{
    /// <summary>
    /// Recomputed on every read, so it follows the current language; any code other than "pl" gets
    /// the English name.
    /// </summary>
    public string Name => FriendsApi.Lang() == "pl" ? NamePl : NameEn;
}

internal sealed record OfficialAvatarCategory(
    string Id,
    string NamePl,
    string NameEn,
    IReadOnlyList<OfficialAvatar> Items)
{
    /// <summary>
    /// Uses the same language rule as avatar names.
    /// </summary>
    public string Name => FriendsApi.Lang() == "pl" ? NamePl : NameEn;
}
