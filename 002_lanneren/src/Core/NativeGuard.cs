using System;

namespace lanneren.Core;

/// <summary>Circuit breaker dla modułów na P/Invoke, które potrafią zawiesić cały proces (np. porty PawnIO z LHM,
/// które wykryły dziurawy sterownik i wieszają się deterministycznie). Przed operacją oznaczamy flagę moduł=1,
/// a po powrocie z niej =0. Process-kill, zawieszenie w natywnym kodzie, hang — wszystkie zostawiają 1 na dysku.
/// Na kolejny start (i reszta tego samego dnia) moduł robi auto-off bez pytania. Brak zapisu (np. data/ read-only)
/// → guard nie działa, ale app nie pada.</summary>
internal static class NativeGuard
{
    private static readonly object Sync = new();
    private static readonly System.Collections.Generic.Dictionary<string, (System.IO.FileStream? s, int depth, bool off)> Modules = new();

    private static string Dir => System.IO.Path.Combine(AppPaths.Data, "crash");

    public static bool IsOff(string module)
    {
        lock (Sync) return Get(module).off;
    }

    public static Scope Enter(string module)
    {
        lock (Sync)
        {
            var st = Get(module);
            // Only the outermost Enter writes the in-flight marker, so nested or concurrent scopes
            // on the same module share a single 1 on disk until the last one disposes.
            if (st.depth++ == 0) Write(st.s, 1);   // in-flight dopiero od zera
            Modules[module] = st;
        }
        return new Scope(module);
    }

    private static (System.IO.FileStream? s, int depth, bool off) Get(string module)
    {
        if (Modules.TryGetValue(module, out var have)) return have;
        var state = ((System.IO.FileStream?)null, 0, false);
        try
        {
            System.IO.Directory.CreateDirectory(Dir);
            var path = System.IO.Path.Combine(Dir, $"native-{module}.flag");
            var offPath = System.IO.Path.Combine(Dir, $"native-{module}.off");
            var today = System.DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            // An .off file carries a date; once the date differs from today the module is
            // re-enabled and the old .flag is consulted again.
            if (System.IO.File.Exists(offPath) && System.IO.File.ReadAllText(offPath).Trim() == today) state.Item3 = true;
            else if (System.IO.File.Exists(path))
            {
                var b = System.IO.File.ReadAllBytes(path);
                if (b is not null && b.Length >= 1 && b[0] == 1)
                // poprzednie uruchomienie padło w tym module (np. process-kill w PawnIO) → dzisiaj off.
                {
                    System.IO.File.WriteAllText(offPath, today);
                    // The flag is cleared so that tomorrow's start does not re-disable the module
                    // from the same stale crash.
                    System.IO.File.WriteAllBytes(path, [0]);   // zerujemy flagę — o wyłączeniu decyduje już plik .off z dzisiejszą datą.
                    state.Item3 = true;
                    HangDump.Log($"NativeGuard: poprzednie uruchomienie padło w {module}, dziś {module} wyłączone");
                }
            }
            // The stream stays open for the process lifetime, so later writes only seek and
            // overwrite byte 0 instead of reopening the file.
            if (!state.Item3) state.Item1 = new System.IO.FileStream(path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
        }
        catch { /* data/ read-only itd. — guard nie działa, ale app nie pada */ }
        // State is cached even after a failure, so a read-only folder yields a null stream and
        // Write becomes a no-op instead of retrying I/O on every call.
        Modules[module] = state;
        return state;
    }

    private static void Write(System.IO.FileStream? file, byte value)
    {
        if (file is null) return;
        try
        {
            // seek+write+flush na trzymanym otwartym FileStream — flaga trafia na dysk od razu.
            file.Position = 0;
            file.WriteByte(value);
            file.Flush();
        }
        catch { /* best-effort */ }
    }

    public readonly struct Scope(string? module) : System.IDisposable
    {
        public void Dispose()
        {
            if (module is null) return;
            lock (Sync)
            {
                var st = Get(module);
                // The depth > 0 check keeps an extra Dispose from driving the count negative and
                // writing 0 while another scope is still inside.
                if (st.depth > 0 && --st.depth == 0) Write(st.s, 0);
                Modules[module] = st;
            }
        }
    }
}
