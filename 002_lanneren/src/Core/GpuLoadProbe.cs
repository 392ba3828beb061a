/*
 * Drives an NVIDIA adapter with Direct3D 11 work that is issued through raw COM vtable calls, and
 * measures how busy its 3D engine gets. Gpu.Open picks the adapter and its LUID, and CreateDevice
 * makes a device and context on that adapter. Api.Bind then compiles the shaders, creates the
 * rasterizer state and constant buffer, and binds them. Use writes a Levels entry's loop count and
 * sizes the render target, and Pump draws until a deadline, so Bind must come before Use and Use
 * before Pump. EngineMeter sums the 3D-engine counters for the same LUID, and ReadLoad parses a
 * load figure from an NvmlGpu snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace lanneren.Core
{
    /// <summary>
    /// Puts a stepped, measured load on the NVIDIA GPU with raw Direct3D 11
    /// rendering and reads back its 3D-engine utilisation.
    /// </summary>
    internal static partial class GpuLoadProbe
    {
        public const int HoldSeconds = 20;

        public static int MaxSeconds => 29;

        public const int StepMs = 1300;

        public const int WarmMs = 120;

        public const int MaxSteps = 6;

        private const float Full3D = 85f;
        private const int FullLoad = 80;

        // Only NVIDIA adapters are driven by the probe.
        private const uint NvidiaVendor = 0x10DE;

        /// <summary>
        /// The native call returns an HRESULT. Open treats any negative value, or a zero factory
        /// pointer, as failure.
        /// </summary>
        [DllImport("dxgi.dll", ExactSpelling = true)]
        private static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);

        /// <summary>
        /// Also returns an HRESULT. CreateDevice rejects a negative result, and also rejects a zero
        /// device or zero context even when the call reports success.
        /// </summary>
        [DllImport("d3d11.dll", ExactSpelling = true)]
        private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software,
            uint flags, IntPtr featureLevels, int featureLevelCount, uint sdkVersion,
            out IntPtr device, out int featureLevel, out IntPtr context);

        /// <summary>
        /// CharSet.Ansi marshals the entry point and target names as single-byte strings. The
        /// shader source itself is passed as a pinned byte buffer with an explicit length, so it
        /// needs no terminator.
        /// </summary>
        [DllImport("d3dcompiler_47.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern int D3DCompile(IntPtr src, nuint srcSize, IntPtr name, IntPtr defines,
            IntPtr include, string entry, string target, uint flags1, uint flags2,
            out IntPtr code, out IntPtr errors);

        /// <summary>
        /// Each delegate types one COM vtable entry, fetched at run time by Slot. In every one of
        /// them the first parameter is the interface pointer itself, because COM methods take their
        /// object explicitly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumAdapters(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ReleaseFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDesc(IntPtr self, IntPtr desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateShaderFn(IntPtr self, IntPtr bytecode, nuint length, IntPtr linkage, out IntPtr shader);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateRastFn(IntPtr self, IntPtr desc, out IntPtr state);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateBufFn(IntPtr self, IntPtr desc, IntPtr initial, out IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTexFn(IntPtr self, IntPtr desc, IntPtr initial, out IntPtr texture);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateRtvFn(IntPtr self, IntPtr resource, IntPtr desc, out IntPtr view);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void DrawFn(IntPtr self, uint vertices, uint start);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void FlushFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void ClearStateFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetRtFn(IntPtr self, uint count, IntPtr views, IntPtr depth);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetVpFn(IntPtr self, uint count, IntPtr viewports);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetLayoutFn(IntPtr self, IntPtr layout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetTopoFn(IntPtr self, uint topology);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetShaderFn(IntPtr self, IntPtr shader, IntPtr instances, uint count);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetRastFn(IntPtr self, IntPtr state);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetCbFn(IntPtr self, uint slot, uint count, IntPtr buffers);
        /// <summary>
        /// The native call fills the Mapped struct. WriteCb reads only its Data pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MapFn(IntPtr self, IntPtr resource, uint subresource, uint mapType, uint flags, out Mapped mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UnmapFn(IntPtr self, IntPtr resource, uint subresource);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr GetPtrFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nuint GetSizeFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int RemovedFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateQueryFn(IntPtr self, IntPtr desc, out IntPtr query);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void EndFn(IntPtr self, IntPtr query);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDataFn(IntPtr self, IntPtr query, IntPtr data, uint size, uint flags);

        /// <summary>
        /// One load step: the render-target size that each draw covers and the loop count written
        /// to the constant buffer for the shaders.
        /// </summary>
        private readonly struct Level
        {
            public readonly int Width;
            public readonly int Height;
            public readonly int Loops;
            public Level(int width, int height, int loops)
            {
                Width = width;
                Height = height;
                Loops = loops;
            }
        }

        /// <summary>
        /// DXGI factory and the adapter the probe draws on. The named NVIDIA
        /// card wins when it is found; otherwise the NVIDIA adapter with the
        /// most dedicated memory is kept. Software and integrated adapters
        /// are skipped.
        /// </summary>
        private sealed class Gpu
        {
            /// <summary>
            /// Factory and Adapter each hold one COM reference, and Close releases both of them.
            /// The two LUID halves are later turned into EngineMeter's instance-name filter.
            /// </summary>
            public IntPtr Factory;
            public IntPtr Adapter;
            public string Name = "";
            public uint LuidLow;
            public int LuidHigh;

            public bool Open(string wanted)
            {
                // The interface id handed to CreateDXGIFactory1. The factory that comes back stays
                // alive until Close, even when Open finds no adapter.
                var factoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
                if (CreateDXGIFactory1(ref factoryId, out Factory) < 0 || Factory == IntPtr.Zero)
                {
                    return false;
                }

                // This vtable entry is fetched once and then called for every adapter index.
                var enumAdapters = Slot<EnumAdapters>(Factory, 12);
                // Fetched lazily from the first adapter's vtable, and then called on every later
                // adapter as well.
                GetDesc describe = null;
                // The best candidate so far. It holds exactly one COM reference, which must be
                // released before the variable is overwritten.
                IntPtr fallback = IntPtr.Zero;
                ulong fallbackMemory = 0;
                string fallbackName = "";
                uint fallbackLow = 0;
                int fallbackHigh = 0;
                // Set once the wanted name has matched. After that, only another name match can
                // replace the kept adapter; a bigger card no longer can.
                bool win = false;
                // Enumeration looks at no more than 16 indices. It stops at the first failing call
                // or zero pointer, which marks the end of the list.
                for (uint i = 0; i < 16; i++)
                {
                    if (enumAdapters(Factory, i, out IntPtr candidate) < 0 || candidate == IntPtr.Zero)
                    {
                        break;
                    }

                    describe ??= Slot<GetDesc>(candidate, 10);
                    // Adapters whose description cannot be read, or is blank, are released and
                    // skipped.
                    if (!TryDesc(candidate, describe, out AdapterDesc1 desc))
                    {
                        Release(candidate);
                        continue;
                    }

                    // Three conditions must hold: the vendor id matches, flag bit 2 is clear, and
                    // the description is not classed as integrated.
                    bool nvidia = desc.VendorId == NvidiaVendor
                        && (desc.Flags & 2) == 0
                        && !lanneren.Engine.GpuDisplayPicker.IsIntegrated(desc.Description);
                    // Needs a non-blank wanted name. Without one, the choice falls to dedicated
                    // memory alone.
                    bool preferred = nvidia
                        && !string.IsNullOrWhiteSpace(wanted)
                        && lanneren.Engine.GpuDisplayPicker.SameName(desc.Description, wanted);
                    // A name match replaces whatever is kept, even an adapter with more memory. A
                    // later match also replaces an earlier one, so the last matching adapter in
                    // enumeration order wins.
                    if (preferred)
                    {
                        if (fallback != IntPtr.Zero)
                        {
                            Release(fallback);
                        }

                        fallback = candidate;
                        fallbackMemory = desc.DedicatedVideoMemory;
                        fallbackName = desc.Description ?? "";
                        fallbackLow = desc.LuidLow;
                        fallbackHigh = desc.LuidHigh;
                        win = true;
                    }
                    else if (nvidia && !win && desc.DedicatedVideoMemory >= fallbackMemory)
                    {
                        if (fallback != IntPtr.Zero)
                        {
                            Release(fallback);
                        }

                        fallback = candidate;
                        fallbackMemory = desc.DedicatedVideoMemory;
                        fallbackName = desc.Description ?? "";
                        fallbackLow = desc.LuidLow;
                        fallbackHigh = desc.LuidHigh;
                    }
                    else
                    {
                        // Candidates that are not kept are released straight away, so no more than
                        // one adapter reference is held at a time.
                        Release(candidate);
                    }
                }

                // No NVIDIA adapter qualified. Factory stays set, so the caller still needs Close
                // to release it.
                if (fallback == IntPtr.Zero)
                {
                    return false;
                }

                // Ownership of the kept reference moves to Adapter.
                Adapter = fallback;
                Name = fallbackName.Trim();
                LuidLow = fallbackLow;
                LuidHigh = fallbackHigh;
                return true;
            }

            /// <summary>
            /// Release ignores zero pointers, so Close also works after a failed or partial Open.
            /// The adapter is released before the factory that enumerated it.
            /// </summary>
            public void Close()
            {
                Release(Adapter);
                Adapter = IntPtr.Zero;
                Release(Factory);
                Factory = IntPtr.Zero;
            }

            /// <summary>
            /// The unmanaged buffer is sized from the marshalled layout of AdapterDesc1. It is
            /// freed on every path, including when GetDesc fails.
            /// </summary>
            private static bool TryDesc(IntPtr adapter, GetDesc describe, out AdapterDesc1 desc)
            {
                desc = default;
                IntPtr mem = Marshal.AllocHGlobal(Marshal.SizeOf<AdapterDesc1>());
                try
                {
                    if (describe(adapter, mem) < 0)
                    {
                        return false;
                    }

                    desc = Marshal.PtrToStructure<AdapterDesc1>(mem);
                    // A blank description counts as failure, which makes Open skip that adapter.
                    return !string.IsNullOrWhiteSpace(desc.Description);
                }
                finally
                {
                    Marshal.FreeHGlobal(mem);
                }
            }
        }

        /// <summary>
        /// The field order and sizes must match the native adapter descriptor exactly. The
        /// description is an inline array of 128 UTF-16 characters, and the nuint fields follow the
        /// process pointer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AdapterDesc1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint VendorId;
            public uint DeviceId;
            public uint SubSysId;
            public uint Revision;
            public nuint DedicatedVideoMemory;
            public nuint DedicatedSystemMemory;
            public nuint SharedSystemMemory;
            public uint LuidLow;
            public int LuidHigh;
            public uint Flags;
        }

        /// <summary>
        /// Minimal Direct3D 11 context wrapper: shaders compiled with
        /// D3DCompiler, the loop count in a constant buffer and one
        /// vertex-id triangle per draw.
        /// </summary>
        private sealed class Api
        {
            // Frames that may be queued ahead. A ring of event queries keeps
            // the queue bounded without draining it every frame.
            private const int Inflight = 2;
            /// <summary>
            /// Passed to every GetData call, so that polling never flushes on its own. The flushes
            /// happen explicitly in ArmSlot, StopDraw, Pump and Close.
            /// </summary>
            private const uint DonotFlush = 0x1;

            /// <summary>
            /// Every vtable entry that gets called repeatedly is resolved once here, rather than on
            /// each draw or poll.
            /// </summary>
            private readonly IntPtr _device;
            private readonly IntPtr _context;
            private readonly DrawFn _draw;
            private readonly FlushFn _flush;
            private readonly ClearStateFn _clear;
            private readonly EndFn _end;
            private readonly GetDataFn _getData;
            private readonly CreateQueryFn _createQuery;
            private readonly RemovedFn _removed;
            private readonly MapFn _map;
            private readonly UnmapFn _unmap;
            private readonly SetRtFn _setRt;
            private readonly SetVpFn _setVp;
            private readonly CreateTexFn _createTex;
            private readonly CreateRtvFn _createRtv;

            /// <summary>
            /// Size of the current render target. Both start at 0, so the first Use always creates
            /// a target.
            /// </summary>
            private int _width;
            private int _height;
            /// <summary>
            /// Ring position: ArmSlot ends the marker at this slot and then advances, and WaitSlot
            /// waits on whatever marker the slot now points to.
            /// </summary>
            private int _slot;
            /// <summary>
            /// Ensures marker creation is attempted only once per Api, whether it succeeds or
            /// fails.
            /// </summary>
            private bool _markersReady;
            /// <summary>
            /// The constant buffer that Bind created. The caller receives the same pointer from
            /// Bind and owns it, so Close does not release it.
            /// </summary>
            private IntPtr _buffer;
            /// <summary>
            /// A 4-byte scratch buffer for GetData results. It is reused by every poll and freed in
            /// Close.
            /// </summary>
            private IntPtr _poll;
            /// <summary>
            /// One event query per in-flight slot. A slot is armed from the moment its query is
            /// ended until a poll sees it complete.
            /// </summary>
            private readonly IntPtr[] _marker = new IntPtr[Inflight];
            private readonly bool[] _armed = new bool[Inflight];

            public Api(IntPtr device, IntPtr context)
            {
                _device = device;
                _context = context;
                // The indices count entries from the start of each vtable, as Slot expects.
                // Context and device entries come from different tables.
                _draw = Slot<DrawFn>(context, 13);
                _flush = Slot<FlushFn>(context, 111);
                _clear = Slot<ClearStateFn>(context, 110);
                _end = Slot<EndFn>(context, 28);
                _getData = Slot<GetDataFn>(context, 29);
                _createQuery = Slot<CreateQueryFn>(device, 24);
                _removed = Slot<RemovedFn>(device, 39);
                _map = Slot<MapFn>(context, 14);
                _unmap = Slot<UnmapFn>(context, 15);
                _setRt = Slot<SetRtFn>(context, 33);
                _setVp = Slot<SetVpFn>(context, 44);
                _createTex = Slot<CreateTexFn>(device, 5);
                _createRtv = Slot<CreateRtvFn>(device, 9);
                // Allocated up front, so Poll never allocates inside the draw loop.
                _poll = Marshal.AllocHGlobal(sizeof(uint));
            }

            /// <summary>
            /// Unbind and flush the context, then release the query markers
            /// and the polling buffer.
            /// </summary>
            public void Close()
            {
                // Exceptions from unbinding or flushing are swallowed, so the markers and the poll
                // buffer are still freed. The device and context themselves are not released here.
                try
                {
                    if (_context != IntPtr.Zero)
                    {
                        _clear(_context);
                        _flush(_context);
                    }
                }
                catch
                {
                }
                CloseMarkers();
                if (_poll != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_poll);
                    _poll = IntPtr.Zero;
                }
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct BufferDesc
            {
                public uint ByteWidth;
                public uint Usage;        // dynamic
                public uint BindFlags;    // constant buffer
                public uint CpuAccess;    // write
                public uint MiscFlags;
                public uint Stride;
            }

            /// <summary>
            /// On failure some of the out pointers may already be non-zero; for example, vs and ps
            /// are set but rast is zero when the rasterizer fails. The caller must release whatever
            /// is non-zero. cbSlot is allocated here and belongs to the caller.
            /// </summary>
            public bool Bind(string vsSrc, string psSrc, out IntPtr vs, out IntPtr ps, out IntPtr rast, out IntPtr buffer, ref IntPtr cbSlot)
            {
                buffer = ps = rast = vs = IntPtr.Zero;
                // Both shaders are compiled before any device object is created, so a compile
                // error returns with nothing to release.
                if (!Compile(vsSrc, "VsMain", "vs_5_0", out byte[] vsCode) ||
                    !Compile(psSrc, "PsMain", "ps_5_0", out byte[] psCode))
                {
                    return false;
                }

                var createVs = Slot<CreateShaderFn>(_device, 12);
                var createPs = Slot<CreateShaderFn>(_device, 15);
                var createRast = Slot<CreateRastFn>(_device, 22);
                var createBuf = Slot<CreateBufFn>(_device, 3);

                // The bytecode arrays are pinned so the native create calls can read them in
                // place. The pins are freed in the finally block even when creation fails.
                GCHandle vsPin = GCHandle.Alloc(vsCode, GCHandleType.Pinned);
                GCHandle psPin = GCHandle.Alloc(psCode, GCHandleType.Pinned);
                try
                {
                    if (createVs(_device, vsPin.AddrOfPinnedObject(), (nuint)vsCode.Length, IntPtr.Zero, out vs) < 0 ||
                        createPs(_device, psPin.AddrOfPinnedObject(), (nuint)psCode.Length, IntPtr.Zero, out ps) < 0)
                    {
                        return false;
                    }
                }
                finally
                {
                    vsPin.Free();
                    psPin.Free();
                }

                // Fields that are not set keep their zero defaults in the native descriptor.
                var rastDesc = new Raster { FillMode = 3, CullMode = 1, DepthClip = 1 };
                IntPtr madeRast = IntPtr.Zero;
                // WithStruct copies the descriptor into temporary unmanaged memory. The lambda
                // captures madeRast, because an out parameter cannot be assigned inside a lambda.
                if (!WithStruct(rastDesc, p => createRast(_device, p, out madeRast)) || madeRast == IntPtr.Zero)
                {
                    return false;
                }

                rast = madeRast;

                // ByteWidth comes from WorkCb: four 4-byte fields give 16 bytes. The two pad
                // floats exist to reach that size, and the buffer is CPU-writable so WriteCb can
                // map it.
                var bufDesc = new BufferDesc { ByteWidth = (uint)Marshal.SizeOf<WorkCb>(), Usage = 2, BindFlags = 4, CpuAccess = 65536 };
                IntPtr madeBuf = IntPtr.Zero;
                if (!WithStruct(bufDesc, p => createBuf(_device, p, IntPtr.Zero, out madeBuf)) || madeBuf == IntPtr.Zero)
                {
                    return false;
                }

                buffer = madeBuf;
                // Stored on the instance so that WriteCb can map this buffer on every Use.
                _buffer = buffer;
                // Binding a constant buffer takes an array of buffer pointers. This pointer-sized
                // block is that one-element array.
                cbSlot = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(cbSlot, buffer);

                // No input layout or vertex buffer is bound, so the draws in Pump carry no vertex
                // data. All of this pipeline state must stay bound until StopDraw or Close clears
                // it.
                Slot<SetShaderFn>(_context, 11)(_context, vs, IntPtr.Zero, 0);
                Slot<SetShaderFn>(_context, 9)(_context, ps, IntPtr.Zero, 0);
                Slot<SetLayoutFn>(_context, 17)(_context, IntPtr.Zero);
                Slot<SetTopoFn>(_context, 24)(_context, 4);
                Slot<SetRastFn>(_context, 43)(_context, rast);
                Slot<SetCbFn>(_context, 16)(_context, 0, 1, cbSlot);
                return true;
            }

            /// <summary>
            /// Load the step's loop count and point the context at a render
            /// target of the given size. The target is only recreated when
            /// the size changes. Returns false when a resource cannot be had.
            /// </summary>
            public bool Use(Level level, float salt, ref IntPtr texture, ref IntPtr view, IntPtr rtSlot, IntPtr vpMem)
            {
                // The loop count is written before the size check, so a step that reuses the
                // current target still gets its new count.
                if (!WriteCb(level.Loops, salt))
                {
                    return false;
                }

                // Same size with a live view keeps the target. For example, the last two Levels
                // are both 1920x1080, so moving between them only rewrites the loop count.
                if (_width == level.Width && _height == level.Height && view != IntPtr.Zero)
                {
                    return true;
                }

                // The old view is released before the texture it refers to. Both ref parameters
                // are zeroed, so on a later failure the caller holds no stale pointers.
                Release(view);
                Release(texture);
                view = texture = IntPtr.Zero;

                // Usage, CpuAccess and MiscFlags stay 0, which gives a GPU-only render target.
                var desc = new TexDesc
                {
                    Width = (uint)level.Width,
                    Height = (uint)level.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = 28,          // R8G8B8A8_UNORM
                    SampleCount = 1,
                    BindFlags = 32,       // render target
                };
                IntPtr tex = IntPtr.Zero;
                if (!WithStruct(desc, p => _createTex(_device, p, IntPtr.Zero, out tex)) || tex == IntPtr.Zero)
                {
                    return false;
                }

                // A null view descriptor asks for a view of the whole texture. If the view cannot
                // be made, the new texture is released here, and the ref parameters stay zero.
                if (_createRtv(_device, tex, IntPtr.Zero, out IntPtr rtv) < 0 || rtv == IntPtr.Zero)
                {
                    Release(tex);
                    return false;
                }

                texture = tex;
                view = rtv;
                _width = level.Width;
                _height = level.Height;

                // rtSlot and vpMem are unmanaged blocks owned by the caller. rtSlot must hold one
                // pointer, and vpMem one Viewport. X, Y and MinDepth stay 0.
                Marshal.WriteIntPtr(rtSlot, rtv);
                _setRt(_context, 1, rtSlot, IntPtr.Zero);
                Marshal.StructureToPtr(new Viewport { Width = level.Width, Height = level.Height, MaxDepth = 1 }, vpMem, false);
                _setVp(_context, 1, vpMem);
                return true;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct TexDesc
            {
                public uint Width;
                public uint Height;
                public uint MipLevels;
                public uint ArraySize;
                public uint Format;
                public uint SampleCount;
                public uint SampleQuality;
                public uint Usage;      // default
                public uint BindFlags;  // render target
                public uint CpuAccess;
                public uint MiscFlags;
            }

            /// <summary>
            /// Draw back to back until the given time, keeping the queue
            /// bounded by waiting on the frame a couple of slots back.
            /// Returns "ok", "fail" on device removal or "cancel" when stopped.
            /// </summary>
            public string Pump(DateTime until, Func<bool> keep)
            {
                // The result is ignored. Without markers, ArmSlot only flushes and WaitSlot
                // returns at once, so drawing goes on without the queue bound.
                EnsureMarkers();
                // Starts at the current time, so device removal is checked right after the first
                // draw.
                DateTime nextTdr = DateTime.UtcNow;
                while (DateTime.UtcNow < until)
                {
                    if (Stopped(keep))
                    {
                        return StopDraw();
                    }

                    // A non-null result means the run was stopped while waiting, and the pump ends
                    // through StopDraw.
                    string wait = WaitSlot(until, keep);
                    if (wait != null)
                    {
                        if (wait == "fail")
                        {
                            return wait;
                        }
                        return StopDraw();
                    }

                    // The deadline may have passed during the wait. Checking again here prevents a
                    // draw from being issued after the until time.
                    if (DateTime.UtcNow >= until || Stopped(keep))
                    {
                        break;
                    }

                    // Three vertices from vertex 0, which is one triangle per draw. Every draw is
                    // immediately marked and flushed by ArmSlot.
                    _draw(_context, 3, 0);
                    ArmSlot();
                    // Check for device removal every half second.
                    if (DateTime.UtcNow >= nextTdr)
                    {
                        nextTdr = DateTime.UtcNow.AddMilliseconds(500);
                        if (_removed(_device) < 0)
                        {
                            return "fail";
                        }
                    }
                }

                // The loop can end by its own condition or by the break above. This final check
                // lets a stop that arrived late still clear the context and report cancel.
                if (Stopped(keep))
                {
                    return StopDraw();
                }

                try
                {
                    // A final flush so the last frames are submitted. Errors here do not change
                    // the ok result.
                    _flush(_context);
                }
                catch
                {
                }
                return "ok";
            }

            // Mark the frame just issued and move to the next slot; without
            // markers the context is only flushed.
            private void ArmSlot()
            {
                // Once markers are closed or were never made, each draw is still flushed, so the
                // GPU keeps receiving work.
                if (_marker[_slot] == IntPtr.Zero)
                {
                    try
                    {
                        _flush(_context);
                    }
                    catch
                    {
                    }
                    return;
                }

                // The query is ended before the flush, so it is submitted together with the frame
                // it marks. With Inflight at 2: frame A arms slot 0, frame B arms slot 1, and
                // WaitSlot then waits for A before frame C is drawn.
                _end(_context, _marker[_slot]);
                _armed[_slot] = true;
                _flush(_context);
                _slot = (_slot + 1) % Inflight;
            }

            // Wait for the frame Inflight back to finish, which keeps the
            // queue at a steady depth. Returns a stop reason, or null to go on.
            private string WaitSlot(DateTime until, Func<bool> keep)
            {
                // The first Inflight frames find their slot unarmed and go straight on, so the
                // queue fills to its depth before any waiting starts.
                if (!_armed[_slot] || _marker[_slot] == IntPtr.Zero)
                {
                    return null;
                }

                while (true)
                {
                    if (Stopped(keep))
                    {
                        return "cancel";
                    }

                    int status = Poll(_marker[_slot]);
                    // 0 means the GPU has passed the marked frame. A positive result means it has
                    // not yet, and the loop polls again.
                    if (status == 0)
                    {
                        _armed[_slot] = false;
                        if (Stopped(keep))
                        {
                            return "cancel";
                        }
                        return null;
                    }
                    // A failing poll closes both markers. From then on ArmSlot only flushes and no
                    // further waits occur.
                    if (status < 0)
                    {
                        // Markers no longer usable; keep drawing without them.
                        _armed[0] = _armed[1] = false;
                        CloseMarkers();
                        return null;
                    }
                    // If the deadline passes while waiting, this returns null without a stop
                    // reason. Pump's check after the wait then ends the loop without drawing.
                    if (DateTime.UtcNow >= until)
                    {
                        return null;
                    }

                    // Polls about once a millisecond instead of spinning.
                    Thread.Sleep(1);
                }
            }

            private int Poll(IntPtr query)
            {
                // The scratch buffer is zeroed before each poll, so no result from an earlier
                // query can be read back.
                Marshal.WriteInt32(_poll, 0);
                int hr = _getData(_context, query, _poll, sizeof(uint), DonotFlush);
                // The retry asks only for completion status and supplies no data buffer.
                if (hr == unchecked((int)0x80070057)) // E_INVALIDARG: retry without a data buffer
                {
                    hr = _getData(_context, query, IntPtr.Zero, 0, DonotFlush);
                }
                return hr;
            }

            // Clear the context's bindings and flush what it queued.
            private string StopDraw()
            {
                // Forgets both armed slots, so a later Pump on the same Api does not wait for
                // frames that were cleared here.
                _armed[0] = _armed[1] = false;
                try
                {
                    _clear(_context);
                    _flush(_context);
                }
                catch
                {
                }
                return "cancel";
            }

            // Two marker slots, made on the first pump and reused for the run;
            // a failed creation disables markers for the rest of the run.
            private bool EnsureMarkers()
            {
                // Later calls only report whether the first marker exists. Once creation has
                // failed, it is never tried again.
                if (_markersReady)
                {
                    return _marker[0] != IntPtr.Zero;
                }
                _markersReady = true;
                // Query 0 is the event kind, as the field comment on QueryDesc notes. The same
                // descriptor serves both slots.
                var desc = new QueryDesc { Query = 0, MiscFlags = 0 };
                for (int i = 0; i < Inflight; i++)
                {
                    // If the second marker fails, the first one is released through CloseMarkers,
                    // so markers are either all present or all absent.
                    if (!MakeMarker(desc, out IntPtr query))
                    {
                        CloseMarkers();
                        return false;
                    }
                    _marker[i] = query;
                }
                return true;
            }

            private bool MakeMarker(QueryDesc desc, out IntPtr query)
            {
                IntPtr made = IntPtr.Zero;
                // The result counts only when the call succeeds and also returns a non-zero query.
                bool ok = WithStruct(desc, p => _createQuery(_device, p, out made));
                query = made;
                return ok && query != IntPtr.Zero;
            }

            // Release the query markers; empty slots are skipped.
            private void CloseMarkers()
            {
                // Covers every slot whether or not it holds a query, and clears the armed flags so
                // WaitSlot skips them.
                for (int i = 0; i < _marker.Length; i++)
                {
                    Release(_marker[i]);
                    _marker[i] = IntPtr.Zero;
                    _armed[i] = false;
                }
            }

            public bool Removed()
            {
                // A negative reason from the device means it has been removed. Pump checks the
                // same entry every half second.
                return _removed(_device) < 0;
            }

            // Push the loop count and salt into the constant buffer.
            private bool WriteCb(int loops, float salt)
            {
                // If mapping fails or returns no data pointer, Use fails before the render target
                // is touched.
                if (_map(_context, _buffer, 0, 4, 0, out Mapped map) < 0 || map.Data == IntPtr.Zero)
                {
                    return false;
                }
                // The loop count is clamped to at least 1, so a Level with 0 loops still writes 1.
                // The pads are written as 0.
                Marshal.StructureToPtr(new WorkCb { Loops = (uint)Math.Max(1, loops), Salt = salt, Pad0 = 0, Pad1 = 0 }, map.Data, false);
                _unmap(_context, _buffer, 0);
                return true;
            }
        }

        /// <summary>
        /// Sum of the 3D-engine utilisation counters of one adapter, found by
        /// its LUID. -1 only when no instance is readable at all.
        /// </summary>
        private sealed class EngineMeter : IDisposable
        {
            /// <summary>
            /// Built as the high half, then the low half, each as 8 uppercase hex digits. For
            /// example, high 0 and low 0x1A2B give "luid_0x00000000_0x00001A2B". Names matches this
            /// text case-insensitively.
            /// </summary>
            private readonly string _luid;
            /// <summary>
            /// Keyed by instance name, ignoring case, so that repeated Prime calls never open the
            /// same instance twice.
            /// </summary>
            private readonly Dictionary<string, PerformanceCounter> _open =
                new Dictionary<string, PerformanceCounter>(StringComparer.OrdinalIgnoreCase);

            public EngineMeter(uint low, int high)
            {
                _luid = "luid_0x" + ((uint)high).ToString("X8") + "_0x" + low.ToString("X8");
            }

            /// <summary>
            /// Can be called repeatedly to pick up instances that have appeared since the last
            /// call. Read sums only counters opened here, so Prime must run first.
            /// </summary>
            public void Prime()
            {
                foreach (string name in Names())
                {
                    if (_open.ContainsKey(name))
                    {
                        continue;
                    }
                    try
                    {
                        // The counter is opened read-only. Its first NextValue only sets a
                        // baseline for this rate counter, so meaningful values start with the next
                        // read.
                        var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
                        c.NextValue();
                        // A counter is stored only after that first read succeeds, so every
                        // counter in the dictionary has a baseline.
                        _open[name] = c;
                    }
                    catch
                    {
                        // unreadable instance; the sum carries the rest
                    }
                }
            }

            /// <summary>
            /// The sum is capped at 100: for example, readings of 60 and 55 give 100. NaN, infinite
            /// or negative readings are skipped. If no counter yields a usable value, the result is
            /// -1.
            /// </summary>
            public float Read()
            {
                float sum = 0;
                bool any = false;
                foreach (KeyValuePair<string, PerformanceCounter> pair in _open)
                {
                    try
                    {
                        float value = pair.Value.NextValue();
                        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0)
                        {
                            continue;
                        }
                        sum += value;
                        any = true;
                    }
                    catch
                    {
                        // an instance that stops answering stops counting
                    }
                }
                return any ? Math.Min(100f, sum) : -1f;
            }

            /// <summary>
            /// If the category cannot be read, the sequence is empty, and Prime opens nothing.
            /// </summary>
            private IEnumerable<string> Names()
            {
                string[] names;
                try
                {
                    names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames();
                }
                catch
                {
                    yield break;
                }

                foreach (string name in names)
                {
                    // Both substrings must appear, so engines of other types and instances of
                    // other adapters are filtered out.
                    if (name.IndexOf(_luid, StringComparison.OrdinalIgnoreCase) < 0
                        || name.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    yield return name;
                }
            }

            /// <summary>
            /// Disposes every opened counter and empties the dictionary, so a later Prime would
            /// open fresh ones.
            /// </summary>
            public void Dispose()
            {
                foreach (PerformanceCounter c in _open.Values)
                {
                    c.Dispose();
                }
                _open.Clear();
            }
        }

        /// <summary>
        /// Must match the native mapped-subresource layout. Only Data is used; the row and depth
        /// pitches are ignored.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Mapped
        {
            public IntPtr Data;
            public uint Row;
            public uint Depth;
        }

        /// <summary>
        /// Field order must match the native rasterizer descriptor. Bind sets only three fields and
        /// leaves the rest at 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Raster
        {
            public int FillMode;
            public int CullMode;
            public int FrontCcw;
            public int DepthBias;
            public float DepthBiasClamp;
            public float Slope;
            public int DepthClip;
            public int Scissor;
            public int Msaa;
            public int LineAa;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct QueryDesc
        {
            public uint Query;      // event
            public uint MiscFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Viewport
        {
            public float X;
            public float Y;
            public float Width;
            public float Height;
            public float MinDepth;
            public float MaxDepth;
        }

        /// <summary>
        /// Its 16-byte size gives Bind its ByteWidth. Loops and Salt come first, followed by the
        /// two pads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WorkCb
        {
            public uint Loops;
            public float Salt;
            public float Pad0;
            public float Pad1;
        }

        /// <summary>
        /// Each step grows both the pixel count and the loops per pixel. 640x360 is 230,400 pixels
        /// and 1920x1080 is 2,073,600, which is nine times as many. Loops rise from 64 to 20480,
        /// 320 times as many. The last two steps differ only in loops.
        /// </summary>
        private static readonly Level[] Levels =
        {
            new Level(640, 360, 64),
            new Level(960, 540, 256),
            new Level(1280, 720, 1024),
            new Level(1600, 900, 3072),
            new Level(1920, 1080, 8192),
            new Level(1920, 1080, 20480),
        };

        /// <summary>
        /// Runs with no stop callback, so only the budget can end it.
        /// </summary>
        public static string Run(TimeSpan budget, DateTime started)
        {
            return Run(budget, started, null, null, null);
        }

        // keep returns false to stop early.
        public static string Run(TimeSpan budget, DateTime started, Func<bool> keep)
        {
            return Run(budget, started, keep, null, null);
        }

        private static bool Past(DateTime deadline)
        {
            return DateTime.UtcNow >= deadline;
        }

        /// <summary>
        /// A null callback never stops a run. Otherwise the run stops as soon as the callback
        /// returns false.
        /// </summary>
        private static bool Stopped(Func<bool> keep)
        {
            return keep != null && !keep();
        }

        // Current load of the named GPU, read fresh; -1 means nothing readable.
        private static int ReadLoad(string gpuName)
        {
            // Reads a fresh snapshot on each call. Only the first "load" metric that has leading
            // digits counts: "57 %" gives 57, while a value like "n/a" is skipped and the search
            // goes on.
            NvmlGpu.Snapshot gpu = NvmlGpu.TryReadNamed(gpuName);
            if (gpu.Metrics == null)
            {
                return -1;
            }
            foreach ((string key, string value) in gpu.Metrics)
            {
                if (key != "load" || string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                int digits = 0;
                while (digits < value.Length && char.IsDigit(value[digits]))
                {
                    digits++;
                }
                if (digits > 0 && int.TryParse(value.AsSpan(0, digits), NumberStyles.Integer, CultureInfo.InvariantCulture, out int load))
                {
                    return load;
                }
            }
            return -1;
        }

        /// <summary>
        /// ASCII encoding turns any non-ASCII character into '?', so the source must be plain
        /// ASCII. The bytecode is copied into a managed array so that the blob can be released in
        /// the finally block.
        /// </summary>
        private static bool Compile(string source, string entry, string target, out byte[] code)
        {
            code = Array.Empty<byte>();
            byte[] ascii = Encoding.ASCII.GetBytes(source);
            GCHandle pin = GCHandle.Alloc(ascii, GCHandleType.Pinned);
            IntPtr blob = IntPtr.Zero;
            IntPtr errors = IntPtr.Zero;
            try
            {
                // Compile flags are 0, and no file name, defines or include handler are passed.
                // The error blob is released unread.
                if (D3DCompile(pin.AddrOfPinnedObject(), (nuint)ascii.Length, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    entry, target, 0, 0, out blob, out errors) < 0 || blob == IntPtr.Zero)
                {
                    return false;
                }

                // Blob entries 3 and 4 give the data pointer and byte size. An empty blob counts
                // as failure.
                IntPtr data = Slot<GetPtrFn>(blob, 3)(blob);
                int size = (int)Slot<GetSizeFn>(blob, 4)(blob);
                if (data == IntPtr.Zero || size <= 0)
                {
                    return false;
                }

                code = new byte[size];
                Marshal.Copy(data, code, 0, size);
                return true;
            }
            finally
            {
                pin.Free();
                Release(errors);
                Release(blob);
            }
        }

        private static string BlobText(IntPtr blob)
        {
            if (blob == IntPtr.Zero)
            {
                return "";
            }
            try
            {
                IntPtr data = Slot<GetPtrFn>(blob, 3)(blob);
                int size = (int)Slot<GetSizeFn>(blob, 4)(blob);
                if (data == IntPtr.Zero || size <= 0)
                {
                    return "";
                }
                return Marshal.PtrToStringAnsi(data, Math.Min(size, 280)) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A null feature-level list with a count of zero lets the runtime pick its default levels,
        /// and the level it picks is discarded. Both the device and the context must be non-zero.
        /// </summary>
        private static bool CreateDevice(IntPtr adapter, out IntPtr device, out IntPtr context)
        {
            if (D3D11CreateDevice(adapter, 0, IntPtr.Zero, 0, IntPtr.Zero, 0, 7, out device, out _, out context) < 0 ||
                device == IntPtr.Zero || context == IntPtr.Zero)
            {
                return false;
            }
            return true;
        }

        // Pass a struct to a native call through unmanaged memory that is
        // freed afterwards.
        private static bool WithStruct<T>(T value, Func<IntPtr, int> call) where T : struct
        {
            IntPtr mem = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            try
            {
                Marshal.StructureToPtr(value, mem, false);
                return call(mem) >= 0;
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }

        // IUnknown::Release through the vtable; failures are ignored.
        private static void Release(IntPtr com)
        {
            // Zero pointers are skipped, so callers can release fields that were never set.
            if (com == IntPtr.Zero)
            {
                return;
            }
            try
            {
                Slot<ReleaseFn>(com, 2)(com);
            }
            catch
            {
            }
        }

        private static void Free(IntPtr mem)
        {
            if (mem != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(mem);
            }
        }

        // index is the vtable slot: IUnknown's three, then the rest
        private static T Slot<T>(IntPtr com, int index) where T : Delegate
        {
            // The first pointer-sized word of a COM object is its vtable, and each entry is one
            // pointer wide. For example, index 2 on a 64-bit process is read at byte offset 16.
            IntPtr vtable = Marshal.ReadIntPtr(com);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, index * IntPtr.Size));
        }
    }
}
