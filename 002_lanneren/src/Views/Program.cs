/*
 * Helpers for the selected app: they build its settings and backup folder paths, count changes to
 * the Steam launch choice, raise its process priority and collect supported features from JSON.
 */
using System.Security.Principal;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using lanneren.Core;
using lanneren.Engine;
using H.NotifyIcon;
using lanneren.Properties.Langs;
using System.IO;
using System.Net.Http;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Engine.Windows;
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Reflection.Metadata;
using System.IO.Compression;
using NAudio.Wave;
using Path = System.IO.Path;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV : UserControl, IDisposable, ITrayRestorable
{

    /// <summary>
    /// Both paths differ only in "set" versus "reset"; a null selection throws, while a null Id or
    /// Name becomes "".
    /// </summary>
    private string NviProfile() => _games.GetInstallFolder(_selected!.Id ?? "", "set", "app", _selected.Name ?? "");
    private string NviBackup() => _games.GetInstallFolder(_selected!.Id ?? "", "reset", "app", _selected.Name ?? "");

    /// <summary>
    /// Each change bumps the serial once; sender and args are ignored.
    /// </summary>
    private void Steam_LaunchChoice_Changed(object? sender, EventArgs e) => _steamChoiceSerial++;

    /// <summary>
    /// A missing Exe is passed as "".
    /// </summary>
    private bool ApplyGameProcessScheduling() => _games.Priority("abovenormal", _selected!.Exe ?? "");
    private bool HasNvidiaBackup() => _nvcp.HasBackup();

/// <summary>Minimaler JSON-Feature-Auszug: nur Keys mit <c>supported: true</c>.</summary>
    private static void GamesOptimizeCapsFlatten(JsonElement features, ref OptimizableAppsCaps acc)
    {
        // EnumerateObject throws unless features is a JSON object.
        foreach (JsonProperty kv in features.EnumerateObject())
        {
            // Only a literal JSON true counts, so "true" as a string or 1 is skipped.
            if (kv.Value.TryGetProperty("supported", out JsonElement o) && o.ValueKind == JsonValueKind.True)
                acc.@set.Add(kv.Name);
        }
    }
}
