/*
 * Pushes localized string values into a set of TextBlock and Button controls held by a nested
 * bindings class of OptimizeGamesV. Each Update method takes one string and a phase value. It
 * hands the string to a shared setter in XamlBindingSetters only when the phase has bit 0 or bit
 * 31 set, writing into either TextBlock.Text or ContentControl.Content. A second nested class
 * holds only a weak reference to the bindings object. It returns that object while it is alive and
 * drops its reference once the object has been collected.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Net.Http;
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Resources;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using lanneren.Properties;
using WinRT;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Newtonsoft.Json;
using Windows.Graphics;
using System.Security.Policy;
using System.IO.Compression;
using System.Security.AccessControl;
namespace lanneren.Views{
public sealed partial class OptimizeGamesV : UserControl, Microsoft.UI.Xaml.Markup.IComponentConnector{
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
private partial class OptimizeGamesV_obj1_Bindings : Microsoft.UI.Xaml.Markup.IComponentConnector,
IOptimizeGamesV_Bindings
{
/// <summary>
/// Target controls for the Update methods below. Each is written by exactly one method, and obj241
/// and obj260 are written by the same method. The field type decides which setter is used:
/// TextBlock fields get Text, Button fields get Content.
/// </summary>
private global::Microsoft.UI.Xaml.Controls.TextBlock obj189;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj216;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj217;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj218;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj219;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj224;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj225;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj234;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj238;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj239;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj241;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj245;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj249;
/// <summary>
/// Button fields take their string through ContentControl.Content, because Button shows its label
/// as Content rather than through a Text property.
/// </summary>
private global::Microsoft.UI.Xaml.Controls.Button obj253;
private global::Microsoft.UI.Xaml.Controls.Button obj254;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj255;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj256;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj257;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj260;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj273;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj277;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj278;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj283;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj284;
private global::Microsoft.UI.Xaml.Controls.Button obj288;
private global::Microsoft.UI.Xaml.Controls.Button obj289;
private global::Microsoft.UI.Xaml.Controls.TextBlock obj291;
/// <summary>
/// Writes the incoming string to obj189 only for phases the mask accepts. Any other phase returns
/// without touching the control. The third argument to the setter is always null here.
/// </summary>
private void Update_lanneren_Properties_Langs_lang_RemoveConfigFiles_1(global::System.String obj, int phase)
{
// The mask (1 << 0) | (1 << 31) accepts phase 1, and any value with the sign bit set, such as
// int.MinValue. Phase 2 gives 2 & mask = 0, so the update is skipped. Every Update method in this
// class uses this same test, so changing the mask in one place and not the others would make
// controls refresh in different phases.
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
// The string passes to the setter as received; this method neither checks nor replaces a null
// value.
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj189,
obj,
null);
}
}
/// <summary>
/// Same phase test as above, with obj216 as the target.
/// </summary>
private void Update_lanneren_Properties_Langs_lang_OptimizeStatusGameMessageBox(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj216,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_GameOptimized(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj217,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_ErrorOptimzieGame(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj218,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_RestoredBackupFrom(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj219,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_ComingSoonBadge(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj224,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_ComingSoonInfoGame(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj225,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_Recentlyupdatedconfigurations(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj234,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_Foundonyourcomputer(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj238,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_paywall_found_games_subtitle(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
// Targets obj239 through the same TextBlock.Text setter, even though the call is split across
// lines.
global::lanneren.Views.OptimizeGamesV.
XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj239, obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_GamesNotFoundInstalled(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
// obj241 and obj260 both show the GamesNotFoundInstalled string. Both writes sit inside one phase
// check, so one accepted update changes both controls together.
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj241,
obj,
null);
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj260,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_NewlyAddedGames(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj245,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_Recentlyperformedoptimizations(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj249,
obj,
null);
}
}
/// <summary>
/// The gamelist suffixes do not follow field order: _5 goes to obj253, _3 to obj254, _4 to obj255,
/// _1 to obj256 and _2 to obj257. Check the pairing before moving one.
/// </summary>
private void Update_lanneren_Properties_Langs_lang_gamelist_5(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
// obj253 is a Button, so this string becomes its Content rather than a Text value.
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj253,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_gamelist_3(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
// Also sets Button Content, this time on obj254, under the same phase test.
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj254,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_gamelist_4(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj255,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_gamelist_1(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj256,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_gamelist_2(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj257,
obj,
null);
}
}
/// <summary>
/// Sets the text on obj273 under the same phase test as every other method here.
/// </summary>
private void Update_lanneren_Properties_Langs_lang_Optimize_DownloadingIcons(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj273,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_RefreshGamesCatalog(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj277,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_RefreshGamesCatalogShort(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj278,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_games_offline_title(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj283,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_games_offline_body(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj284,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_Uplic(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
// obj288 is a Button, so the string is set as its Content.
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj288,
obj,
null);
}
}
private void Update_lanneren_Properties_Langs_lang_TrialTestBtn(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
// obj289 is another Button target, updated through Content like obj253, obj254 and obj288.
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(obj289,
obj,
null);
}
}
/// <summary>
/// Sets the text of obj291 under the same phase test as the rest.
/// </summary>
private void Update_lanneren_Properties_Langs_lang_NotInBasic(global::System.String obj, int phase)
{
if((phase & ((1 << 0) | (1 << 31))) != 0)
{
global::lanneren.Views.OptimizeGamesV.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj291,
obj,
null);
}
}
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
private class OptimizeGamesV_obj1_BindingsTracking
{
/// <summary>
/// Held weakly so this tracking object does not keep the bindings object alive. The field is set to
/// null once TryGetBindingObject finds the target collected.
/// </summary>
private global::System.WeakReference<global::lanneren.Views.
OptimizeGamesV.OptimizeGamesV_obj1_Bindings> weakRefToBindingObj;
public OptimizeGamesV_obj1_BindingsTracking(global::lanneren.Views.
OptimizeGamesV.OptimizeGamesV_obj1_Bindings obj)
{
// Wraps the given bindings object; from here on it is reached only through TryGetBindingObject.
weakRefToBindingObj = new global::System.WeakReference<global::lanneren.Views.
OptimizeGamesV.OptimizeGamesV_obj1_Bindings>(obj);
}
/// <summary>
/// Returns the live bindings object, or null. When the target is found collected, the reference is
/// cleared and ReleaseAllListeners runs. After that, later calls return null at once without
/// touching a weak reference.
/// </summary>
public global::lanneren.Views.OptimizeGamesV.OptimizeGamesV_obj1_Bindings TryGetBindingObject()
{
global::lanneren.Views.OptimizeGamesV.OptimizeGamesV_obj1_Bindings bindingObj = null;
// A null field means an earlier call already found the target gone, so this path is skipped and
// null is returned.
if (weakRefToBindingObj != null)
{
// TryGetTarget leaves bindingObj null when the object has been collected, and the check below
// depends on that.
weakRefToBindingObj.TryGetTarget(out bindingObj);
if (bindingObj == null)
{
// Clearing the reference before releasing means this path reaches ReleaseAllListeners at most once
// per tracking object.
weakRefToBindingObj = null;
ReleaseAllListeners();
}
}
// Callers must handle a null result, which is returned both on the call that finds the target
// collected and on every call after it.
return bindingObj;
}
/// <summary>
/// Has an empty body, so the call made when the target is collected changes no state.
/// </summary>
public void ReleaseAllListeners()
{
}
}
}


}
}
