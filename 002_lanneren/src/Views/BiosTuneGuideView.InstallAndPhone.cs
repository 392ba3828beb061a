/*
 * Runs three flows of the BIOS tuning guide view: downloading and installing the benchmark tool
 * with live progress, pausing the session, and linking a phone by QR code and pulling its notes
 * back into the session. Each flow changes view fields and then calls Render, and Save persists
 * the session after it changes. Busy flags are cleared in finally blocks, so a failure or early
 * return never leaves the view stuck in a busy state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services.Bench;
using lanneren.Services.BiosTune;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
namespace lanneren.Views {
public sealed partial class BiosTuneGuideView : UserControl {
	private async Task StartInstall() {
		this._installing = true;
		this._installFrac = 0.0;
		this._testNote = "";
		// The token source exists only while an install runs, because the finally block disposes
		// it and sets it to null.
		this._installCts = new CancellationTokenSource();
		this.Render();
		try {
			try {
				BenchManifest m = await BenchInstaller.FetchManifestAsync(this._installCts.Token, true).ConfigureAwait(true);
				// This return still runs the finally block, which clears the installing flag and
				// renders the note.
				if (m == null) {
					this._testNote = BiosTuneGuideView.T("bt_g_dl_err_manifest", "Nie udało się pobrać informacji o narzędziu. Sprawdź internet i spróbuj ponownie.");
					return;
				}
				// Progress<T> posts to the context it was created on, so this callback can touch
				// the bar and text even though the install runs inside Task.Run.
				Progress<BenchDownloadProgress> progress = new Progress<BenchDownloadProgress>((BenchDownloadProgress p) => {
					// Example: Done 52428800 of Total 104857600 gives 0.5, so the bar shows 50 and
					// the text shows 50 z 100 MB. If Total is 0, the fraction is 0 and the bar
					// turns indeterminate.
					this._installFrac = p.Total > 0L ? (double)p.Done / p.Total : 0.0;
					if (this._dlBar != null) {
						this._dlBar.IsIndeterminate = this._installFrac <= 0.0;
						this._dlBar.Value = this._installFrac * 100.0;
					}
					if (this._dlText != null) {
						this._dlText.Text = p.Stage == "verify"
							? BiosTuneGuideView.T("bt_g_dl_verify", "Sprawdzam pliki i podpis…")
							: string.Format(CultureInfo.CurrentCulture, BiosTuneGuideView.T("bt_g_dl_mb", "Pobieram… {0:0} z {1:0} MB"), p.Done / 1048576.0, p.Total / 1048576.0);
					}
				});
				CancellationToken ct = this._installCts.Token;
				await Task.Run(() => BenchInstaller.InstallAsync(m, progress, ct)).ConfigureAwait(true);
			} catch (OperationCanceledException) {
				this._testNote = BiosTuneGuideView.T("bt_g_dl_cancelled", "Pobieranie anulowane.");
			} catch (Exception) {
				this._testNote = BiosTuneGuideView.T("bt_g_dl_err", "Pobieranie się nie udało. Spróbuj ponownie za chwilę.");
			}
		} finally {
			this._installing = false;
			this._installCts?.Dispose();
			this._installCts = null;
			this.Render();
		}
	}

	private async Task PauseAsync() {
		BiosTuneSessionData session = this._session;
		string screen = session.Screen;
		// On these screens a step has been entered but not yet tested. Any answer other than Yes
		// leaves the status unchanged.
		if (screen == "verify" || screen == "test" || screen == "decide" || screen == "baseline_fail") {
			OptimizePromptChoice choice = await OptimizeConfirmWindow.ShowYesNoAsync(BiosTuneGuideView.T("bt_g_pause_q_title", "W BIOS-ie mogą być niesprawdzone ustawienia"), BiosTuneGuideView.T("bt_g_pause_q_body", "Krok jest wpisany, ale test jeszcze się nie odbył. Niestabilna pamięć może psuć zapisywane pliki. Wstrzymać mimo to? (Bezpieczniej: wpisz ostatnie dobre albo wczytaj zapisany profil.)"), null, null).ConfigureAwait(true);
			if (choice != OptimizePromptChoice.Yes) {
				return;
			}
		}
		session.Status = "paused";
		this.Log(session.Step, "paused", "", null, null, null, null, null, "");
		this.Save();
		this.Render();
	}

	private async Task StartPhoneLink() {
		// This prevents a second link request while one is still in flight.
		if (this._phoneBusy || this._session == null) {
			return;
		}
		this._phoneBusy = true;
		this._phoneError = "";
		this.Render();
		try {
			string expectedKey;
			// PhonePkg also returns the key that is later stored as _phoneSyncedKey. If it returns
			// null, the array { 1 } is sent instead.
			BiosPhoneLink.OpenResult result = await BiosPhoneLink.OpenAsync(this._session.Id, this.PhonePkg(out expectedKey) ?? new[] { 1 });
			if (!result.Ok) {
				string mess;
				switch (result.Error) {
					case "need_pro":
						mess = BiosTuneGuideView.T("bt_g_phone_e_pro", "Konfigurator na telefonie jest w PRO i w trialu.");
						break;
					case "auth":
						mess = BiosTuneGuideView.T("bt_g_phone_e_auth", "Zaloguj się ponownie i spróbuj jeszcze raz.");
						break;
					case "rate_limited":
					// Both error codes give the same message, and any unknown code falls to the
					// default message.
					case "limit":
						mess = BiosTuneGuideView.T("bt_g_phone_e_limit", "Za dużo kodów naraz. Spróbuj za chwilę.");
						break;
					case "not_deployed":
						mess = BiosTuneGuideView.T("bt_g_phone_e_soon", "Ta funkcja jeszcze nie działa na serwerze.");
						break;
					default:
						mess = BiosTuneGuideView.T("bt_g_phone_e_fail", "Nie udało się utworzyć kodu. Sprawdź internet i spróbuj ponownie.");
						break;
				}
				this._phoneError = mess;
				// The finally block still clears _phoneBusy and renders the error.
				return;
			}
			BitmapImage qr = await QrCodeImageHelper.TryCreateAsync(result.Url, 6);
			this._phoneQr = qr;
			this._phoneUrl = result.Url;
			this._phoneSyncedKey = expectedKey;
			this._session.PhoneUntilUtc = result.UntilUtc;
			BiosPhoneLink.StartHeartbeat(this._session.Id, result.UntilUtc);
			this.Save();
		} finally {
			this._phoneBusy = false;
			this.Render();
		}
	}

	private async Task PullPhoneAsync(string key) {
		try {
			if (this._session == null) {
				return;
			}
			List<BiosPhoneEvent> list = await BiosPhoneLink.PullAsync(this._session.Id, this._session.PhoneEventId);
			if (list == null) {
				return;
			}
			// Events gathered for a different key are dropped. Because _phonePulledFor is set
			// before the empty check, they are dropped even when this batch is empty.
			if (this._phonePulledFor != key) {
				this._phoneEvents.Clear();
			}
			this._phonePulledFor = key;
			if (!list.Any<BiosPhoneEvent>()) {
				return;
			}
			this._phoneEvents.AddRange(list);
			// The highest event Id becomes the cursor for the next PullAsync call.
			this._session.PhoneEventId = Enumerable.Max<BiosPhoneEvent>(list, (BiosPhoneEvent e) => e.Id);
			// All note texts come first and all photo readings after them, so the original event
			// order is not kept. Blank notes are skipped.
			List<string> line = Enumerable.ToList<string>(Enumerable.Concat<string>(Enumerable.Select(Enumerable.Where<BiosPhoneEvent>(list, (BiosPhoneEvent e) => e.Kind == "note" && !string.IsNullOrWhiteSpace(e.Text)), (BiosPhoneEvent e) => e.Text.Trim()), Enumerable.Select(Enumerable.Where<BiosPhoneEvent>(list, (BiosPhoneEvent e) => e.Kind == "photo"), (BiosPhoneEvent e) => BiosTuneGuideView.T("bt_g_phone_photo", "odczyt ze zdjęcia: ") + BiosTuneGuideView.PhotoText(e.Text))));
			if (line.Any<string>()) {
				// Each new line is prefixed and joined under the existing note. The length filter
				// drops the existing note when it is empty.
				this._userNote = string.Join("\n", Enumerable.Where(Enumerable.Concat(new string[]
				{
					this._userNote.Trim()
				}, Enumerable.Select(line, delegate(string n)
				{
					return BiosTuneGuideView.T("bt_g_phone_note_prefix", "Z telefonu: ") + n;
				})), (string s) => s.Length > 0));
			}
			this.Save();
			// The view is re-rendered only on the verify screen.
			if (this._session.Screen == "verify") {
				this.Render();
			}
			this.ApplyPhoneProgress(list);
		} finally {
			// Reset on every exit path, including early returns and exceptions.
			this._phonePulling = false;
		}
	}

	private static async Task WithdrawLogUploadAsync() {
		// If the withdrawal reports failure, the log upload setting is switched back on.
		if (!await BiosTuneLogUpload.WithdrawAsync().ConfigureAwait(false)) {
			BiosTuneStore.SetLogUpload(true);
		}
	}
}
}
