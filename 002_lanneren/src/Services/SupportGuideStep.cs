using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Services;

/// <summary>One step of a support guide: what to do, where to navigate, which control to focus, and an optional value.</summary>
public readonly record struct SupportGuideStep(string Do, string Nav, string Focus, string Value);
