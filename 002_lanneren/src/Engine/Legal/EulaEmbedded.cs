/*
 * Holds the end-user license agreement as two fixed texts compiled into the assembly, one English
 * and one Polish, and returns one of them for a given language tag. ForLanguage is the only
 * method: a tag that starts with "pl" in any letter case gets the Polish text, and every other
 * tag, including null or empty, gets the English one. A separate static string, Updated, is built
 * from escaped characters when the type is first used and is kept apart from both texts. No file,
 * resource or network access is involved, so the texts change only when this source is edited and
 * rebuilt.
 */
namespace lanneren.Engine.Legal;

/// <summary>
/// A static class cannot be instantiated and has no instance state, and internal keeps it visible
/// only inside its own assembly. Its three fields are set by static field initializers, which run
/// in the order they appear in the source (Updated, then En, then Pl) before the type is first
/// used. None of the initializers reads another field, so reordering them does not change any
/// value.
/// </summary>
internal static class EulaEmbedded
{
    /// <summary>
    /// Every operand here is a one-character string literal written as a Unicode escape, so the
    /// compiler folds the whole concatenation into a single constant and no joining happens at run
    /// time. The field is declared without readonly or const, so any code in the assembly may
    /// assign it, and later reads see the latest assignment. Its value is separate from the "last
    /// update" lines written inside En and Pl. Editing one of these does not change the others, so
    /// each has to be updated by hand.
    /// </summary>
    public static string Updated = "\u0032" + "\u0030" + "\u0032" + "\u0036" + "\u002d" + "\u0031" + "\u0031" + "\u002d" + "\u0031" + "\u0039";

