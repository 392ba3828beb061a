/*
 * Builds the recommendation captions for the PC optimization tiles of this control.
 * LoadRecommendations reads every optimization's current state first, may reapply a saved mouse
 * curve, and then marshals all caption updates onto the UI dispatcher. Each caption goes through
 * SetRecText, which formats a localized string, colours its lead phrase and hands the direction to
 * RegisterRecAdvice. The static constructor fills two tables of function pointers to the small
 * static wrappers below and builds a string field from a character table.
 */
#pragma warning disable CS8618 // Non-nullable field must contain a value
using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Scripts;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Views;

public sealed partial class OptimizeSystem : UserControl
{
    /// <summary>
    /// Runs once, before the type is first used; both pointer tables are filled before DispNewId is
    /// assigned.
    /// </summary>
    static OptimizeSystem()
    {
        InitStartRecProxies();
        InitMenuDelayProxies();
        // Each of the 14 characters is the XOR of two constants, truncated to char inside
        // unchecked.
        DispNewId = new string(new[]
        {
            unchecked((char)(1105410606u ^ 1105410653u)),
            unchecked((char)(541137246u ^ 541137191u)),
            unchecked((char)(750074268u ^ 750074351u)),
            unchecked((char)(438806636u ^ 438806531u)),
            unchecked((char)(1772219830u ^ 1772219846u)),
            unchecked((char)(1146529220u ^ 1146529200u)),
            unchecked((char)(998890487u ^ 998890458u)),
            unchecked((char)(1061359307u ^ 1061359279u)),
            unchecked((char)(862457160u ^ 862457121u)),
            unchecked((char)(757926150u ^ 757926261u)),
            unchecked((char)(1655082434u ^ 1655082418u)),
            unchecked((char)(2046116414u ^ 2046116434u)),
            unchecked((char)(850425391u ^ 850425422u)),
            unchecked((char)(13034261u ^ 13034348u)),
        });
    }

    #region OBFUSCATION

    /// <summary>
    /// Thin static wrappers like this one give the pointer tables a plain static target with a
    /// fixed signature.
    /// </summary>
    private static bool TrySetStartRecommendations(bool a) => lanneren.Scripts.SystemOpt.StartRecommendationsOptimization.TrySet(a);

    private static string CheckMenuShowDelay() => lanneren.Scripts.SystemOpt.MenuShowDelayOptimization.Check();

    private static bool TrySetMenuShowDelay(bool a) => lanneren.Scripts.SystemOpt.MenuShowDelayOptimization.TrySet(a);

    private static void ApplyMenuShowDelay() => lanneren.Scripts.SystemOpt.MenuShowDelayOptimization.Apply();

    private static void RestoreMenuShowDelay() => lanneren.Scripts.SystemOpt.MenuShowDelayOptimization.RestoreWindows();

    /// <summary>
    /// Only constructs the exception with the given message; throwing it is left to whoever calls
    /// through the table.
    /// </summary>
    private static InvalidOperationException NewInvalidOperation(string a) => new(a);

    /// <summary>
    /// Holds one tile's hint state: its control, the chip border, the recommended direction, its
    /// category element and the advice and blocked flags.
    /// </summary>
    private sealed class RecHint
    {
        public FrameworkElement? Control;
        public Border? Chip;
        /// <summary>true — состояние «включить»; false — «выключить».</summary>
        public bool RecommendOn;
        public FrameworkElement? Category;
        public bool HasAdvice;
        public bool Blocked;
    }

    /// <summary>
    /// Uses string ==, so the comparison is ordinal and two nulls compare equal.
    /// </summary>
    private static bool TextEquals(string a, string b) => a == b;
    /// <summary>
    /// Returns the same text as LoadMenuDelayFailText; each table gets its own entry point.
    /// </summary>
    private static string ReadMenuDelayFailText() => MenuDelayFailText();
    private static InvalidOperationException CreateInvalidOperation(string a) => new(a);
    private static string LoadMenuDelayFailText() => MenuDelayFailText();

