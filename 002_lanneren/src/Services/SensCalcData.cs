/*
 * Keeps the sensitivity-calculator game catalogue in memory. It first seeds the catalogue from a
 * JSON copy in the local app-data folder, then refreshes it from the server at most every 12 hours
 * unless the caller forces a refresh. LoadAsync serializes callers through a one-slot semaphore
 * and sends the cached version so the server can answer "same". It replaces the list and rewrites
 * the file only when the reply parses to at least one game. Parse turns each JSON entry into a
 * SensGame, and EffectiveRate, Yaw, Convert and the cm/360 helpers derive conversions from those
 * rates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Engine;
using lanneren.Engine.ApiCrypto;

namespace lanneren.Services
{
    /// <summary>
    /// Parse sets every field itself; for games without FOV it writes 0 to MinFov, MaxFov and
    /// DefaultFov, so the 90 default here survives only for entries built elsewhere.
    /// </summary>
    public sealed class SensGame
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public double Rate { get; init; } = 1.0;
        public double Yaw { get; init; } = 0.022;
        public bool HasFov { get; init; }
        public int MinFov { get; init; }
        public int MaxFov { get; init; }
        public int DefaultFov { get; init; } = 90;
        public IReadOnlyDictionary<int, double> FovRates { get; init; } = new Dictionary<int, double>();

        public override string ToString() => Name;
    }

    // Katalog gier kalkulatora czułości: dane z serwera (action=get_sens_calculator), kopia w pliku z poprzedniej sesji.
    // Martwy serwer nie blokuje — zostają dane z pliku.
    public static class SensCalcData
    {
        // YAW wzorcowej gry Source — bazowa skala przeliczeń.
        public const double BaseYaw = 0.022;
        /// <summary>
        /// Range for cm per 360° values, exposed for callers; the methods in this class do not
        /// clamp to it.
        /// </summary>
        public const double Cm360Min = 5, Cm360Max = 100;

        private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(12);
        /// <summary>
        /// Serializes whole LoadAsync runs, network wait included, so a second caller waits and
        /// then usually finds fresh data and returns at once.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static List<SensGame>? _games;  // null = jeszcze nic nie załadowano
        /// <summary>
        /// Set after each fetch attempt, even a failed one, but the freshness check uses it only
        /// while the list is non-empty, so an empty catalogue refetches on every call.
        /// </summary>
        private static DateTime _fetchedUtc;

        public static IReadOnlyList<SensGame> Games => _games ?? (IReadOnlyList<SensGame>)Array.Empty<SensGame>();

        /// <summary>
        /// Creates the folder on every access so WriteCache does not depend on an earlier run
        /// having made it.
        /// </summary>
        private static string CachePath
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanneRen");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "sens-calculator.json");
            }
        }

        // Świeże dane (młodsze niż RefreshEvery) wracają od razu; inaczej pytamy serwer, podając wersję z pliku.
        // `force` omija świeżość.
        public static async Task<IReadOnlyList<SensGame>> LoadAsync(bool force = false)
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The version is read from the file even when the list is already in memory,
                // because the file holds the last accepted reply with its "v".
                var version = "";
                if (_games == null && TryReadCache(out var cached, out version))
                    _games = cached;
                else if (_games != null)
                    TryReadCache(out _, out version);

                // Example: games loaded 3 hours ago and force false returns without touching the
                // network; after 13 hours it fetches.
                if (!force && _games is { Count: > 0 } cur && DateTime.UtcNow - _fetchedUtc < RefreshEvery)
                    return _games;

                // The version is sent only when there are games to keep; with an empty list an
                // empty version asks for the full catalogue rather than a "same" reply.
                var reply = await FetchAsync(_games is { Count: > 0 } ? version : "").ConfigureAwait(false);
                _fetchedUtc = DateTime.UtcNow;
                if (reply?["ok"]?.Value<int?>() != 1) return Games;            // pusta odpowiedź/awaria — dotychczasowe dane zostają
                if (reply["same"]?.Value<int?>() == 1) return Games;           // dostaliśmy dokładnie to, co mamy

                // A games array that is missing, or that parses to zero named entries, keeps the
                // old list and leaves the file untouched.
                if (reply["games"] is JArray arr && Parse(arr) is { Count: > 0 } list)
                {
                    _games = list;
                    WriteCache(reply);
                }
                return Games;
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>
        /// Returns null on timeout, on any exception, or when the body does not start with '{', so
        /// the caller handles every failure the same way.
        /// </summary>
        private static async Task<JObject?> FetchAsync(string version)
        {
            try
            {
                var args = new Dictionary<string, string>
                {
                    ["action"] = "get_sens_calculator",
                    ["api_user"] = ApiSecrets.Login(),
                    ["api_password"] = ApiSecrets.Pass(),
                    ["secret_code"] = ApiSecrets.Hash(),
                    ["v"] = version,
                };
                var http = new SwApiClient();
                // Martwy serwer NIE blokuje: limit czasu z boku, dane z poprzedniej sesji wystarczą.
                var task = http.PostRequestAsync("https://api.sensdata.example/", args);
                var first = await Task.WhenAny(task, Task.Delay(FetchTimeout)).ConfigureAwait(false);
                if (first != task) return null;
                var raw = (await task.ConfigureAwait(false)).Trim();
                return raw.StartsWith('{') ? JObject.Parse(raw) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the file yields at least one game; version can still be filled
        /// when it returns false.
        /// </summary>
        private static bool TryReadCache(out List<SensGame> games, out string version)
        {
            games = new List<SensGame>();
            version = "";
            try
            {
                if (!File.Exists(CachePath)) return false;
                var reply = JObject.Parse(File.ReadAllText(CachePath));
                version = (string?)reply["v"] ?? "";
                if (reply["games"] is JArray arr) games = Parse(arr);
                return games.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private static void WriteCache(JObject reply)
        {
            // Write errors are swallowed: the in-memory list is already updated, and the next
            // session simply fetches again.
            try { File.WriteAllText(CachePath, reply.ToString(Formatting.None)); } catch { }
        }

        private static List<SensGame> Parse(JArray array)
        {
            var list = new List<SensGame>(array.Count);
            foreach (var item in array)
            {
                // Unnamed entries are skipped, so positions in the reply and in the list can
                // differ.
                var name = (string?)item["game_name"] ?? "";
                if (name.Length == 0) continue;

                var fovRates = new Dictionary<int, double>();
                // Keys that are not integers are dropped from the FOV table.
                if (item["fov_rates"] is JObject rates)
                    foreach (var prop in rates.Properties())
                        if (int.TryParse(prop.Name, out int fov))
                            fovRates[fov] = (double)prop.Value!;

                // has_fov alone is not enough; without a fov_config object the game is treated as
                // fixed-FOV.
                var hasFov = (bool?)item["has_fov"] == true && item["fov_config"] is JObject;

                // A missing id falls back to the 1-based position in the output list.
                list.Add(new SensGame
                {
                    Id = (int?)item["id"] ?? list.Count + 1,
                    Name = name,
                    Rate = (double?)item["conversion_rate"] ?? 1.0,
                    Yaw = (double?)item["yaw"] ?? BaseYaw,
                    HasFov = hasFov,
                    MinFov = !hasFov ? 0 : (int?)item["fov_config"]!["min_fov"] ?? 60,
                    MaxFov = !hasFov ? 0 : (int?)item["fov_config"]!["max_fov"] ?? 120,
                    DefaultFov = !hasFov ? 0 : (int?)item["fov_config"]!["default_fov"] ?? 90,
                    FovRates = fovRates
                });
            }
            return list;
        }

        // Gra bez FOV: rate z serwera. Z FOV: rate z tabeli dla danego FOV, a gdy go brak — rate domyślnego FOV
        // przeskalowany stosunkiem tangensów połówek kąta.
        public static double EffectiveRate(SensGame game, int fov)
        {
            // A non-positive server rate becomes 1.0, and a fov of 0 or less means the game's
            // default FOV.
            var rate = game.Rate > 0 ? game.Rate : 1.0;
            if (!game.HasFov) return rate;
            if (fov <= 0) fov = game.DefaultFov > 0 ? game.DefaultFov : 90;
            if (game.FovRates.TryGetValue(fov, out var exact)) return exact;

            var baseFov = game.DefaultFov > 0 ? game.DefaultFov : 90;
            var baseRate = game.FovRates.TryGetValue(baseFov, out var known) ? known : rate;
            var baseHalf = baseFov * Math.PI / 360;
            var half = fov * Math.PI / 360;
            if (half <= 0 || baseHalf <= 0) return baseRate;
            // Example: default FOV 90 with table rate 1.0 and no entry for 110 gives 1.0·tan
            // 45°/tan 55° ≈ 1/1.428 ≈ 0.700.
            return baseRate * Math.Tan(baseHalf) / Math.Tan(half);
        }

        // Yaw per gra liczony z rate; przy nieużytecznym rate — yaw z karty gry albo BaseYaw.
        public static double Yaw(SensGame game, int fov)
        {
            // Example: rate 2.0 gives yaw 0.011; a rate of NaN or 0 falls back to the stored yaw,
            // then to BaseYaw.
            var r = EffectiveRate(game, fov);
            return double.IsFinite(r) && r > 0 ? BaseYaw / r
                : game.Yaw > 0 ? game.Yaw : BaseYaw;
        }

        /// <summary>
        /// Example: sens 2 at 400 dpi, from a rate-1.0 game to a rate-0.5 game at 800 dpi, gives
        /// 2·(0.5/1)·(400/800) = 0.5.
        /// </summary>
        public static double Convert(double sens, SensGame from, int fromFov, SensGame to, int toFov, double dpiFrom, double dpiTo)
            => sens * (EffectiveRate(to, toFov) / EffectiveRate(from, fromFov)) * (dpiFrom / dpiTo);

        /// <summary>
        /// 914.4 is 360° × 2.54 cm per inch; example: 800 dpi, sens 1, yaw 0.022 gives 914.4/17.6 ≈
        /// 51.95 cm.
        /// </summary>
        public static double Cm360(double dpi, double sens, double yaw) => 914.4 / (dpi * sens * yaw);

        /// <summary>
        /// Cm360 solved for sens; a zero input yields infinity, which Round turns into "".
        /// </summary>
        public static double SensFromCm360(double cm360, double dpi, double yaw) => 914.4 / (dpi * yaw * cm360);

        // Do 6 miejsc po przecinku, inwariant kultury; wartości niedodatnie i nieskończone dają "".
        public static string Round(double value)
            => double.IsFinite(value) && value > 0 ? Math.Round(value, 6).ToString("0.######", CultureInfo.InvariantCulture) : "";
    }
}