    /// <summary>
    /// The English text, and the one ForLanguage returns for every tag it does not treat as Polish.
    /// The @ makes this a verbatim literal: backslashes are literal characters, and each source
    /// line break becomes part of the value, using the line endings the file is saved with. An
    /// embedded ASCII double quote has to be doubled, as in ""AMD"" and ""as is"", which each
    /// produce one quote mark in the value. A single unpaired quote would end the literal early.
    /// Leading tabs on the list lines are kept in the string. Because the field is static readonly,
    /// its reference cannot be replaced after type initialization.
    /// </summary>
    public static readonly string En = @"Last update: 19.11.2026

Important: Read this End User License Agreement (“EULA”) before installing or using LanneRen software. Installing, launching, or using the Application / Mobile app means you accept this EULA. If you do not accept it - do not install or use the software.

Pro purchases and the Account are also governed by the Store Terms (pay.lanneren.example). Personal data: Privacy Policy.

1. Definitions

- Application - LanneRen software for Windows (desktop), including components, optimization scripts, the Mobile Companion server, and updates. Target distribution platform: Windows 10/11 x64; compatibility with specific hardware (Intel / AMD and others) is not guaranteed.

- Mobile app - LanneRen Mobile (iOS / Android) - a free companion that connects to the Application on the local network (LAN); it is not a separate paid product in app stores or on Pay.

- User - the individual or entity installing or using the Application / Mobile app.

- Basic (Free) Plan - free core features; Account login is not required to use Basic.

- Pro Plan - paid access to extended features (including Optimize System / Optimize Pro / game and app catalogs - as currently offered in the Application), usually after signing in with an Account that holds an active entitlement.

- Pro Trial - time-limited Pro access tied to the device Footprint (currently generally 7 days, without login) - per the Application / API mechanism.

- Footprint (HWID) - a device identifier derived from hardware characteristics (and possible fallback variants), used for licensing, trial, and “correct PC” checks.

- Account - an account on pay.lanneren.example linked to the Pro entitlement and Application sign-in.

- Store - the pay.lanneren.example payments and account service.

- Licensor - Jan Przykład conducting business as MelteRa Jan Przykład, NIP 0000000000, REGON 000000000.

2. Licensor and contact

Licensor: MelteRa Jan Przykład (Poland). Contact: contact@lanneren.example.

3. Grant of license

3.1. After accepting this EULA, the Licensor grants the User a non-exclusive, non-transferable, revocable, limited license to install and use the Application under the active plan (Basic / Pro / Trial / other entitlement shown in the Application).

3.2. As a rule, Pro / Trial entitlement is tied to one device (Footprint). The license server may deny access on Footprint mismatch (“Wrong PC” / sign-out). Device limits follow the Licensor’s offer and systems - not a multi-PC guarantee. If the User changes hardware configuration or device, they may re-bind the license (HWID / Footprint reset) within the technical limits set in the Account panel or by contacting support - this does not cover circumventing Trial limits or multi-PC use beyond the offer.

3.3. The Mobile app is licensed free of charge only as a companion to the Application on the same LAN; it does not by itself carry a Pro entitlement.

3.4. The license does not transfer ownership of the Application or its source code.

4. Plans, Account, payments

- Basic - no subscription fee; may communicate with the Licensor’s API (including device identification) as needed for operation and security.

- Pro - requires an active entitlement on the Account and Application sign-in (except Trial / any partner license per the offer).

- Purchase, renewal, withdrawal, and sales complaints: Store Terms and Stripe checkout on pay.lanneren.example. This EULA does not replace the digital-content sales contract.

- Basic / Pro feature scope may change with updates; the current description follows the Application and marketing site.

5. Pro Trial and abuse

- The Trial is time-limited and tied to Footprint (plus anti-abuse mechanisms, including API-side checks).

- A legitimate hardware change (e.g. motherboard, GPU, new PC) is not abuse: the User may request an HWID / Footprint reset under section 3.2. Repeatedly resetting Trial to extend free access remains prohibited.

- Circumventing Footprint, using generic / forged identifiers, repeatedly resetting the Trial, sharing Accounts to bypass limits, and other abuse is prohibited.

- Breach may result in Trial / Account / license blocks without refund except where mandatory law requires otherwise.

6. Technical requirements and system privileges

- The Application targets Windows (generally 10/11 x64). Other configurations - no warranty.

- The Application may require administrator privileges, Task Scheduler changes, firewall rules, and access to the registry, services, and processes.

- The User warrants they may lawfully modify the device and run a legitimate Windows installation.

- While running (including in the tray), the Application may send periodic presence signals to the license API (heartbeat, about every 2 minutes) - see Privacy Policy section 5.

7. System changes, optimization, and risk

Online game security systems: The Licensor does not guarantee that use of the Application (including optimisation features) will not be treated by third-party online game security systems as unauthorised interference. The risk of a game account ban or restriction rests with the Licensee. The Licensor is not liable for decisions of game publishers or operators of such systems, to the maximum extent permitted by law.

7.1. The Application may, among other things: change services and scheduled tasks, clean temporary files, create / switch power plans, block telemetry / hosts, change Windows privacy and UI settings, Windows Update, Game Mode, Game DVR, Fast Startup, network limits, remove UWP packages (debloat), change driver / game profiles (including NVIDIA tools), set CPU affinity, process priorities, suspend background processes, mask Explorer shell elements, and apply other optimizations described in the Application.

7.2. Such actions may cause OS or game instability, data loss, loss of Windows features, driver / security / network issues, or lower performance instead of higher. We do not guarantee higher FPS or any specific optimization result.

7.3. The Application may offer creating a System Restore point - creation depends on Windows System Protection and may fail. A restore point is not a full backup.

7.4. Before applying modifications the User must back up their own data. Creating a Windows System Restore point is an auxiliary feature and does not replace that duty. The User acts at their own risk. To the fullest extent permitted by law, the Licensor is not liable for damage from optimization features, subject to § 14 (consumer rights / non-excludable liability).

8. Mobile app (LAN companion)

- The Mobile app connects to the Application on the local network only (UDP discovery and WebSocket; typically product ports for discovery and commands).

- Connection may use an optional PIN set in the Application. If the PIN is disabled / empty, LAN devices may gain access per the Mobile server configuration - the User is responsible for Wi-Fi / LAN security.

- LAN traffic may be unencrypted (ws://). Do not use the Mobile Companion on untrusted networks.

- The companion may send PC commands (including optimize, process list / kill, shutdown / restart / logoff / lock, hardware usage reads) and support Wake-on-LAN for saved hosts.

- The free Mobile app may, with the User's consent (phone microphone permission), send the phone microphone audio to the Application on the PC over the LAN so the phone can act as a Windows microphone (e.g. Discord / a game). The stream stays on the LAN; it is not sent to the Licensor's servers.

- So Discord / games can see that microphone, the User may optionally install VB-CABLE (VB-Audio Software). After express consent in the desktop Application, the installer is fetched at that moment directly from official VB-Audio servers (vb-cable.com / download.vb-audio.com). LanneRen does not host that file on lanneren.example and does not bundle it in the Application installer (no redistribution). It is not a LanneRen driver. VB-CABLE is licensed by VB-Audio (donationware; redistribution requires an OEM license from VB-Audio) and remains in Windows after the microphone feature in the Application is turned off.

- The free Mobile app may, with the User's consent (phone camera permission), send the phone camera image to the Application on the PC over the LAN so the phone can act as a Windows webcam (e.g. Discord). The stream stays on the LAN; it is not sent to the Licensor's servers. This feature requires Windows 11, build 22000 or newer (Media Foundation Virtual Camera). On Windows 10 the Application shows a message - the virtual camera is not available.

- So Discord / games can see that camera, the User turns on the LanneRen virtual camera under Features in the desktop Application. It uses the public Microsoft API (MFCreateVirtualCamera, Session or System) and LanneRen's own NV12 media source. It is not a Cable-vcam driver, OBS Virtual Camera, or a VB-Audio product. COM registration / enable only after express consent via the button in the Application. The media-source architecture follows the official Microsoft Virtual Camera sample (MIT license).

- No in-app purchases (IAP) and no Account login in the Mobile app - Pro remains on the PC / Pay.

- The desktop Application may open firewall rules for the Mobile server and listen on network interfaces - only when the User enables that feature.

9. Data, Footprint, Account, privacy

- The Application processes Footprint / HWID (and device technical data needed for licensing, trial, and diagnostics) and - when signed in - Account data sent to the Licensor’s API.

- Locally the Application stores settings, encrypted login data (when used), tray / Pro configuration, Mobile PIN, and other data under the app data folder (AppData).

- The Application communicates with Licensor servers (license / lists / updates APIs). Optionally the User may send a diagnostic (startup debug) report including system and hardware information - per consent / UI in the Application.

- Data categories, purposes, and recipients: Privacy Policy. This EULA does not replace the GDPR information notice.

- Hardware-monitoring components (e.g. LibreHardwareMonitor) and optional PawnIO may read sensors and memory settings (e.g. memory timings and DDR5 module voltages); they only read and never write to the BIOS or hardware settings. PawnIO installs only after consent.

- When the phone microphone is on, the Application processes that audio only on the LAN (PC). Optional VB-CABLE installs only after consent and is licensed by VB-Audio. When the phone camera is on, the Application processes that video only on the LAN (PC). The LanneRen virtual camera is not a Cable-vcam product.

10. Updates and support

The Licensor supplies updates required to keep the Application in conformity with the contract under the Polish Consumer Rights Act (including security updates) for the duration of a Pro subscription or - on the Basic plan - for a reasonably expected period. The Licensor may also supply other Application updates. Support (Discord / email / other channels on the site) is provided on a reasonable-effort basis and is not a guarantee of fixing every hardware setup. Outside that statutory scope, lack of extra updates or limited support does not automatically create claims beyond mandatory law.

11. Intellectual property and restrictions

Prohibitions on decompilation, reverse engineering and similar acts apply to the fullest extent permitted by applicable copyright law, including Article 75(2) and (3) of the Polish Copyright Act (interoperability), where the statutory conditions are met.

- Application IP belongs to the Licensor / component licensors.

- Prohibited, among other things: copying, distributing, sublicensing, renting, reverse engineering, decompilation, circumventing license / Footprint protections - except where mandatory law allows (e.g. interoperability).

- Using the Application for unlawful acts or to infringe third-party rights is prohibited.

12. Termination and suspension

The license continues until terminated. The Licensor may suspend or end the license / Pro / Trial access for EULA breach, payment fraud, Trial abuse, security threats, or under the Store Terms. After termination the User must stop using and delete copies of the Application. Liability, IP, and governing-law clauses survive.

13. Third-party software

Open-source and external tools follow their own licenses (list below). The Licensor grants no broader rights to those components than their licenses allow.

13.1. AMD components. The Application includes SwAmdTune.exe, which is built with the AMD Device Library eXtra (ADLX) Software Development Kit licensed to the Licensor by Advanced Micro Devices, Inc. (""AMD""). In addition to the rest of this Agreement, for that component:

- it is licensed, not sold, under a restricted license and may be used only together with AMD products (AMD graphics hardware and the AMD driver installed on the computer);

- the User may not copy or transfer it except as part of the Application (a reasonable backup copy is allowed), and may not modify, decompile, reverse engineer or disassemble it, except to the extent mandatory law allows;

- it is provided ""as is""; AMD and its licensors give no warranty and are not liable for any direct, indirect, incidental, special or consequential damages arising from its use; AMD's total liability shall not exceed USD 100;

- the User shall comply with all applicable export and import laws and regulations, including those of the United States;

- AMD is an express third-party beneficiary of this Agreement with respect to that component;

- these terms apply to the component as originally distributed and to every update of it installed or used afterwards.

Point 13.1 does not limit a Consumer's rights under mandatory law (section 14).

14. Disclaimer of warranty and liability

Towards a Consumer (and a trader on consumer rights to the extent required by law) liability limitations apply only to the maximum extent permitted by mandatory Polish and EU law; statutory consumer rights remain unaffected.

- Towards Consumers, the Licensor is liable for the Application and Mobile app conforming to the contract under the Polish Consumer Rights Act (including Chapter 5b - digital content / digital service). This does not limit mandatory consumer rights.

- To the fullest extent permitted by law, the Licensor is not liable for indirect damages, lost profits, data loss, or OS/game damage arising from use of the software.

- We do not exclude liability that cannot be excluded toward consumers (in particular intentional harm or mandatory conformity rules where applicable).

- For non-consumer Users the Application and Mobile app are supplied without extra commercial warranties of merchantability, fitness for a particular purpose, or uninterrupted / error-free operation - to the extent permitted by law.

- For non-consumer Users, the Licensor’s liability - where permitted - is limited to amounts paid for Pro in the 12 months before the event (or PLN 0 for Basic only), unless mandatory law provides otherwise.

15. Changes to this EULA

The Licensor may update this EULA. The current version is published on this page with a date. A change to this EULA during a paid Pro subscription requires at least 14 days of prior notice (in the Application / on the site / by email, when an address is held). If a Consumer User does not agree to the new EULA, they may terminate the Pro subscription before the changes take effect, under the Store Terms. Outside a paid Pro subscription (Basic / Trial), a change to this EULA requires explicit acceptance in the desktop Application after launch - a window describing the change, links to the current text (PL / EN), and an accept button. Downloading an Application update is not blocked by this consent. Continued use without that acceptance does not replace consent, unless law provides otherwise.

16. Governing law

This EULA is governed by Polish law. Mandatory consumer-protection rules of the User’s country of residence may also apply. Disputes follow general venue rules; consumers keep consumer-protective venue rights.

17. Entire agreement

This EULA together with the Privacy Policy and - where Pro is purchased - the Store Terms form the agreement for using LanneRen software. If any clause is invalid, the rest remains in force.

Contact: contact@lanneren.example

LanneRen - MelteRa Jan Przykład, Poland

Third-party software and Open Source licenses

The current list applies to the present Application generation (from version 2.1.0.0, WinUI). Full license terms are available at the linked pages.

Components under MPL-2.0 (including LibreHardwareMonitorLib and its dependencies: BlackSharp.Core, DiskInfoToolkit, RAMSPDToolkit-NDD) are used as compiled libraries (dynamic linking) without modifying those libraries' source files. If the Licensor modifies MPL-2.0-covered files, it will make the modified source files available as required by that license; LanneRen proprietary code remains outside any disclosure duty arising solely from using MPL-2.0 components.

	- BouncyCastle.Cryptography: MIT

	- CommunityToolkit.WinUI.Media: MIT

	- Fleck: MIT

	- H.NotifyIcon.WinUI: MIT

	- LibreHardwareMonitorLib: MPL-2.0

	- BlackSharp.Core (LibreHardwareMonitorLib dependency): MPL-2.0

	- DiskInfoToolkit (LibreHardwareMonitorLib dependency): MPL-2.0

	- RAMSPDToolkit-NDD (LibreHardwareMonitorLib dependency): MPL-2.0

	- HidSharp (LibreHardwareMonitorLib dependency): Apache 2.0

	- log4net: Apache 2.0

	- Newtonsoft.Json: MIT

	- QRCoder: MIT - github.com/codebude/QRCoder

	- TaskScheduler (David Hall): MIT

	- Microsoft.Diagnostics.Tracing.TraceEvent: MIT

	- Microsoft.WindowsAppSDK: Microsoft Windows App SDK license terms

The Application also uses these third-party components:

	- Nvidia Profile Inspector (Orbmu2k): MIT

	- AMD Device Library eXtra (ADLX) SDK (Advanced Micro Devices, Inc.): AMD SDK License Agreement (terms in point 13.1). Used only by SwAmdTune.exe, which reads and sets AMD Software graphics settings through the installed AMD driver when the User applies the AMD Software panel. LanneRen is not affiliated with, endorsed by or sponsored by AMD. AMD, Radeon and AMD Software are trademarks of Advanced Micro Devices, Inc.

	- Microsoft PowerToys FancyZones (Microsoft Corporation): MIT. The Window zones tool (PRO, BETA) follows how FancyZones works (zone layouts, Shift while dragging a window, zone overlay); the LanneRen implementation is its own code. LanneRen is not affiliated with, endorsed by, or sponsored by Microsoft. PowerToys and FancyZones are names of Microsoft Corporation. MIT text: Assets/Legal/PowerToys-FancyZones-LICENSE.txt.
	- Intel PresentMon (GameTechDev / Intel Corporation): MIT. Optional FPS helper. The Application may download the official console binary from GitHub Releases into local app data and run it as a separate process to consume Windows ETW Present events. It is not injected into the game process. LanneRen is not affiliated with, endorsed by, or sponsored by Intel. PresentMon is a trademark of Intel Corporation. The MIT copyright notice is stored next to the helper binary.

	- PawnIO (optional, with user consent): Open Source - sensor driver/component; installed only after express consent in the Application.

	- PawnIO.Modules: IntelMCHBAR module (PawnIO.Modules contributors): LGPL-2.1-or-later (release 0.2.11) - unmodified module signed by the PawnIO author, shipped with the Application and loaded into the PawnIO driver only when PawnIO is installed; it only reads Intel memory-controller registers (memory timings) and writes nothing. The license text is shipped with the Application (Assets/Legal); the source code is available at the link.

	- Microsoft Media Foundation Virtual Camera API (Windows 11, build 22000+): Microsoft Windows license terms. Public MFCreateVirtualCamera / IMFVirtualCamera API - not Cable-vcam.

	- Microsoft Windows-Camera VirtualCamera sample (MIT): github.com/microsoft/Windows-Camera - custom NV12 media-source pattern for the free Mobile app (phone camera as a PC webcam). LanneRen does not ship OBS Virtual Camera or Cable-vcam.

	- VB-CABLE / VB-Audio Software (optional, with user consent): vb-cable.com - virtual audio cable (VB-Audio donationware). For the free Mobile app: phone microphone as a PC mic. After consent the Application fetches the official pack at that moment from VB-Audio servers (download.vb-audio.com); the file is not hosted on lanneren.example and is not bundled in the Application installer (no redistribution). LanneRen does not own this driver. License and donations: VB-Audio.

The LanneRen Application is proprietary software. All rights to the Application source code and UI are reserved by the author, subject to third-party component licenses.

Packages from previous versions (before 2.1.0.0)

The following components appeared in older Application releases (including the WPF client) and are no longer part of the current generation. Kept for historical transparency:

	- W4RH4WK: fragments of system-optimization scripts (Beerware License, version 42); use with the author's consent given to the Licensor by email

	- BlurryControls: MIT

	- HandyControl: MIT

	- Hardcodet.NotifyIcon.Wpf: MIT

	- Hardware.Info: MIT

	- Ookii.Dialogs.Wpf: BSD-3-Clause

	- WpfAnimatedGif: Apache 2.0

	- Microsoft.Extensions.DependencyInjection: MIT

	- ILRepack: Apache 2.0 (build only)";

    /// <summary>
    /// The Polish text, returned by ForLanguage for tags that start with "pl". The same
    /// verbatim-literal rules as En apply. The typographic quote marks used here are ordinary
    /// characters that need no doubling, unlike a plain ASCII double quote. Polish letters with
    /// diacritics are held as UTF-16 in memory, so they come through intact only if the compiler
    /// reads this source file in an encoding that preserves them. Saving the file in a different
    /// encoding would corrupt the value without any compile error.
    /// </summary>
    public static readonly string Pl = @"Ostatnia aktualizacja: 19 listopada 2026 r.

Ważne: Przed zainstalowaniem lub użyciem oprogramowania LanneRen przeczytaj niniejszą umowę licencyjną użytkownika końcowego („EULA”). Instalacja, uruchomienie lub korzystanie z Aplikacji / Aplikacji mobilnej oznacza akceptację EULA. Jeśli nie akceptujesz warunków - nie instaluj i nie używaj oprogramowania.

Zakup Pro i Konto reguluje także Regulamin sklepu (pay.lanneren.example). Dane osobowe: Polityka prywatności.

1. Definicje

- Aplikacja - oprogramowanie LanneRen na Windows (desktop), w tym komponenty, skrypty optymalizacji, serwer Mobile Companion oraz aktualizacje. Docelowa platforma dystrybucji: Windows 10/11 x64; kompatybilność z konkretnym sprzętem (Intel / AMD i inne) nie jest gwarantowana.

- Aplikacja mobilna - LanneRen Mobile (iOS / Android) - bezpłatny companion łączący się z Aplikacją w lokalnej sieci (LAN); nie jest osobnym produktem płatnym w sklepach aplikacji ani na Pay.

- Użytkownik - osoba lub podmiot instalujący lub używający Aplikacji / Aplikacji mobilnej.

- Plan Basic (Free) - bezpłatny zakres funkcji podstawowych; logowanie do Konta nie jest wymagane do korzystania z Basic.

- Plan Pro - płatny dostęp do rozszerzonych funkcji (m.in. Optimize System / Optimize Pro / katalogi gier i aplikacji - według aktualnej oferty w Aplikacji), zwykle po zalogowaniu Kontem z aktywnym uprawnieniem.

- Trial Pro - czasowy dostęp do funkcji Pro powiązany z Footprint urządzenia (obecnie co do zasady 7 dni, bez logowania) - według mechanizmu w Aplikacji / API.

- Footprint (HWID) - identyfikator urządzenia wyprowadzany z cech sprzętu (oraz ewentualnych wariantów zapasowych), używany do licencji, trialu i weryfikacji „właściwego PC”.

- Konto - konto na pay.lanneren.example powiązane z uprawnieniem Pro i logowaniem w Aplikacji.

- Sklep - serwis płatności i konta pay.lanneren.example.

- Licencjodawca - Jan Przykład prowadzący działalność pod firmą MelteRa Jan Przykład, NIP 0000000000, REGON 000000000.

2. Licencjodawca i kontakt

Licencjodawca: MelteRa Jan Przykład (Polska). Kontakt: contact@lanneren.example.

3. Udzielenie licencji

3.1. Po akceptacji EULA Licencjodawca udziela Użytkownikowi niewyłącznej, niezbywalnej, odwoływalnej i ograniczonej licencji na instalację i używanie Aplikacji zgodnie z aktywnym planem (Basic / Pro / Trial / inne uprawnienie wskazane w Aplikacji).

3.2. Co do zasady uprawnienie Pro / Trial jest powiązane z jednym urządzeniem (Footprint). Serwer licencji może odmówić dostępu przy niezgodności Footprint („Wrong PC” / wylogowanie). Limity urządzeń wynikają z oferty i systemów Licencjodawcy - nie z gwarancji multi-PC. W przypadku zmiany konfiguracji sprzętowej lub urządzenia Użytkownik może dokonać ponownego powiązania licencji (reset HWID / Footprint) w ramach limitów technicznych określonych w panelu Konta lub kontaktując się ze wsparciem - to nie obejmuje obchodzenia limitów Trial ani multi-PC poza ofertą.

3.3. Aplikacja mobilna jest licencjonowana bezpłatnie wyłącznie jako companion do Aplikacji na tym samym LAN; nie przenosi samodzielnie uprawnienia Pro.

3.4. Licencja nie obejmuje prawa własności do Aplikacji ani kodu źródłowego.

4. Plany, Konto, płatności

- Basic - bez opłaty subskrypcyjnej; może komunikować się z API Licencjodawcy (m.in. identyfikacja urządzenia) w zakresie potrzebnym do działania i bezpieczeństwa.

- Pro - wymaga aktywnego uprawnienia przypisanego do Konta oraz logowania w Aplikacji (poza Trial / ewentualną licencją partnerską według oferty).

- Zakup, odnawianie, odstąpienie i reklamacje sprzedażowe: Regulamin sklepu oraz checkout Stripe na pay.lanneren.example. EULA nie zastępuje umowy sprzedaży Treści cyfrowych.

- Zakres funkcji Basic / Pro może się zmieniać wraz z aktualizacjami; aktualny opis wynika z Aplikacji i strony marketingowej.

5. Trial Pro i nadużycia

- Trial jest ograniczony czasem i powiązany z Footprint (oraz mechanizmami anty-nadużyciowymi, w tym kontrolami po stronie API).

- Legalna zmiana sprzętu (np. płyta główna, GPU, nowy komputer) nie jest nadużyciem: Użytkownik może wnioskować o reset HWID / Footprint według pkt 3.2. Wielokrotne resetowanie Trialu w celu przedłużenia bezpłatnego dostępu pozostaje zabronione.

- Zabronione jest obchodzenie Footprint, używanie generycznych / sfałszowanych identyfikatorów, wielokrotne resetowanie trialu, współdzielenie Konta w celu obejścia limitów oraz inne nadużycia.

- Naruszenie może skutkować blokadą trialu / Konta / licencji bez zwrotu poza przypadkami wymaganymi prawem.

6. Wymagania techniczne i uprawnienia systemu

- Aplikacja jest przeznaczona dla Windows (co do zasady 10/11 x64). Działanie na innych konfiguracjach - bez gwarancji.

- Aplikacja może wymagać uruchomienia z uprawnieniami administratora, zmian w Harmonogramie zadań, reguł zapory (firewall) oraz dostępu do rejestru, usług i procesów systemu.

- Użytkownik zapewnia legalność systemu Windows oraz prawo do wprowadzania zmian na urządzeniu.

- Przy działającej Aplikacji (w tym w tray) może wysyłać okresowe sygnały obecności do API licencji (heartbeat, ok. co 2 min) - szczegóły w Polityce prywatności pkt 5.

7. Modyfikacje systemu, optymalizacja i ryzyko

Zabezpieczenia gier sieciowych: Licencjodawca nie gwarantuje, że korzystanie z Aplikacji (w tym funkcji optymalizacji) nie zostanie zakwalifikowane przez zewnętrzne systemy zabezpieczeń gier sieciowych jako nieautoryzowana ingerencja. Ryzyko blokady lub ograniczenia konta gry spoczywa na Licencjobiorcy. Licencjodawca nie ponosi odpowiedzialności za decyzje wydawców gier ani operatorów takich systemów, w maksymalnym zakresie dozwolonym przez prawo.

7.1. Aplikacja może m.in.: zmieniać usługi i zadania zaplanowane, czyścić pliki tymczasowe, tworzyć / przełączać plany zasilania, blokować telemetrię / hosty, zmieniać ustawienia prywatności i UI Windows, Windows Update, Game Mode, Game DVR, Fast Startup, limity sieci, usuwać pakiety UWP (debloat), zmieniać profile sterowników / gier (w tym narzędzia NVIDIA), ustawiać powinowactwo CPU, priorytety procesów, zawieszać procesy w tle, maskować elementy powłoki Explorer oraz stosować inne optymalizacje opisane w Aplikacji.

7.2. Takie działania mogą powodować niestabilność systemu lub gier, utratę danych, utratę funkcji Windows, problemy ze sterownikami, bezpieczeństwem lub siecią, a także spadek wydajności zamiast wzrostu. Nie gwarantujemy wzrostu FPS ani konkretnego efektu optymalizacji.

7.3. Aplikacja może oferować utworzenie punktu przywracania systemu - jego utworzenie zależy od ustawień Windows (Ochrona systemu) i może się nie powieść. Punkt przywracania nie jest pełnym backupem.

7.4. Przed zastosowaniem modyfikacji Użytkownik jest zobowiązany zabezpieczyć własne dane (kopia zapasowa). Utworzenie punktu przywracania systemu Windows jest funkcją pomocniczą i nie zwalnia z tego obowiązku. Użytkownik działa na własne ryzyko. W najszerszym zakresie dozwolonym prawem Licencjodawca nie odpowiada za szkody wynikające z użycia funkcji optymalizacji, z zastrzeżeniem § 14 (prawa konsumenta / odpowiedzialność niedopuszczalna do wyłączenia).

8. Aplikacja mobilna (LAN companion)

- Aplikacja mobilna łączy się z Aplikacją wyłącznie w sieci lokalnej (odkrywanie UDP oraz WebSocket; typowo porty w zakresie używanym przez produkt, m.in. odkrywanie i kanał poleceń).

- Połączenie może być zabezpieczone opcjonalnym PIN-em ustawionym w Aplikacji. Jeśli PIN jest wyłączony / pusty, urządzenia w LAN mogą uzyskać dostęp według konfiguracji serwera Mobile - Użytkownik odpowiada za bezpieczeństwo swojej sieci Wi-Fi / LAN.

- Komunikacja LAN może być nieszyfrowana (ws://). Nie używaj Mobile Companion w niezaufanych sieciach.

- Companion może wysyłać polecenia do PC (m.in. optymalizacja, lista / zakończenie procesów, wyłączenie / restart / wylogowanie / blokada, odczyt użycia sprzętu) oraz obsługiwać Wake-on-LAN dla zapisanych hostów.

- Bezpłatna Aplikacja mobilna może, za zgodą Użytkownika (uprawnienie mikrofonu na telefonie), przesyłać dźwięk mikrofonu telefonu do Aplikacji na PC w sieci LAN, żeby telefon działał jako mikrofon na Windows (np. Discord / gra). Strumień zostaje na LAN; nie jest wysyłany na serwery Licencjodawcy.

- Żeby Discord / gry widziały ten mikrofon, Użytkownik może opcjonalnie zainstalować VB-CABLE (VB-Audio Software). Po wyraźnej zgodzie w Aplikacji desktop instalator jest pobierany w locie bezpośrednio z oficjalnych serwerów VB-Audio (vb-cable.com / download.vb-audio.com). LanneRen nie hostuje tego pliku na lanneren.example i nie pakuje go do instalatora Aplikacji (brak redystrybucji). To nie jest sterownik LanneRen. VB-CABLE podlega licencji VB-Audio (donationware; redystrybucja wymaga licencji OEM od VB-Audio) i po instalacji zostaje w Windows nawet po wyłączeniu mikrofonu w Aplikacji.

- Bezpłatna Aplikacja mobilna może, za zgodą Użytkownika (uprawnienie kamery na telefonie), przesyłać obraz z aparatu telefonu do Aplikacji na PC w sieci LAN, żeby telefon działał jako kamera na Windows (np. Discord). Strumień zostaje na LAN; nie jest wysyłany na serwery Licencjodawcy. Funkcja wymaga Windows 11, kompilacja 22000 lub nowsza (Media Foundation Virtual Camera). Na Windows 10 Aplikacja pokazuje komunikat - wirtualna kamera nie jest dostępna.

- Żeby Discord / gry widziały tę kamerę, Użytkownik włącza w Aplikacji desktop (Funkcje) wirtualną kamerę o nazwie LanneRen. Używa publicznego API Microsoft (MFCreateVirtualCamera, Session albo System) oraz własnego źródła mediów NV12. To nie jest sterownik Cable-vcam, OBS Virtual Camera ani produkt VB-Audio. Rejestracja COM / włączenie tylko po wyraźnej zgodzie przyciskiem w Aplikacji. Architektura źródła mediów wzorowana jest na oficjalnym sample Microsoft Virtual Camera (licencja MIT).

- Brak zakupów w aplikacji mobilnej (IAP) i brak logowania Konta w aplikacji mobilnej - Pro pozostaje na PC / Pay.

- Aplikacja desktop może otwierać reguły zapory dla serwera Mobile i nasłuchiwać na interfejsach sieciowych - wyłącznie za wiedzą Użytkownika korzystającego z tej funkcji.

9. Dane, Footprint, Konto, prywatność

- Aplikacja przetwarza Footprint / HWID (oraz dane techniczne urządzenia potrzebne do licencji, trialu i diagnostyki) oraz - przy logowaniu - dane Konta przekazywane do API Licencjodawcy.

- Lokalnie Aplikacja przechowuje m.in. ustawienia, zaszyfrowane dane logowania (gdy używane), konfigurację tray / Pro, PIN Mobile oraz inne dane w katalogu danych aplikacji (AppData).

- Aplikacja komunikuje się z serwerami Licencjodawcy (m.in. API licencji / list / aktualizacji). Opcjonalnie Użytkownik może wysłać raport diagnostyczny (startup debug) zawierający m.in. informacje o systemie i sprzęcie - według zgody / UI w Aplikacji.

- Szczegóły kategorii danych, celów i odbiorców: Polityka prywatności. EULA nie zastępuje obowiązku informacyjnego RODO.

- Komponenty monitoringu sprzętu (np. LibreHardwareMonitor) oraz opcjonalny PawnIO mogą odczytywać sensory i ustawienia pamięci (np. timingi pamięci i napięcia modułów DDR5); wyłącznie je odczytują i niczego nie zapisują w BIOS-ie ani w ustawieniach sprzętu. PawnIO instaluje się tylko po zgodzie.

- Przy włączonym mikrofonie z telefonu Aplikacja przetwarza dźwięk wyłącznie na LAN (PC). Opcjonalny VB-CABLE instaluje się tylko po zgodzie i podlega licencji VB-Audio. Przy włączonej kamerze z telefonu Aplikacja przetwarza obraz wyłącznie na LAN (PC). Wirtualna kamera LanneRen nie jest produktem Cable-vcam.

10. Aktualizacje i wsparcie

Licencjodawca dostarcza aktualizacje niezbędne do zachowania zgodności Aplikacji z umową w rozumieniu Ustawy o prawach konsumenta (w tym aktualizacje bezpieczeństwa) przez okres trwania subskrypcji Pro albo - przy planie Basic - przez czas rozsądnie oczekiwany. Licencjodawca może także dostarczać inne aktualizacje Aplikacji. Wsparcie (Discord / e-mail / inne kanały na stronie) jest świadczone w rozsądnym zakresie i nie stanowi gwarancji naprawy każdej konfiguracji sprzętowej. Poza tym ustawowym zakresem brak dodatkowych aktualizacji lub wsparcie ograniczone nie uprawnia automatycznie do roszczeń poza prawem bezwzględnie obowiązującym.

11. Własność intelektualna i zakazy

Zakazy dotyczące dekompilacji, reverse engineeringu i podobnych działań stosuje się w najszerszym zakresie dozwolonym przez obowiązujące przepisy prawa autorskiego, w szczególności z uwzględnieniem art. 75 ust. 2 i 3 ustawy o prawie autorskim i prawach pokrewnych (interoperacyjność), o ile warunki ustawowe są spełnione.

- IP Aplikacji należy do Licencjodawcy / licencjodawców komponentów.

- Zabronione jest m.in.: kopiowanie, rozpowszechnianie, sublicencjonowanie, wynajmowanie, reverse engineering, dekompilacja, obchodzenie zabezpieczeń licencji / Footprint - poza wyjątkami ustawowymi (np. dozwolony użytek / interoperacyjność, gdy prawo na to pozwala).

- Zabronione jest używanie Aplikacji do działań niezgodnych z prawem lub naruszających prawa osób trzecich.

12. Rozwiązanie i zawieszenie

Licencja trwa do rozwiązania. Licencjodawca może zawiesić lub zakończyć licencję / dostęp Pro / Trial przy naruszeniu EULA, fraudzie płatniczym, nadużyciu trialu, zagrożeniu bezpieczeństwa lub zgodnie z Regulaminem sklepu. Po zakończeniu Użytkownik zaprzestaje używania i usuwa kopie Aplikacji. Postanowienia o odpowiedzialności, IP i prawie właściwym pozostają w mocy.

13. Oprogramowanie stron trzecich

Komponenty open source i narzędzia zewnętrzne podlegają własnym licencjom (lista poniżej). Licencjodawca nie udziela szerszych praw do tych komponentów niż wynikają z ich licencji.

13.1. Komponenty AMD. Aplikacja zawiera program SwAmdTune.exe zbudowany z użyciem pakietu AMD Device Library eXtra (ADLX) SDK, licencjonowanego Licencjodawcy przez Advanced Micro Devices, Inc. („AMD”). Niezależnie od pozostałych postanowień Umowy, w odniesieniu do tego komponentu:

- jest on udostępniany na podstawie ograniczonej licencji (nie jest sprzedawany) i może być używany wyłącznie z produktami AMD (kartą graficzną AMD i sterownikiem AMD zainstalowanym w komputerze);

- Użytkownik nie może go kopiować ani przenosić inaczej niż jako część Aplikacji (dozwolona jest rozsądna kopia zapasowa) ani go modyfikować, dekompilować, poddawać inżynierii wstecznej lub deasemblacji, z wyjątkiem zakresu dozwolonego przez bezwzględnie obowiązujące przepisy;

- jest dostarczany „tak jak jest”; AMD i jego licencjodawcy nie udzielają żadnych gwarancji i nie odpowiadają za szkody bezpośrednie, pośrednie, przypadkowe, szczególne ani następcze wynikłe z jego używania; łączna odpowiedzialność AMD nie przekracza 100 USD;

- Użytkownik przestrzega obowiązujących przepisów eksportowych i importowych, w tym przepisów Stanów Zjednoczonych;

- AMD jest wyraźnie wskazanym beneficjentem (osobą trzecią) niniejszej Umowy w zakresie tego komponentu;

- postanowienia te obowiązują dla komponentu w wersji pierwotnie udostępnionej oraz dla każdej jego późniejszej aktualizacji.

Punkt 13.1 nie ogranicza praw Konsumenta wynikających z bezwzględnie obowiązujących przepisów (punkt 14).

14. Brak gwarancji i odpowiedzialność

Wobec Konsumenta (oraz Przedsiębiorcy na prawach konsumenta w zakresie ustawowym) ograniczenia odpowiedzialności stosuje się wyłącznie w maksymalnym zakresie dozwolonym przez bezwzględnie obowiązujące przepisy prawa polskiego i UE; ustawowe prawa konsumenta pozostają nienaruszone.

- W relacjach z Konsumentami Licencjodawca ponosi odpowiedzialność za zgodność Aplikacji i Aplikacji mobilnej z umową na zasadach określonych w Ustawie o prawach konsumenta (w tym rozdział 5b - treść cyfrowa / usługa cyfrowa). Nie ogranicza to uprawnień przysługujących Konsumentowi z mocy prawa.

- W najszerszym zakresie dozwolonym prawem Licencjodawca nie odpowiada za szkody pośrednie, utracone korzyści, utratę danych, uszkodzenie systemu lub gier wynikające z użycia oprogramowania.

- Nie wyłączamy odpowiedzialności, której nie można wyłączyć wobec konsumenta (w szczególności za szkodę wyrządzoną umyślnie lub w razie bezwzględnych przepisów o niezgodności z umową, gdy mają zastosowanie).

- Wobec Użytkowników niebędących konsumentami Aplikacja i Aplikacja mobilna są dostarczane bez dodatkowych gwarancji handlowych, przydatności do określonego celu ani nieprzerwanego / bezbłędnego działania - w zakresie dozwolonym prawem.

- Wobec Użytkowników niebędących konsumentami odpowiedzialność Licencjodawcy - w zakresie dozwolonym - ogranicza się do kwoty zapłaconej za Pro w okresie 12 miesięcy poprzedzających zdarzenie (lub 0 zł przy samym Basic), o ile prawo nie stanowi inaczej.

15. Zmiany EULA

Licencjodawca może aktualizować EULA. Aktualna wersja jest publikowana na tej stronie z datą. Zmiana EULA w trakcie trwania płatnej subskrypcji Pro wymaga powiadomienia Użytkownika z co najmniej 14-dniowym wyprzedzeniem (w Aplikacji / na stronie / e-mailem, gdy Licencjodawca posiada adres). W razie braku zgody na nową treść EULA Użytkownik będący Konsumentem ma prawo wypowiedzieć subskrypcję Pro przed wejściem zmian w życie, na zasadach Regulaminu sklepu. Poza płatną subskrypcją Pro (plan Basic / Trial) zmiana EULA wymaga wyraźnej akceptacji w Aplikacji desktop po starcie - okno ze zmianami, linkiem do aktualnej treści (PL / EN) i przyciskiem akceptacji. Pobranie aktualizacji Aplikacji nie jest blokowane tą zgodą. Dalsze używanie bez tej akceptacji nie zastępuje zgody, o ile prawo nie stanowi inaczej.

16. Prawo właściwe

EULA podlega prawu polskiemu. Dla konsumentów mogą mieć zastosowanie bezwzględnie obowiązujące przepisy państwa zamieszkania. Spory - według przepisów ogólnych; konsumenci zachowują właściwość chroniącą konsumenta.

17. Całość umowy

EULA wraz z Polityką prywatności oraz - gdy dotyczy zakupu Pro - Regulaminem sklepu stanowi umowę o używanie oprogramowania LanneRen. Jeżeli którekolwiek postanowienie okaże się nieważne, pozostałe pozostają w mocy.

Kontakt: contact@lanneren.example

LanneRen - MelteRa Jan Przykład, Polska

Oprogramowanie stron trzecich i licencje Open Source

Aktualna lista dotyczy bieżącej generacji Aplikacji (od wersji 2.1.0.0, WinUI). Szczegółowe warunki licencji dostępne są pod podanymi linkami.

Komponenty na licencji MPL-2.0 (m.in. LibreHardwareMonitorLib oraz zależności: BlackSharp.Core, DiskInfoToolkit, RAMSPDToolkit-NDD) są używane w formie skompilowanych bibliotek (dynamiczne linkowanie), bez modyfikacji plików źródłowych tych bibliotek. Jeśli Licencjodawca zmodyfikuje pliki objęte MPL-2.0, udostępni zmodyfikowane pliki źródłowe zgodnie z tą licencją; kod własnościowy LanneRen pozostaje poza obowiązkiem ujawnienia wynikającym z samego użycia MPL-2.0.

	- BouncyCastle.Cryptography: Licencja MIT

	- CommunityToolkit.WinUI.Media: Licencja MIT

	- Fleck: Licencja MIT

	- H.NotifyIcon.WinUI: Licencja MIT

	- LibreHardwareMonitorLib: Licencja MPL-2.0

	- BlackSharp.Core (zależność LibreHardwareMonitorLib): Licencja MPL-2.0

	- DiskInfoToolkit (zależność LibreHardwareMonitorLib): Licencja MPL-2.0

	- RAMSPDToolkit-NDD (zależność LibreHardwareMonitorLib): Licencja MPL-2.0

	- HidSharp (zależność LibreHardwareMonitorLib): Licencja Apache 2.0

	- log4net: Licencja Apache 2.0

	- Newtonsoft.Json: Licencja MIT

	- QRCoder: Licencja MIT - github.com/codebude/QRCoder

	- TaskScheduler (David Hall): Licencja MIT

	- Microsoft.Diagnostics.Tracing.TraceEvent: Licencja MIT

	- Microsoft.WindowsAppSDK: warunki licencji Microsoft Windows App SDK

Aplikacja korzysta również z poniższych komponentów stron trzecich:

	- Nvidia Profile Inspector (Orbmu2k): Licencja MIT

	- AMD Device Library eXtra (ADLX) SDK (Advanced Micro Devices, Inc.): Licencja AMD SDK (warunki w punkcie 13.1). Używany wyłącznie przez SwAmdTune.exe, który odczytuje i zmienia ustawienia grafiki AMD Software przez zainstalowany sterownik AMD, gdy Użytkownik zastosuje panel AMD Software. LanneRen nie jest powiązany z AMD ani przez nie wspierany. AMD, Radeon i AMD Software są znakami towarowymi Advanced Micro Devices, Inc.

	- Microsoft PowerToys FancyZones (Microsoft Corporation): Licencja MIT. Narzędzie Strefy okien (PRO, BETA) działa na wzór FancyZones (układy stref, Shift przy przeciąganiu okna, nakładka stref); implementacja w LanneRen to własny kod. LanneRen nie jest powiązany z Microsoftem, nie jest przez niego sponsorowany ani polecany. PowerToys i FancyZones to nazwy Microsoft Corporation. Tekst licencji MIT: Assets/Legal/PowerToys-FancyZones-LICENSE.txt.
	- Intel PresentMon (GameTechDev / Intel Corporation): Licencja MIT. Opcjonalny pomocnik pomiaru FPS. Aplikacja może pobrać oficjalną konsolówkę z GitHub Releases do danych lokalnych i uruchomić ją jako osobny proces (zdarzenia Present ETW Windowsa). Bez wstrzykiwania do procesu gry. LanneRen nie jest powiązany z Intelem, nie jest przez Intel sponsorowany ani polecany. PresentMon jest znakiem towarowym Intel Corporation. Tekst licencji MIT jest zapisywany obok pliku pomocnika.

	- PawnIO (opcjonalnie, za zgodą użytkownika): Open Source - sterownik / komponent do odczytu sensorów; instalacja tylko po wyraźnej zgodzie w Aplikacji.

	- PawnIO.Modules: moduł IntelMCHBAR (autorzy PawnIO.Modules): Licencja LGPL-2.1-or-later (wydanie 0.2.11) - niezmieniony moduł podpisany przez autora PawnIO, dołączony do Aplikacji i ładowany do sterownika PawnIO tylko wtedy, gdy PawnIO jest zainstalowane; wyłącznie odczytuje rejestry kontrolera pamięci Intela (timingi pamięci), niczego nie zapisuje. Tekst licencji jest dołączony do Aplikacji (Assets/Legal); kod źródłowy dostępny pod linkiem.

	- Microsoft Media Foundation Virtual Camera API (Windows 11, kompilacja 22000+): warunki licencji Microsoft Windows. Publiczne API MFCreateVirtualCamera / IMFVirtualCamera - nie Cable-vcam.

	- Microsoft Windows-Camera VirtualCamera sample (MIT): github.com/microsoft/Windows-Camera - wzorzec custom media source NV12 dla darmowej Aplikacji mobilnej (aparat telefonu jako kamera na PC). LanneRen nie dołącza OBS Virtual Camera ani Cable-vcam.

	- VB-CABLE / VB-Audio Software (opcjonalnie, za zgodą użytkownika): vb-cable.com - wirtualny kabel audio (donationware VB-Audio). Służy bezpłatnej Aplikacji mobilnej: mikrofon telefonu jako mikrofon na PC. Po zgodzie Aplikacja pobiera oficjalny pakiet w locie z serwerów VB-Audio (download.vb-audio.com); plik nie jest hostowany na lanneren.example ani dołączany do instalatora Aplikacji (brak redystrybucji). LanneRen nie jest właścicielem tego sterownika. Licencja i darowizny: VB-Audio.

Aplikacja LanneRen jest oprogramowaniem własnościowym. Wszelkie prawa do kodu źródłowego oraz interfejsu aplikacji są zastrzeżone przez autora, z zastrzeżeniem licencji komponentów stron trzecich.

Pakiety z poprzednich wersji (sprzed 2.1.0.0)

Poniższe komponenty występowały w starszych wydaniach Aplikacji (m.in. klient WPF) i nie są już częścią bieżącej generacji. Lista zachowana dla przejrzystości historycznej:

	- W4RH4WK: fragmenty skryptów optymalizacji systemu (Beerware License, wersja 42); użycie za zgodą autora udzieloną Licencjodawcy pocztą elektroniczną

	- BlurryControls: Licencja MIT

	- HandyControl: Licencja MIT

	- Hardcodet.NotifyIcon.Wpf: Licencja MIT

	- Hardware.Info: Licencja MIT

	- Ookii.Dialogs.Wpf: Licencja BSD-3-Clause

	- WpfAnimatedGif: Licencja Apache 2.0

	- Microsoft.Extensions.DependencyInjection: Licencja MIT

	- ILRepack: Licencja Apache 2.0 (tylko build)";

    /// <summary>
    /// Picks a text from a language tag such as a culture name. Traced through the checks: "pl"
    /// returns Pl, "pl-PL" returns Pl, and "PL-pl" returns Pl because the case is ignored. "plx"
    /// also returns Pl, since only the first two characters are tested. "en-US" and "de" return En.
    /// null and "" return En, and " pl" with a leading space returns En because the tag is never
    /// trimmed. The result is one of the two static field references, so every caller asking for
    /// the same language gets the same string instance.
    /// </summary>
    public static string ForLanguage(string language)
    {
        // string.IsNullOrEmpty is true for both null and "", and in either case control skips
        // straight to the English return. Without this guard, the StartsWith call below would
        // throw a NullReferenceException on a null tag. A whitespace-only tag passes the guard,
        // then fails the prefix test and also ends with English.
        if (!string.IsNullOrEmpty(language))
        {
            // StringComparison.OrdinalIgnoreCase compares character codes after invariant case
            // mapping and does not depend on the thread's current culture. The Polish choice
            // therefore stays the same whatever culture the process runs under. Only the prefix is
            // checked, so "pl", "PL", "pl-PL" and any longer tag beginning with those two letters
            // all select the Polish text.
            if (language.StartsWith("pl", System.StringComparison.OrdinalIgnoreCase)
             || language.Equals("pl-PL", System.StringComparison.OrdinalIgnoreCase))
                return Pl;
        }
        // This is the fallback for every case not matched above: null, empty, whitespace, and any
        // tag that does not start with "pl". Because of it, the method never returns null and
        // always returns one of the two embedded texts.
        return En;
    }
}