    /// <summary>
    /// Takes the address of each static wrapper as a managed function pointer and stores it as
    /// nint. Anyone reading an entry must cast it back to exactly the signature stored at that
    /// index, since calling through a mismatched signature is undefined; reordering these seven
    /// entries shifts every index.
    /// </summary>
    private static unsafe void InitMenuDelayProxies()
    {
        DYMGetConfigurationBytes = new nint[]
        {
            (nint)(delegate*<bool, bool>)&TrySetMenuShowDelay,
            (nint)(delegate*<void>)&ApplyMenuShowDelay,
            (nint)(delegate*<void>)&RestoreMenuShowDelay,
            (nint)(delegate*<string>)&CheckMenuShowDelay,
            (nint)(delegate*<string, string, bool>)&TextEquals,
            (nint)(delegate*<string>)&ReadMenuDelayFailText,
            (nint)(delegate*<string, InvalidOperationException>)&NewInvalidOperation,
        };
    }

    /// <summary>
    /// Same scheme as the menu delay table, with three entries: the start recommendations setter,
    /// the failure text and the exception factory.
    /// </summary>
    private static unsafe void InitStartRecProxies()
    {
        IsDefaultAppDomainComparisonResult = new nint[]
        {
            (nint)(delegate*<bool, bool>)&TrySetStartRecommendations,
            (nint)(delegate*<string>)&LoadMenuDelayFailText,
            (nint)(delegate*<string, InvalidOperationException>)&CreateInvalidOperation,
        };
    }
    #endregion

