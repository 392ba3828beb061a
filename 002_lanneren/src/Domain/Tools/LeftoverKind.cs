namespace lanneren.Domain.Tools;

/// <summary>What a leftover hit points at: a file, a folder, a shortcut (.lnk) or a registry key.</summary>
public enum LeftoverKind
{
    File,
    Folder,
    Shortcut,
    Registry
}
