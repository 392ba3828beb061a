namespace lanneren.Services;

/// <summary>One playback device in the overlay mixer; Kind is "game", "talk" or "bus".</summary>
internal sealed record MixerBus(string Id, string Name, string Kind, float Volume, bool Mute, bool Virtual);

/// <summary>One application's sessions on a playback device, shown as one row.</summary>
internal sealed record MixerApp(string BusId, int Pid, string Process, string Name, string BusName, float Volume, bool Mute, bool IsGame, bool Playing);
