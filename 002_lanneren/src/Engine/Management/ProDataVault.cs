/*
 * Holds the process-wide static state behind one data file of string lists and settings profiles:
 * a file name, a schema version, a folder name, a lock object, the in-memory blob, two path slots,
 * an initialization flag and a map of legacy file names. ListKeys supplies named string values,
 * and ProDataBlob carries the stored fields: a version number, a legacy-migration flag, a
 * string-to-string dictionary, a profile list and an active profile id. Because every field here
 * is static, one copy is shared by all callers in the process.
 */
using System;
using System.Collections.Generic;

namespace lanneren.Engine.Management
{
    public static partial class ProDataVault
    {
        /// <summary>
        /// This is a public static field, not a const or readonly, so any code can reassign the
        /// file name while the program runs.
        /// </summary>
        public static string VaultFileName = "pro.dat";
        /// <summary>
        /// Private and const, so the value 1 is fixed at compile time and cannot be changed at
        /// runtime.
        /// </summary>
        private const int SchemaVersion = 1;
        /// <summary>
        /// Static but not readonly, so code in this class can reassign the folder name while the
        /// program runs.
        /// </summary>
        private static string LegacyArchiveFolder = "Legacy";
        /// <summary>
        /// Readonly keeps the lock's identity fixed, so every lock on it contends for one monitor;
        /// it serializes access only where code actually takes the lock.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Starts as an empty, non-null blob even though the type allows null, so its fields hold
        /// their defaults: version 0, the flag false and every reference null.
        /// </summary>
        private static ProDataBlob? _blob = new ProDataBlob();
        /// <summary>
        /// Null until assigned; nothing here sets it.
        /// </summary>
        private static string? _proFolder;
        /// <summary>
        /// Null until assigned, just like the folder field above.
        /// </summary>
        private static string? _vaultPath;
        /// <summary>
        /// Defaults to false, and no code shown here sets it.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// The ordinal comparer matches keys by exact character codes, so lookups are
        /// case-sensitive and culture-independent: "Pro.dat" and "pro.dat" are two separate keys.
        /// The map starts empty.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyFileNames = new(StringComparer.Ordinal);