    /// <summary>
    /// Короткий текст рекомендации под плиткой. Тексты — Properties.Langs.lang.sysopt_rec_*.
    /// </summary>
    private void SetRecText(TextBlock tb, bool recommendOn, string reason)
    {
        // A null block returns before anything is formatted, so no advice is registered for it.
        if (tb == null) return;
        // The localized template is picked by direction and the reason fills {0}; a null reason
        // becomes empty rather than making Format fail.
        var text = string.Format(recommendOn ? Properties.Langs.lang.sysopt_rec_on : Properties.Langs.lang.sysopt_rec_off, reason ?? string.Empty);
        // Recommending "on" uses the warning brush for the lead phrase; "off" uses the dim brush.
        var warn = recommendOn
            ? (Brush)Application.Current.Resources["SwWarnBrush"]
            : (Brush)Application.Current.Resources["SwDimBrush"];
        var muted = (Brush)Application.Current.Resources["SwMutedBrush"];
        // Clearing first makes a repeated call replace the caption instead of appending to it.
        tb.Inlines.Clear();
        // Example: for "Enable - less lag" dash is 6, so "Enable" gets the accent brush in
        // semibold and " - less lag" keeps the separator in the muted brush.
        int dash = text.IndexOf(" - ", StringComparison.Ordinal);
        // A separator at index 0 or none at all leaves nothing to emphasise, so the whole text
        // falls to the single muted run.
        if (dash > 0)
        {
            tb.Inlines.Add(new Run { Text = text.Substring(0, dash), Foreground = warn, FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"] });
            tb.Inlines.Add(new Run { Text = text.Substring(dash), Foreground = muted });
        }
        else
        {
            tb.Inlines.Add(new Run { Text = text, Foreground = muted });
        }
        // Runs after the text is set, so the advice recorded for this block matches the direction
        // just shown.
        RegisterRecAdvice(tb, recommendOn);
    }
    
    /// <summary>Проверяет состояние настроек и обновляет рекомендации раздела «Оптимизации ПК».</summary>
    private void LoadRecommendations()
    {
        // Each check call returns a state string; only an exact "enabled" counts as on, and any
        // other result reads as off.
        var opt = new optimizePRO();
        // These three checks take an extra argument of 1 in addition to the "check" mode.
        bool tel   = opt.BlockTelemetryHosts("check", 1) == "enabled";
        bool priv  = opt.FixPrivacySettings("check", 1) == "enabled";
        bool ui    = opt.UserInterface("check", 1) == "enabled";

        bool wu     = opt.WindowsUpdateOpti("check") == "enabled";
        bool ram    = opt.Regedit_LowerRamUsage("check") == "enabled";
        bool drv    = opt.Regedit_AutomaticDrivers("check") == "enabled";
        bool fs     = opt.RedEdit_FastStartup("check") == "enabled";
        bool dvr    = opt.RedEdit_GameDVR("check") == "enabled";
        bool gm     = opt.RedEdit_GameMode("check") == "enabled";
        bool recall = lanneren.Scripts.SystemOpt.RecallSnapshotsOptimization.Check() == "enabled";
        bool widgets = lanneren.Scripts.SystemOpt.WidgetsNewsOptimization.Check() == "enabled";
        // Copilot and start recommendations return bool directly instead of a state string.
        bool copilot = lanneren.Scripts.SystemOpt.CopilotTaskbarOptimization.Check();
        bool searchHi = lanneren.Scripts.SystemOpt.SearchHighlightsOptimization.Check() == "enabled";
        var menuDelay = lanneren.Scripts.SystemOpt.MenuShowDelayOptimization.Check();
        bool startRec = lanneren.Scripts.SystemOpt.StartRecommendationsOptimization.Check();
        bool delivery = lanneren.Scripts.SystemOpt.DeliveryOptimizationP2P.Check() == "enabled";
        bool net   = opt.RedEdit_TransferLimit("check") == "enabled";
        bool mouse = opt.MouseOptimize("check") == "enabled";
        bool keyboard = opt.KeyboardOptimize("check") == "enabled";
        bool explorer = opt.ExplorerOptimize("check") == "enabled";
        bool hags = opt.HagsOptimize("check") == "enabled";
        bool usb = opt.UsbSelectiveSuspend("check") == "enabled";
        bool vbs = opt.VbsMemoryIntegrity("check") == "enabled";
        // The current mouse curve is read before the saved profile is compared with it.
        var mouseState = MouseOptimization.Read();
        // Without an initialized vault no saved profile exists, so the mouse settings are left as
        // read.
        if (SystemOptiVault.IsInitialized)
        {
            var profileDesired = SystemOptiVault.GetDesired();
            // The curve is reapplied only when mouse optimization and its extras were saved, the
            // stored curve name parses as a MouseCurveProfile and it differs from the live one; an
            // unparsable name skips the reapply.
            if (profileDesired.MouseOptimize && profileDesired.MouseExtrasSaved
                && Enum.TryParse<MouseCurveProfile>(profileDesired.MouseCurve, out var savedCurve)
                && mouseState.Profile != savedCurve)
            {
                // A saved speed of 0 or below falls back to 10, e.g. MouseSpeed 0 applies speed
                // 10.
                int savedSpeed = profileDesired.MouseSpeed > 0 ? profileDesired.MouseSpeed : 10;
                MouseOptimization.Apply(savedCurve, savedSpeed, profileDesired.MousePrecision);
                // Re-read after applying so mouseState reflects what was just written.
                mouseState = MouseOptimization.Read();
            }
        }
        // Read here, outside the dispatcher, with every other check.
        var explorerOpts = ExplorerOptimization.ReadOptions();

        // Текст рекомендаций никогда не создаётся в тихом фоновом потоке.
        UiDispatcher.Invoke(() =>
        {
            // Only UI work runs inside the dispatched lambda, since every state read above has
            // already finished; each tile passes its state flag as recommendOn, which picks both
            // the template and the lead colour.
            SetRecText(Rec_TransferInternet, net, net
                ? "риск обратной связи (фоновые процессы меньше отклика сети), отключает авто-выравнивание ОС, норму возьми с pingcheck.example"
                : "безопасный базовый минимум");

            SetRecText(Rec_UserInterface, ui, ui
                   ? "Анимации оболочки Windows; риск: откат размытия / анимации в проводнике, отключение уменьшает отклик интерфейса"
                   : "убрать фоновые анимации проводника и уменьшить отклик интерфейса");

            SetRecText(Rec_Telemetry, tel, tel
                ? "удержать телеметрию выключенной; риск: откат БД телеметрии и её заданий, вернуть можно кнопкой"
                : "ограничить телеметрию; иначе отправка диагностики и фоновые задачи");

            SetRecText(Rec_Privacy, priv, priv
                ? "удержать приватность выключенной; риск: откат к стандартной модели данных, историй и устройств, вернуть кнопкой"
                : "ограничить передачу данных и записи активности; риск: откат config-файлов / возможное влияние на фоновые задачи WebWP");

            SetRecText(Rec_MouseOptimize, mouse, mouse
                ? "отключён профиль указателя; риск: возврат рывков указателя и точности, изменений yPos/SmoothYPos/CurveProfile и связанных записей реестра, возможен пропуск отдельных защищённых записей"
                : "оптимизация не применена; будут заданы мышь.reg: DWORD yPos, MouseSpeed, MouseThreshold1, MouseThreshold2, SmoothMouseXCurve, SmoothMouseYCurve; пользовательские записи сохраняются, отдельные защищённые записи могут быть пропущены с отчётом");

            SetRecText(Rec_KeyboardOptimize, keyboard, keyboard
                ? "отключена; риск: ожидание дополнительных символов вернётся (ты ощущал как торможения); отключению НЕ подлежит (натив foxrun: low-latency keyboard) - включи снова"
                : "принимать текстовые символы без задержки ожидания повтора (меньше торможения при наборе)");

            // The colour and direction follow explorer, while the reason text follows
            // explorerOpts.CompactView.
            SetRecText(Rec_ExplorerOptimize, explorer, explorerOpts.CompactView
                ? "вернуть расширения файлов и скрытую папку системного диска; риск: привычные имена без расширений / стандартная видимость системных папок"
                : "быстрые имена и скрытые папки загрузки делают файловые операции быстрее при больших папках");

            SetRecText(Rec_Hags, hags, hags
                ? "выключить планирование GPU; риск: возврат привычного планирования GPU"
                : "включить аппаратное планирование графической памяти; риск: GPU 10 серии на Windows 10 может вызвать проблемы стабильности, компьютер может перезагрузиться");

            // Unlike the tiles above, Game DVR shows one reason for both states; only the template
            // and colour change with dvr.
            SetRecText(Rec_GameDVR, dvr, "ограничить тропинг (вендоринг) одобренного режима игры");

            SetRecText(Rec_UsbSuspend, usb, usb
                ? "отменить отключение выборочной приостановки USB ESS; риск: возврат энергосберегающего поведения USB, которое некоторые мыши/гарнитуры проверили"
                : "не трогать выборочную приостановку USB; Windows сначала и назовёт USB-мышь, из-за которой не заходит в 0 ГТц");

            SetRecText(Rec_Vbs, vbs, vbs
                ? "отменить отключение VBS и Core isolation; VBS выполняет проверку целостности в контейнере Windows и усиливает защиту системы"
                : "отключить VBS и Core isolation; Microsoft использует VBS как аппаратную защиту: запросы проверяет гипервизор, оболочка и процессы ядра выполняются в защищённом контейнере Windows. Попробуйте и сравните в своей игре; обход сбоев - через кнопку сеанса, не через постоянную настройку.");

            // From here on each tile has a fixed reason and its state flag changes only the
            // template and colour.
            SetRecText(Rec_WindowsUpdate, wu,
                 "обновление Windows загружает файлы в фоне; сейчас выключено то, что обычно предлагает оставить включённым");
            SetRecText(Rec_LowerRam, ram,
                 "сейчас активна настройка реестра stq pro для памяти");
            SetRecText(Rec_Drivers, drv,
                 "интеллектуальная автоматизация драйверов");

            SetRecText(Rec_FastStartup, fs,
                 "быстрый старт ускоряет повторный вход, но в части систем статичный вход работает лучше; проверьте обычный вход, кнопка сеанса вернёт последний вариант");

            // Last caption; the dispatched lambda ends after this update.
            SetRecText(Rec_GameMode, gm,
                 "принудительно выделяет программам приоритет CPU и GPU; в 8.1 и ниже это может мешать получению приоритетов, а на Windows 10+ работает автоматически");
        });
    }
}
