/*
 * Resumes a saved BIOS tuning session once per process, after startup. It loads the active
 * non-demo session, waits for login, and asks the phone link whether the session already ended on
 * the server; if so, it stores the session as aborted. While the phone window is still open, it
 * restarts the heartbeat. A session left on the verify screen gets a fresh BIOS snapshot, which is
 * compared with the frozen plan for its step. The result is shown in a toast and pushed to the
 * phone. Every exception is swallowed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace lanneren.Services.BiosTune
{
    internal static class BiosTuneResume
    {
        /// <summary>
        /// Set to 1 atomically and never reset, so any later call returns at once.
        /// </summary>
        private static int _started;
        private static string T(string key, string fallback) => lanneren.Core.LangExtension.Get(key, fallback);

        public static async Task RunAsync()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            try
            {
                var s = BiosTuneStore.ActiveSession();
                if (s == null || s.Demo) return;
                // Polls login up to 36 times at 5-second intervals, about three minutes, then
                // continues whether or not login happened.
                for (int i = 0; i < 36; i++)
                {
                    if (App.Current?.IsLoggedIn == true) break;
                    await Task.Delay(5000).ConfigureAwait(false);
                }
                var loggedIn = App.Current?.IsLoggedIn == true;
                // Only a definite true aborts the session; false or null falls through.
                if (loggedIn && (await BiosPhoneLink.EndedOnServerAsync(s.Id).ConfigureAwait(false)) == true)
                {
                    s.Status = "aborted";
                    s.FinishedUtc = DateTime.UtcNow;
                    s.PhoneUntilUtc = null;
                    BiosTuneStore.SaveSession(s);
                    return;
                }
                var phoneOn = loggedIn && s.PhoneUntilUtc is DateTime u0 && u0 > DateTime.UtcNow;
                if (phoneOn) BiosPhoneLink.StartHeartbeat(s.Id, s.PhoneUntilUtc!.Value);
                if (s.Screen != "verify") return;
                var t = Task.Run(() => BiosTuneDiagnosis.From(lanneren.Scripts.SystemOpt.BiosGuideSnapshot.Capture()));
                // Capture gets 90 seconds; on timeout, nothing is shown or sent.
                if (t != await Task.WhenAny(t, Task.Delay(90000)).ConfigureAwait(false)) return;
                var cur = await t.ConfigureAwait(false);
                // A plan is used only when the frozen plans belong to the current step; Sub is
                // clamped, so Sub 5 with 3 plans picks index 2.
                var plan = s.Frozen != null && s.FrozenStep == s.Step && s.Frozen.Count > 0 ? s.Frozen[Math.Clamp(s.Sub, 0, s.Frozen.Count - 1)] : null;
                var rows = plan == null ? null : BiosPhoneLink.VerifyRows(plan, cur);
                // Counts rows whose "ok" is boolean false; rows without a boolean "ok" are not
                // counted.
                int wrong = rows?.Count(r => r["ok"] is bool b && !b) ?? 0;
                ShowToast(wrong > 0 ? T("bt_resume_toast_bad", "Po restarcie część wartości jest inna niż w planie. Kliknij, żeby zobaczyć w przewodniku.")
                                    : T("bt_resume_toast_ok", "Odczytałem BIOS po restarcie. Kliknij, żeby sprawdzić zmiany w przewodniku."));
                if (phoneOn && plan != null)
                {
                    var st = BiosTuneRules.ForStep(s.Step, cur, s);
                    await BiosPhoneLink.UpdateAsync(s.Id, BiosPhoneLink.Pkg(st, plan, cur, "verify", Array.Empty<string>(), rows))
                        .ConfigureAwait(false);
                }
            }
            catch { }
        }

        private static void ShowToast(string line)
        {
            try
            {
                var xml = new XmlDocument();
                xml.LoadXml("<toast duration=\"short\" launch=\"lanneren://bios\" activationType=\"protocol\"><visual><binding template=\"ToastGeneric\"><text></text><text></text></binding></visual><audio silent=\"true\" /></toast>");
                var texts = xml.GetElementsByTagName("text");
                texts[0].AppendChild(xml.CreateTextNode(T("bt_resume_toast_title", "Konfigurator BIOS")));
                texts[1].AppendChild(xml.CreateTextNode(line));
                ToastNotificationManager.CreateToastNotifier("MelteRa.LanneRen").Show(new ToastNotification(xml));
            }
            catch { }
        }
    }
}
