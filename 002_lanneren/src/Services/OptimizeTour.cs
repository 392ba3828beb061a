/*
 * Defines the ordered slides of the guided tour across the app's sections. Build assembles the
 * list, and the S helper turns a base key into its title and body localization keys. Title, Body
 * and HelpUrl resolve those keys to text when a slide is shown.
 */
using System.Collections.Generic;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>One tour slide: localized title/body keys, target section and highlight key.</summary>
public sealed class OptimizeTourStep
{
    public string TitleKey { get; init; } = "";
    public string BodyKey { get; init; } = "";
    /// <summary>
    /// Name of the section the tour switches to for this slide.
    /// </summary>
    public string NavName { get; init; } = "";
    /// <summary>
    /// Left null by the bios, gpu, settings, support and final slides, which only show a section.
    /// </summary>
    public string? Highlight { get; init; }
    /// <summary>
    /// Set only on the purchase slide that is added for users without full pro.
    /// </summary>
    public bool Upsell { get; init; }
    public bool HelpLinks { get; init; }
}

public static class OptimizeTour
{
    public static string HelpUrlPl = "https://lanneren.com/pl/co-i-jak/";
    public static string DiscordUrl = "https://discord.com/invite/P2CqGRjjC3";

    public static IReadOnlyList<OptimizeTourStep> Build(bool fullPro)
    {
        var steps = new List<OptimizeTourStep>
        {
            S("tour_welcome", "Menu_Welcome", "HeaderCta"),
            S("tour_kokpit", "Menu_Welcome", "PcHealthRunBtn"),
            S("tour_quick", "Menu_Welcome", "ClearRamBTN"),
            S("tour_basic", "Menu_OptimizeStatus", "BtnOptimize_New"),
        };
        // The upsell slide goes right after the basic-optimize slide. A user without full pro gets
        // 21 slides, and a full-pro user gets 20.
        if (!fullPro)
            steps.Add(new OptimizeTourStep { TitleKey = "tour_upsell_title", BodyKey = "tour_upsell_body", NavName = "Menu_OptimizePro", Highlight = "btnBuy", Upsell = true });
        steps.Add(S("tour_pro", "Menu_OptimizePro", "BtnOptimizePro_New"));
        steps.Add(S("tour_pro_setup", "Menu_OptimizePro", "ProHardwareRecommendedBtn"));
        steps.Add(S("tour_profiles", "Menu_OptimizePro", "ComboProProfiles"));
        steps.Add(S("tour_games", "Menu_OptimizeGames", "GamesFoundOnPC"));
        steps.Add(S("tour_apps", "Menu_OptimizeApps", "GamesFoundOnPC"));
        steps.Add(S("tour_system", "Menu_OptimizeSystem", "MainOptimizeButton"));
        steps.Add(S("tour_bios", "Menu_OptimizeBios", null));
        steps.Add(S("tour_gpu", "Menu_OptimizeGpu", null));
        steps.Add(S("tour_fps", "Menu_Fps", "LiveTitle"));
        steps.Add(S("tour_overlay", "Menu_Overlay", "EnableSwitch"));
        steps.Add(S("tour_tools", "Menu_Tools", "ToolsTileFix"));
        steps.Add(S("tour_pc", "Menu_About", "SystemSpecsPanel"));
        steps.Add(S("tour_phone", "Menu_Counters", "Btn_Mobileserver"));
        steps.Add(S("tour_settings", "Menu_Settings", null));
        steps.Add(S("tour_support", "Menu_Support", null));
        // The closing slide has no highlight and sets HelpLinks instead.
        steps.Add(new OptimizeTourStep { TitleKey = "tour_end_title", BodyKey = "tour_end_body", NavName = "Menu_Welcome", HelpLinks = true });
        return steps;
    }

    public static string Title(OptimizeTourStep step) => step.TitleKey.Get();

    public static string Body(OptimizeTourStep step) => step.BodyKey.Get();

    /// <summary>
    /// Resolves the help link through the same localization lookup and passes a literal default to
    /// Get.
    /// </summary>
    public static string HelpUrl() => "tour_help_url".Get("https://docs.example/pl/co-i-jak/");

    /// <summary>
    /// For example, S("tour_gpu", "Menu_OptimizeGpu", null) yields TitleKey "tour_gpu_title" and
    /// BodyKey "tour_gpu_body", with no highlight.
    /// </summary>
    private static OptimizeTourStep S(string key, string nav, string? highlight) =>
        new() { TitleKey = key + "_title", BodyKey = key + "_body", NavName = nav, Highlight = highlight };
}
