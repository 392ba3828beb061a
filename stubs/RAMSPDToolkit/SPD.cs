// Stands in for RAMSPDToolkit's SPD readers (see SMBus.cs): detection of a module's SPD EEPROM
// by its key byte and access to its bytes by the JEDEC DDR4 / DDR5 SPD layout.
using RAMSPDToolkit.I2CSMBus;
using RAMSPDToolkit.SPD.Enums;
using RAMSPDToolkit.SPD.Interop.Shared;

namespace RAMSPDToolkit.SPD.Enums
{
    public enum SPDMemoryType
    {
        Unknown,
        DDR4,
        DDR5
    }

    public enum PageData
    {
        Page0,
        Page1,
        Page2
    }
}

namespace RAMSPDToolkit.SPD.Interop.Shared
{
    [Flags]
    public enum UpdateParts
    {
        All = 0x7FFFFFFF
    }
}

namespace RAMSPDToolkit.SPD
{
    /// <summary>Finds which SPD, if any, answers at an address (0x50-0x57) of a bus.</summary>
    public class SPDDetector
    {
        private const byte KeyByteDdr4 = 0x0C;
        private const byte KeyByteDdr5 = 0x12;

        /// <param name="type">Unknown detects the type from the key byte (SPD byte 2).</param>
        public SPDDetector(SMBusInterface bus, byte address, SPDMemoryType type)
        {
            if (type == SPDMemoryType.Unknown)
            {
                // DDR4 answers its key byte on page 0; a DDR5 hub needs its page register set first.
                var ddr4 = new DDR4Accessor(bus, address);
                var ddr5 = new DDR5Accessor(bus, address);
                type = ddr4.TryAt(2) == KeyByteDdr4 ? SPDMemoryType.DDR4
                     : ddr5.TryAt(2) == KeyByteDdr5 ? SPDMemoryType.DDR5
                     : SPDMemoryType.Unknown;
            }
            Accessor = type switch
            {
                SPDMemoryType.DDR4 => new DDR4Accessor(bus, address),
                SPDMemoryType.DDR5 => new DDR5Accessor(bus, address),
                _ => null
            };
        }

        public bool IsValid => Accessor != null;

        public SPDAccessor? Accessor { get; }
    }

    /// <summary>Reads a module's SPD bytes through the bus; every read goes to the device.</summary>
    public abstract class SPDAccessor
    {
        protected readonly SMBusInterface Bus;
        protected readonly byte Address;

        protected SPDAccessor(SMBusInterface bus, byte address)
        {
            Bus = bus;
            Address = address;
        }

        protected abstract int PageSize { get; }
        protected abstract int ModuleManufacturerOffset { get; }
        protected abstract int PartNumberOffset { get; }
        protected abstract int PartNumberLength { get; }
        protected abstract int DramManufacturerOffset { get; }
        protected abstract int ManufacturerSpecificOffset { get; }

        public abstract SPDMemoryType MemoryType();

        /// <summary>Selects the SPD page that later reads come from.</summary>
        public abstract bool ChangePage(PageData page);

        protected abstract bool SelectPage(int page);

        protected abstract byte Register(int offsetInPage);

        /// <summary>Reads are not cached here, so there is nothing to refresh.</summary>
        public void Update(UpdateParts parts)
        {
        }

        /// <summary>The SPD byte at an absolute offset; throws when the bus read fails.</summary>
        public byte At(ushort offset) =>
            TryAt(offset) ?? throw new IOException($"SPD read at 0x{offset:X3} from 0x{Address:X2} failed.");

        internal byte? TryAt(int offset)
        {
            if (!SelectPage(offset / PageSize)) return null;
            int value = Bus.i2c_smbus_read_byte_data(Address, Register(offset % PageSize));
            return value < 0 ? null : (byte)value;
        }

        public string ModulePartNumber()
        {
            var chars = new char[PartNumberLength];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = (char)At((ushort)(PartNumberOffset + i));
            return new string(chars).Trim();
        }

        public byte ModuleRevisionCode() => At((ushort)(PartNumberOffset + PartNumberLength));

        /// <summary>The JEDEC JEP106 code of the module maker, as "bank N, 0xID".</summary>
        public string GetModuleManufacturerString() => Jep106(ModuleManufacturerOffset);

        /// <summary>The JEDEC JEP106 code of the DRAM maker, as "bank N, 0xID".</summary>
        public string GetDRAMManufacturerString() => Jep106(DramManufacturerOffset);

        public byte ManufacturerSpecificData(ushort index) => At((ushort)(ManufacturerSpecificOffset + index));

        private string Jep106(int offset)
        {
            byte bank = At((ushort)offset);
            byte id = At((ushort)(offset + 1));
            // The low seven bits count continuation codes; bit 7 of each byte is parity.
            return $"bank {(bank & 0x7F) + 1}, 0x{id & 0x7F:X2}";
        }
    }

    /// <summary>DDR4 (EE1004): two 256-byte pages, chosen by a write to SPA0 (0x36) or SPA1 (0x37).</summary>
    public class DDR4Accessor : SPDAccessor
    {
        public DDR4Accessor(SMBusInterface bus, byte address) : base(bus, address) { }

        protected override int PageSize => 256;
        protected override int ModuleManufacturerOffset => 320;
        protected override int PartNumberOffset => 329;
        protected override int PartNumberLength => 20;
        protected override int DramManufacturerOffset => 350;
        protected override int ManufacturerSpecificOffset => 353;

        public override SPDMemoryType MemoryType() => SPDMemoryType.DDR4;

        public override bool ChangePage(PageData page) => SelectPage((int)page);

        protected override bool SelectPage(int page) =>
            page is 0 or 1 && Bus.i2c_smbus_write_byte_data((byte)(0x36 + page), 0, 0) >= 0;

        protected override byte Register(int offsetInPage) => (byte)offsetInPage;
    }

    /// <summary>DDR5 (SPD5118 hub): eight 128-byte pages, chosen by the hub's MR11, read at 0x80-0xFF.</summary>
    public class DDR5Accessor : SPDAccessor
    {
        private const byte Mr11 = 0x0B;

        public DDR5Accessor(SMBusInterface bus, byte address) : base(bus, address) { }

        protected override int PageSize => 128;
        protected override int ModuleManufacturerOffset => 512;
        protected override int PartNumberOffset => 521;
        protected override int PartNumberLength => 30;
        protected override int DramManufacturerOffset => 552;
        protected override int ManufacturerSpecificOffset => 555;

        public override SPDMemoryType MemoryType() => SPDMemoryType.DDR5;

        public override bool ChangePage(PageData page) => SelectPage((int)page);

        protected override bool SelectPage(int page) =>
            page is >= 0 and < 8 && Bus.i2c_smbus_write_byte_data(Address, Mr11, (byte)page) >= 0;

        protected override byte Register(int offsetInPage) => (byte)(0x80 | offsetInPage);
    }
}
