/*
 * Notification entry pairing its source, title, text and tone with the action that opens it.
 */
using System;

namespace lanneren.Services;

internal sealed record NotifyItem(NotifyPrefs.Source Source, string Title, string Text, string Tone, Action Open);
