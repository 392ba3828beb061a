using System.Speech.Synthesis;
using lanneren.Core;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

/// <summary>Spoken cues: the start and end of an FPS measurement (App.FpsMeasureVoice) and the
/// PRO session cues ("pro-on", "pro-off"; App.ProDetectVoice is checked by the caller).
/// One synthesizer on its own queue; a failure (no voice installed) stays silent.</summary>
internal static class FpsMeasureVoice
{
    private static readonly object Sync = new();
    private static SpeechSynthesizer? _voice;

    public static void Cue(bool start)
    {
        if (Application.Current is not App app || !app.FpsMeasureVoice) return;
        Speak(start ? LangExtension.Get("fps_voice_start", "Measuring FPS") : LangExtension.Get("fps_voice_end", "Measurement saved"),
              app.FpsMeasureVoiceVolume);
    }

    public static void ProCue(string cue) => Speak(ProText(cue), ProVolume());

    public static void ProCueSequence(string[] cues)
    {
        foreach (var cue in cues) ProCue(cue);
    }

    /// <summary>Takes the volume from the settings for the next cue.</summary>
    public static void ApplyVolume()
    {
        lock (Sync) if (_voice != null) _voice.Volume = Math.Clamp(ProVolume(), 0, 100);
    }

    private static int ProVolume() => (Application.Current as App)?.ProVoiceVolume ?? 40;

    private static string ProText(string cue) => cue switch
    {
        "pro-on" => LangExtension.Get("pro_voice_on", "PRO mode on"),
        "pro-off" => LangExtension.Get("pro_voice_off", "PRO mode off"),
        _ => cue,
    };

    private static void Speak(string text, int volume)
    {
        try
        {
            lock (Sync)
            {
                _voice ??= new SpeechSynthesizer();
                _voice.Volume = Math.Clamp(volume, 0, 100);
                _voice.SpeakAsync(text);
            }
        }
        catch (Exception ex) { CrashProbe.Line("FPS voice: " + ex.Message); }
    }
}
