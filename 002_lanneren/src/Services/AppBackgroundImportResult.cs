namespace lanneren.Services;

/// <summary>Why a picked background file was or was not taken (SettingsV words its message from it).</summary>
public enum AppBackgroundImportStatus { Success, Invalid, TooBig, ResultUnsafe, Failed }

/// <summary>Outcome of AppBackgroundService.ImportFromFiles; Message is "" unless an error said more.</summary>
public readonly record struct AppBackgroundImportResult(AppBackgroundImportStatus Status, string Message);
