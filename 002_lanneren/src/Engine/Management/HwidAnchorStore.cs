using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace lanneren.Engine.Management
{
    /// <summary>
    /// The hardware fingerprints this machine had when its HWID was first chosen, kept in the user
    /// vault so a later hardware change still finds the HWID the server knows.
    /// </summary>
    public static class HwidAnchorStore
    {
        private const string EntryKey = "HwidAnchor";

        private sealed class Anchor
        {
            public string Hwid { get; set; }
            public string Legacy { get; set; }
            public string NoGpu { get; set; }
            public string Core { get; set; }
            public string Source { get; set; }
            public List<string> Candidates { get; set; } = new List<string>();
        }

        private static Anchor Load()
        {
            try { return JsonConvert.DeserializeObject<Anchor>(UserDataVault.ReadEntry(EntryKey) ?? "") ?? new Anchor(); }
            catch (JsonException) { return new Anchor(); }
        }

        private static void Save(Anchor a) => UserDataVault.WriteEntry(EntryKey, JsonConvert.SerializeObject(a));

        public static void PersistLocal(string hwid, string legacy, string noGpu, string core, string source, IEnumerable<string> candidates)
        {
            if (string.IsNullOrWhiteSpace(hwid)) return;
            var a = Load();
            a.Hwid = hwid.Trim();
            a.Legacy = legacy;
            a.NoGpu = noGpu;
            a.Core = core;
            a.Source = source;
            a.Candidates = (candidates ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Save(a);
        }

        /// <summary>The stored HWID and fingerprints, blank ones dropped, without repeats.</summary>
        public static IReadOnlyList<string> ReadFrozenFingerprints()
        {
            var a = Load();
            return new[] { a.Hwid, a.Legacy, a.NoGpu, a.Core }.Concat(a.Candidates ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
