/*
 * Runs a fixed-size popup dialog that edits a TrayDelay's name and delay in milliseconds. Setting
 * Delay snapshots the original values and binds the object to the root container. Save validates
 * the delay text, writes both fields, sets DialogResult to true and closes. The exit handler
 * restores the snapshot instead. Warning messages are in Polish when the app language is pl-PL and
 * in English otherwise.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows
{
    public sealed partial class Tray_EditDelayWindow : AppWindowBase
    {
        private lanneren.Models.TrayDelay _delay;
        private string _originalName;
        private int _originalDelayMs;

        public lanneren.Models.TrayDelay Delay 
        { 
            get { return _delay; } 
            // The snapshot taken here is what Exit_func restores; a null value gives a null name
            // and 0 ms.
            set 
            { 
                _delay = value; 
                _originalName = value?.Name;
                _originalDelayMs = value?.DelayMs ?? 0;
                RootContainer.DataContext = value; 
            } 
        }

        string lang;

        public bool? DialogResult { get; private set; }

        /// <summary>
        /// Shows a warning and returns false for empty or non-integer text, so the caller leaves
        /// the window open.
        /// </summary>
        private bool TryApplyDelayMsFromTextBox(out int delayMs)
        {
            delayMs = 0;

            string input = DelayMsTextBox?.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(input))
            {
                string title = (lang == "pl-PL") ? "Błąd walidacji" : "Validation Error";
                string message = (lang == "pl-PL")
                    ? "Podaj czas opóźnienia."
                    : "Delay time is required.";

                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!int.TryParse(input, out delayMs))
            {
                string title = (lang == "pl-PL") ? "Błąd walidacji" : "Validation Error";
                string message = (lang == "pl-PL")
                    ? "Opóźnienie musi być liczbą od 0 do 600000 ms."
                    : "Delay must be a number between 0 and 600000 ms.";

                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Out-of-range numbers are clamped rather than rejected, so "900000" becomes 600000
            // and "-5" becomes 0.
            delayMs = Math.Max(0, Math.Min(delayMs, 600000));
            return true;
        }

        public Tray_EditDelayWindow()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);

            // The design size of 400 by 260 goes to the scaling helper once the content has loaded.
            var safeWidth = 400;
            var safeHeight = 260;
            SetSize(safeWidth, safeHeight);
            if (AppWindow.Presenter is OverlappedPresenter p) { p.IsResizable = false; p.IsMaximizable = false; }

                RootContainer.Loaded += (sender, e) =>
                {
                             lanneren.Engine.Scale.WindowScalingHelper.ApplyScaling(this, RootContainer, safeWidth, safeHeight);
                };


            // Falls back to en-US when the running application is not an App instance.
            lang = Application.Current is App appInstance ? appInstance.language : "en-US";
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML tree exists before the setter
        /// assigns RootContainer.DataContext.
        /// </summary>
        public Tray_EditDelayWindow(lanneren.Models.TrayDelay delay) : this()
        {
            Delay = delay;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!TryApplyDelayMsFromTextBox(out int delayMs))
                return;

            Delay.Name = DelayNameTextBox.Text;
            Delay.DelayMs = delayMs;
            // DialogResult stays null when the window is closed through Exit_func.
            DialogResult = true;
            Close();
        }

        private void Exit_func(object sender, RoutedEventArgs e)
        {
            // Closing without Save leaves the delay as it was (the name box writes through on every keystroke).
            if (Delay != null) { Delay.Name = _originalName; Delay.DelayMs = _originalDelayMs; }
            Close();
        }
    }
}
