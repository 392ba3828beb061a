/*
 * Holds one set of hardware tuning advice (a logical processor count, a CPU summary, eight
 * recommend flags and three reason texts) and exposes each field through a static getter reached
 * by address. The static constructor fills thirteen one-slot getter tables and ObjectActionTable
 * before any use of the class. Each getter takes the instance as its argument and returns the
 * field as stored. Nothing in this file assigns the instance fields, so they read as 0, false or
 * null until something sets them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using System.Runtime.CompilerServices;

namespace lanneren.Engine
{
    public sealed partial class ProHardwareAdvice
    {
        /// <summary>
        /// Defaults to 0 until assigned, and GetLogicalProcessors returns it unchanged, so a fresh
        /// instance reports 0.
        /// </summary>
        private int logicalProcessors;
        private string cpuSummary;
        /// <summary>
        /// Each recommend flag starts false, so a fresh instance recommends nothing until a flag is
        /// set to true.
        /// </summary>
        private bool recommendAffinity;
        private bool recommendKernelTimer;
        private bool recommendExplorerKill;
        private bool recommendSuspend;
        private bool recommendRamBackground;
        private bool recommendGamePriority;
        private bool recommendMmcss;
        private bool recommendFocusAssist;
        /// <summary>
        /// Nothing here keeps a reason in step with its flag, so a flag can be true while its
        /// reason is still null.
        /// </summary>
        private string affinityReason;
        private string kernelTimerReason;
        private string explorerReason;

        /// <summary>
        /// After the static constructor, each table holds one slot, index 0, with the matching
        /// getter's address. A caller must cast it back to delegate*&lt;ProHardwareAdvice, T&gt;
        /// with the field's exact type and pass a non-null instance, or the field read throws
        /// NullReferenceException.
        /// </summary>
        private static nint[] LogicalProcessorsGetterTable = null!;
        private static nint[] CpuSummaryGetterTable = null!;
        private static nint[] RecommendAffinityGetterTable = null!;
        private static nint[] RecommendKernelTimerGetterTable = null!;
        private static nint[] RecommendExplorerKillGetterTable = null!;
        private static nint[] RecommendSuspendGetterTable = null!;
        private static nint[] RecommendRamBackgroundGetterTable = null!;
        private static nint[] RecommendGamePriorityGetterTable = null!;
        private static nint[] RecommendMmcssGetterTable = null!;
        private static nint[] RecommendFocusAssistGetterTable = null!;
        private static nint[] AffinityReasonGetterTable = null!;
        private static nint[] KernelTimerReasonGetterTable = null!;
        private static nint[] ExplorerReasonGetterTable = null!;
        private static nint[] ObjectActionTable = null!;

        /// <summary>
        /// Runs once, before the first instance is created or a static member is used. The tables
        /// are filled in reverse declaration order, which has no effect on the result because each
        /// Init writes only its own array.
        /// </summary>
        static ProHardwareAdvice()
        {
            InitObjectActionTable();
            InitExplorerReasonGetterTable();
            InitKernelTimerReasonGetterTable();
            InitAffinityReasonGetterTable();
            InitRecommendFocusAssistGetterTable();
            InitRecommendMmcssGetterTable();
            InitRecommendGamePriorityGetterTable();
            InitRecommendRamBackgroundGetterTable();
            InitRecommendSuspendGetterTable();
            InitRecommendExplorerKillGetterTable();
            InitRecommendKernelTimerGetterTable();
            InitRecommendAffinityGetterTable();
            InitCpuSummaryGetterTable();
            InitLogicalProcessorsGetterTable();
        }

        /// <summary>
        /// Reads the field on the passed instance, so each instance yields its own count.
        /// </summary>
        private static int GetLogicalProcessors(ProHardwareAdvice a) => a.logicalProcessors;

        private static unsafe void InitLogicalProcessorsGetterTable()
        {
            LogicalProcessorsGetterTable = new nint[1];
            LogicalProcessorsGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, int>)&GetLogicalProcessors;
        }

        /// <summary>
        /// Returns null while cpuSummary is unset. Readers should expect that.
        /// </summary>
        private static string GetCpuSummary(ProHardwareAdvice a) => a.cpuSummary;

        private static unsafe void InitCpuSummaryGetterTable()
        {
            CpuSummaryGetterTable = new nint[1];
            CpuSummaryGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, string>)&GetCpuSummary;
        }

        /// <summary>
        /// Every bool getter follows this shape: one instance in, the stored flag out, with no
        /// defaulting and no combining of flags.
        /// </summary>
        private static bool GetRecommendAffinity(ProHardwareAdvice a) => a.recommendAffinity;

        private static unsafe void InitRecommendAffinityGetterTable()
        {
            RecommendAffinityGetterTable = new nint[1];
            RecommendAffinityGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetRecommendAffinity;
        }

        private static bool GetRecommendKernelTimer(ProHardwareAdvice a) => a.recommendKernelTimer;

        private static unsafe void InitRecommendKernelTimerGetterTable()
        {
            RecommendKernelTimerGetterTable = new nint[1];
            RecommendKernelTimerGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetRecommendKernelTimer;
        }

        private static bool GetRecommendExplorerKill(ProHardwareAdvice a) => a.recommendExplorerKill;

        private static unsafe void InitRecommendExplorerKillGetterTable()
        {
            RecommendExplorerKillGetterTable = new nint[1];
            RecommendExplorerKillGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetRecommendExplorerKill;
        }

        private static bool GetRecommendSuspend(ProHardwareAdvice a) => a.recommendSuspend;

        private static unsafe void InitRecommendSuspendGetterTable()
        {
            RecommendSuspendGetterTable = new nint[1];
            RecommendSuspendGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetRecommendSuspend;
        }

        private static bool GetRecommendRamBackground(ProHardwareAdvice a) => a.recommendRamBackground;

        private static unsafe void InitRecommendRamBackgroundGetterTable()
        {
            RecommendRamBackgroundGetterTable = new nint[1];
            RecommendRamBackgroundGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetRecommendRamBackground;
        }

        private static bool GetRecommendGamePriority(ProHardwareAdvice a) => a.recommendGamePriority;

        private static unsafe void InitRecommendGamePriorityGetterTable()
        {
            RecommendGamePriorityGetterTable = new nint[1];
            RecommendGamePriorityGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetRecommendGamePriority;
        }

        private static bool GetRecommendMmcss(ProHardwareAdvice a) => a.recommendMmcss;

        private static unsafe void InitRecommendMmcssGetterTable()
        {
            RecommendMmcssGetterTable = new nint[1];
            RecommendMmcssGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetRecommendMmcss;
        }

        private static bool GetRecommendFocusAssist(ProHardwareAdvice a) => a.recommendFocusAssist;

        private static unsafe void InitRecommendFocusAssistGetterTable()
        {
            RecommendFocusAssistGetterTable = new nint[1];
            RecommendFocusAssistGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetRecommendFocusAssist;
        }

        /// <summary>
        /// The text getters share cpuSummary's pattern and return null until the field is set.
        /// </summary>
        private static string GetAffinityReason(ProHardwareAdvice a) => a.affinityReason;

        private static unsafe void InitAffinityReasonGetterTable()
        {
            AffinityReasonGetterTable = new nint[1];
            AffinityReasonGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, string>)&GetAffinityReason;
        }

        private static string GetKernelTimerReason(ProHardwareAdvice a) => a.kernelTimerReason;

        private static unsafe void InitKernelTimerReasonGetterTable()
        {
            KernelTimerReasonGetterTable = new nint[1];
            KernelTimerReasonGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, string>)&GetKernelTimerReason;
        }

        /// <summary>
        /// Like the other reason getters, this returns the stored reference itself; strings are
        /// immutable, so callers cannot change the field through it.
        /// </summary>
        private static string GetExplorerReason(ProHardwareAdvice a) => a.explorerReason;

        private static unsafe void InitExplorerReasonGetterTable()
        {
            ExplorerReasonGetterTable = new nint[1];
            ExplorerReasonGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, string>)&GetExplorerReason;
        }

        private static unsafe void InitObjectActionTable()
        {
            // Allocated with one slot that stays at zero, so after the static constructor it holds
            // no callable address.
            ObjectActionTable = new nint[1];
        }
    }
}
