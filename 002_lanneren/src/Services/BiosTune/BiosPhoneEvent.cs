/*
 * Immutable record holding an id with kind, key and text strings.
 */
namespace lanneren.Services.BiosTune;

internal sealed record BiosPhoneEvent(int Id, string Kind, string Key, string Text);
