/*
 * Declares the native interface for Intel GPU tuning: property-unit and fan-mode constants,
 * unmanaged function-pointer slots for driver entry points, and sequential structs whose field
 * order mirrors the driver's records. The API handle, the function pointers and the adapter/device
 * table are static, so every caller in the process shares them. State holds per-device data, with
 * a Device of zero marking no support.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using lanneren.Services;

namespace lanneren.Core
{
    // Intel Arc/Xe tuning through the driver's native API.
    internal static class IntelGpuTune
    {
        private const uint AppVersion = 0x00010001;

        // wa_property_unit_t values.
        private const int UnitMhz = 0;
        private const int UnitVolts = 3;
        private const int UnitWatts = 4;
        private const int UnitMilliwatts = 10;
        private const int UnitPercent = 11;
        private const int UnitMillivolts = 13;

        private const int FanModeDefault = 0;
        private const int FanUnitsPercent = 1;

        public static string Vendor = "";

        private static readonly object Gate = new();
        private static int _init;
        private static IntPtr _api;
        /// <summary>
        /// Each pointer is null until assigned, takes a native handle first and returns a uint; the
        /// Cdecl signature must match the native export exactly, or the call corrupts the stack or
        /// arguments.
        /// </summary>
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, uint*, IntPtr*, uint> _enumDevices;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, OcProps*, uint> _props;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, uint> _waiver;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, uint> _reset;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, uint*, IntPtr*, uint> _enumFans;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, FanProps*, uint> _fanProps;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, FanConfig*, uint> _fanConfig;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, uint> _fanDefault;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, FanSpeed*, uint> _fanFixed;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, int, int*, uint> _fanState;

        /// <summary>
        /// Maps a string key to an adapter and device handle pair; a plain Dictionary does no
        /// locking of its own.
        /// </summary>
        private static readonly Dictionary<string, (IntPtr Adapter, IntPtr Device)> Pairs = new();

        private static uint LastRaw;

        /// <summary>
        /// Multiplies by the scale factor and rounds to the nearest integer; for example 1.25 with
        /// scale 1000 gives 1250, and Math.Round's default sends a midpoint such as 2.5 with scale
        /// 1 to the even value 2.
        /// </summary>
        private static int Scale(double value, ref ScaleParams parameters) => (int)Math.Round(value * parameters.scale);

        public sealed class State
        {
            public IntPtr Device;   // 0 = unsupported
            private readonly List<IntPtr> Fans = new();
            private readonly List<GpuKnob> Nodes = new();
            public bool FanControl;
            public int FanPercent;
            public int FanMode;
            private readonly Dictionary<string, (int Lo, double Hi)> OcRangeMap = new();
        }

        // ---- native ABI ----

        [StructLayout(LayoutKind.Auto)]
        private struct ScaleParams
        {
            public double scale;
        }

        /// <summary>
        /// Sequential layout places Size at 0, Version at 4, AppVersion at 8, Uid1 at 20, Uid2 and
        /// Uid3 at 24 and 26, and Uid4 aligned to 32, so adding or reordering fields shifts what
        /// the driver reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct InitArgs
        {
            public uint Size;
            public byte Version;
            public uint AppVersion;
            public uint Flags;
            public uint SupportedVersion;
            public uint Uid1;
            public ushort Uid2;
            public ushort Uid3;
            public ulong Uid4;
        }

        /// <summary>
        /// The three bytes share the first word with padding, Units sits at offset 4 and the
        /// doubles start at 8, giving 48 bytes per Control.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Control
        {
            public byte Supported;
            public byte Relative;
            public byte Reference;
            public int Units;
            public double Min;
            public double Max;
            public double Step;
            public double Default;
            public double ReferenceValue;
        }

        /// <summary>
        /// The Controls start at offset 8 after Size, Version and Supported plus padding, so the
        /// nine entries end at byte 440.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OcProps
        {
            public uint Size;
            public byte Version;
            public byte Supported;
            public Control GpuFreq, GpuVolt, VramFreq, VramVolt, Power, Temp;
            public Control VramSpeed, VfVolt, VfFreq;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FanProps
        {
            public uint Size;
            public byte Version;
            public byte CanControl;
            public uint SupportedModes;
            public uint SupportedUnits;
            public int MaxRpm;
            public int MaxPoints;
        }

        /// <summary>
        /// Mode lands at offset 8, the 16-byte Fixed at 12 and the 908-byte Table at 28, making the
        /// whole struct 936 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FanConfig
        {
            public uint Size;
            public byte Version;
            public int Mode;              // wa_fan_mode_t
            public FanSpeed Fixed;        // fan_speed_t: u32/u8/i32/i32, pads to 16
            public FanTable Table;

            // The driver's fan table, an explicitly sized blob rather than a
            // copy of its layout.
            [StructLayout(LayoutKind.Sequential, Size = 908)]
            public struct FanTable
            {
                public byte FixedElementField;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FanSpeed   // fan_speed_t: u32/u8/i32/i32, pads to 16
        {
            public uint Size;
            public byte Version;
            public int Speed;
            public int Units;
        }
    }
}