        /// <summary>
        /// A nested public static class whose fields are all public, static and mutable rather than
        /// const.
        /// </summary>
        public static class ListKeys
        {
            /// <summary>
            /// Each value is an opaque literal, and code that uses one of these fields depends on
            /// its exact characters. The fields are not readonly, so any reassignment changes the
            /// value seen by every later reader in the process.
            /// </summary>
            public static string AddonSuspendProcessList = "^2 sungho ndd,chug,kok szpb";
            public static string AddonKillProcessList = "_^_elcura~0{1op_al~0~0ef^t~0~1~0i{0~1jt~1";
            public static string AddonKillRelaunch = "~1~+jaum-e-,xboq ret geo`du`b";
            public static string AffinityExcludes = "_lar an gr gr hyjwa";
            public static string ExcludesFullscreenProcessList = "_Lthaq_Nnehp_Jpib_ _ksng_lxj^Q_ypdanhzx-jss~2~0pacxzsWjssUoklhxz_";
            public static string LastDetectedFullscreenProcessList = "_^Uuzd~0`o~0ddvyp|_Ooco_ _snl_rpUlvspal~0~1et~0~5{Y~2_";
            public static string LastDetectedNotFullscreenToWorkOnPro = "_Oj`_Pciary_`wm~0g~2~1_sd_Yprd~0{fnol_ _laccjis_Jw_n fg{Y~2|wjjc~0k{_Yzeqw_|};~2_oo~0a~1_~1foc lhct~0~0{}_Omgc_ _tzh~55~55~32~32~32~55~55~32~32~32_c|i}zep_`eeMsmdmz_~2|zwl~0-2_Xwettegv}fjSy_Xo~0:_Ypehr_J|umomxo:Kz|w~0|{xo~0:7=;W:)fza|xnokwfahr~006;7=_\\eradwfkzpyf|{_;!e~0`ea~0|e|~0{~1trztjd_tilli~0{f_Uobd_kyiy-j~0}is_~2o~0pq}~0;~2_vyrtrwa~0~2ww~0~3r~0|pouzfx_~2|_";
            public static string ProNotFullscreenProcessList = "Deqzleue~0`iu{~0v~0_xLskphdm_Koc_ _lsney_Vzjoam_\\z~2~2j~0ukw wju}_Moftr~0|{}wx_rqet~3fsr|~2~0~0sppsz~0|~1w~0z~2phvq||{rp~2pt~1x}_`XuhmmrZg~1~3uqse#`-1:&&<;?3;>7_Learetw_Ppe~2_Zvpkv_N~2p~0t wj_`XuhmmrZg~1~3uqse#`-1:&&<;?3;>7_Drblu wj_:0.*_Oj`_Pciary_`wm~0g~2~1_sd_Yprd~0{fnol_ _laccjis_Jw-n=A fg~0{Y~2\\}gs_smcte~0d~2~0";
            public static string KernelTimerSkipList = "^lbe-scitbal-~0qhn we scitmil-fohd-~0qhn scitbal-wugj_ _moni-~2 ucs";
            public static string RamCleanSkipList = "QmxvY2sgUGFnZQ== RwFtZXM= CkV2ZW50IExvZw== CkhlYWx0aCBTZXJ2aWNl CkV2ZW50IEhvZ sandboxielDependency CkV2ZW50IFNlcxZpY2 QuRWxsYXNzZXNFbmdpbmU= CkV2ZW50IERhdGE= CkludGVncm91cyBTZXJ2aWNl DrmluZG93cyBVcGRhdGU= CkNvbW1vbiBGaWxlcw== Q~0_dXR5X3_X0_xMDA= DornaVsZCBFeHbwcmk= ChatShowen BudWt at Hy";
            public static string KernelTimerProfiles = "_sa-e-na~0pb~11~0ec~2:X_a-d-mi~0pi~8~1:at~0-vc~1:pm~5 otmrUn .im:pt+&q:pt+:q|t+max3 et =tmr/ uns vay|ctzr_ _ab-u-ot~0tet~18 _a-u-nz8:ie~13art= _an-l-ie~25nk-ss eu~1 r +su:;:un:e=su+e -d-h-si~0ozpdd_";
            public static string GamePriorityExcludeList = "^iht~0g~3s ndgah/kzsm-ifpb s}as+v~0|xxmtm}~47~47~53xc+qwmjoGcamchx,epz v~0|xxmtm}~47~47~53xc+qwmjoGcamchx,epz vuxwmu+atITowabuwcfAxohs,tlbuw+epz taq [^\\K]~1eyJ{~3|u|o|pq}kyGD~2r~0~1~0o kQvqHxLK[HQewyB| ^XP~1kR} mvnZolog~0~1 mvnZoainsmzaeOtE|~4|dniGihno";
            public static string ApiCatalogSuspendLast = "o{uXuxd~3r~0| ugf t{uX~2k~2|~1y~0i ~0v~0Zdv~2d ~2j~2hqYt t2s5x_ ny|n;K:O@C vxdgw z}k;3y~1~2_fyu t{uX~2k~2|~1y~0i";
            public static string ApiCatalogKillLast = "oui ]ixih h udZqlZl;K~0@x7 jyq ;Ypehr fdZwrf;O~0@ :>~0:1>7 hgbf ~3 fq{ ;K:O788!8; bobwd fZpfZk ;K:O781:0 k|qwd z`p~4 gqso{p`~11 gqc~0 lqY~2cOnnem zv~2 ;7oZsripOkfswQ{2u y~1u hyI} sggu v;7p}~0}z iWz yw}proj`w{ b|q~2 F~1zm c|~3p~0v reou~55u er~2{tn~39p";
            public static string ApiCatalogKillReenableLast = "mt_g|gq~1~0 dZqlZl;K~0@x7 |u;Ygu~55u\" m~55uu\" mg|gq~1~0 mdZqlZl;K~0@x7 ;Ygu Ygu~55u\" m~55u g g dZqlZl;K~0@x7 |gq~1~0 g c~1QuwUdkh \" j \" g g dZqlZl;K~0@x7 |gq~1~0 cg g `rDw`v\" ) \" gg dZqlZl;K~0@x7 |gq~1~0 `gg 4 IdpdvBmdhhuq~0|hoBqdm at|Xt2v;~0u|fuqmgoxaan}~0v~0t~1v~3z~2{v|;~0~0|";
            public static string ApiCatalogSuspendSkip = "ei]ixih~0 h uBmdhhuq~0|houdB@}~2dAH~1c~59z3o;:}8\" j B@}~2dAH~1c~59|t aBmdhhuq~2m~0ekGq|v~1x~0~1mXb m fq{ B@}~2dAH~1c~59z3o;L|8m Bmdhhuq~2m~0ekG |oBqdm at}|| Sgvwhut~2~59s ~0v~0ugvwhut~2~59 uup fBqdm sxmd} p";
            public static string ApiCatalogKillSkip = "]ixih cff dg}~2~0p~2}xq~1v~0|}dg~2duB ;K:O788!8; nsz~1cbLK\" j ;K:O788!8; nsz~1jlst \" j ;K:O788!8; nsz~1obNK\" j ;K:O788!8; nsz~1stgs\" j ;K:O788!8; nsz~1{Z~2vz\" j ;K:O788!8; nsz~1x|K\" j ;K:O788!8; nsz~1t|\" j ;K:O788!8; nsz~1jsK\" j ;K:O788!8; nsz~1tgs\" j ;K:O788!8; nsz~1{s\" j ;K:O788!8; nsz~1|}K\" j ;K:O788!8; nsz~1\" m ;K:O788!8; nsz~1usK\" ";
            public static string ApiCatalogExcludeLast = "aKXnz~0siytdx| ]][HQewyB| cd~2va~2c}w~2B jj B ~0\" cYY\" Qpbcie~4r`t}+g~0`t}Q Oj`_[~3f b_[[;;>?<1K>;87_\\βL ssw`gbrs`LK F~0ay`LK Rs`LK Z~2~2~2sqjj`c~2r`LK X}bt`LK S~0wZafuK t~50{m r~4rL B  SK#_[[;;>?<1K>;87~0fZ ~0y8tcpqpgbr~1~2~1KscbWKbqL";
            public static string ApiCatalogExcludeSkip = "]kZZ}t~0}tgb ~2~0 [~3{{smw]~2 cZ}b 9 B @{D}t~0}tgbHFwp ~2~0Akm}tgbA~0}bL7 B @{D}t~0}tgbHFwp ~2~0 rgmw~0u}A~0c}b{~59374L7 B ]kZZ}t~0}tgb _ ICZ}z~0q}ZsfLQB \"+_ .~3{{smw]~2 cZ}b \" A[~0fffZZRc~0hA6B;ypySwpq=' Vwk}gg c}Z~3BjZ}Z~4B{{smwKn~55Pt~4bxggLp~1pQY`bcq_.vw~0dqB<Mbwp  :~49219]kZZ}t~0}tgb _ S{{smw_aw`QwrskhdLQ_aw`ZF~2}AA_QB<M 58f}A dq  A.~158`.~3{{smwcbddb{~7 ";
            public static string ApiCatalogRamLast = "&&&\" Wvw}tw n`k 68[~2_>CKi{tFumQwOfqZjZZ;3>' ~4 ~0~45 meqxm 6y0h|qedsh-f mkxgm\" z twTQewKtFum wshZjZZ;3>' ~4 ~0~45 oe~0go}m|mY hZjZZ;3>'&0x7c~57 wm~0go}m|mY Q{pOvOsrw_>CKi{tFum\" Xflo}e~3|muS{dAoAvo}e~3|muII ltQrwvo}e~3|mu ! oj  Bm~1RuovQmpCKi{tFumF;3>';>f78@744LF;3>';9*$LF2467LF;3%LF&$LF87LF;2LF_Mqxm_";
            public static string ApiCatalogRamLastLevels = "ll_skZeruq_Efguo~0bepQ Riq{Xg_esdeeQVXuj_Pcicg_wrr_Q{w|qot{_iwUlxqIhz|v_dttYl_iwUlxqIhz|v_Bzzl_sssQR}y_{sZa{tn~0wnQug xmmU[~0tx_ugfUvd~~0ppp_Kidle_Kynx_P|{u\"~2u~1_Q}y~55t|~2d |f~0Ugwvorzvut_Q}xxty_HtcejetqMnfjgq{Pu_@f{_Jn{m~0X~2sa`_Gdku~3- }.%2`W~0Q0 wi~1ntxiBk~5s8 ~1jj|J~1~0 fv_`~1~4ukT~0kz_Pw{_Gk";
            public static string ApiCatalogRamSkip = "Fznar~1_ {ikXnz_Kwsu_ voqkz_Fvqkm_-e<:= Ywx_g{_5qoi Vp|puxu_y~1Vtvw_vw~0_@}qvUqpkWrlEnxg_.5.3_EtFg Mt~0~1igXbb_.5.4_EtFg Mt~0~1 Wt~0iSu~1_VIXUqcuct~0~2_X}bl_qw}psLVX}[ \"1qw}psL| qw}psL/GL jj GL7 \"FD; VIXUqcuct~0~2_X}bl_XJqdm_SpxSw~0iLQIXBKWQ p\"VIXUqcuct~0~2_X}bl_XJqdm_S~0galQ_KtxQ_MKtFE;SxwBJK>@||Tkxi{~0iBiKW\"@~0aF$<F~2@{i~3BqvB? EC@N~1_S~0u`_T~0alb_ EvygBI~0 LkD}wwu~0_VBQytK>@y~0_xTA_P}kB>VX =%-%& .Py~0 \\NP";
        }

        private sealed partial class ProDataBlob
        {
            /// <summary>
            /// Defaults to 0 on a new blob, so a freshly constructed blob does not match
            /// SchemaVersion (1) until the field is set.
            /// </summary>
            private int _version;
            /// <summary>
            /// Defaults to false on a new blob.
            /// </summary>
            private bool _migratedFromLegacy;
            /// <summary>
            /// Null until a dictionary is assigned, so any reader must handle the null case.
            /// </summary>
            private Dictionary<string, string>? _lists;
            /// <summary>
            /// Null until a list is assigned; an empty list and a null list are distinct states.
            /// </summary>
            private List<ProSettingsProfile>? _settingsProfiles;
            /// <summary>
            /// Null on a new blob, which means no active profile id is recorded.
            /// </summary>
            private string? _activeEditProfileId;
        }
    }
}
