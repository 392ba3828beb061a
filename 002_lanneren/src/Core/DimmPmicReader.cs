using System;
using RAMSPDToolkit.I2CSMBus;

namespace lanneren.Core
{
    // Real DIMM supply voltages read from a DDR5 module's PMIC.
    //
    // The PMIC answers at 0x48 plus the low three bits of the module's SPD
    // address. VENDOR_ID on page 0 (register 60) tells whether a part is
    // present, then the VID registers are decoded
    // (code in bits 7:1, 5 mV per step, 800 mV offset for Vdd/Vddq, 1500 mV for Vpp):
    //   reg 33 (0x21) Vdd VID / reg 37 (0x25) Vddq VID / reg 39 (0x27) Vpp VID
    // This is a read-only diagnostic; it never programs SPD or the PMIC.

    public sealed record DimmPmicVoltages(double Vdd, double Vddq, double Vpp);

    internal static class DimmPmicReader
    {
        private const byte RegVendor0 = 60;    // VENDOR_ID[15:8], page 0
        private const byte RegVddVid = 33;
        private const byte RegVddqVid = 37;
        private const byte RegVppVid = 39;

        public static DimmPmicVoltages? TryRead(SMBusInterface bus, byte spdAddress)
        {
            // The OR keeps the three low address bits, so an SPD at 0x51 maps to PMIC 0x49 and
            // 0x50 to 0x48.
            byte pmic = (byte)(0x48 | (spdAddress & 0x07));
            try
            {
                // No PMIC answering, or an unwritten part: nothing to report.
                int vendor = bus.i2c_smbus_read_byte_data(pmic, RegVendor0);
                // Negative means the bus read failed; 0xFF is treated as an unprogrammed vendor
                // byte.
                if (vendor < 0 || vendor == 0xFF) return null;

                int vddv = bus.i2c_smbus_read_byte_data(pmic, RegVddVid);
                int vddqv = bus.i2c_smbus_read_byte_data(pmic, RegVddqVid);
                int vppv = bus.i2c_smbus_read_byte_data(pmic, RegVppVid);
                // Any failed VID read discards the whole result rather than reporting a partial
                // set.
                if (vddv < 0 || vddqv < 0 || vppv < 0) return null;

                // Shifting right by one drops bit 0; a raw 0x3C gives code 30, so 800 + 150 = 950
                // mV, 0.95 V.
                double vdd = (800 + ((vddv >> 1) * 5)) / 1000.0;
                double vddq = (800 + ((vddqv >> 1) * 5)) / 1000.0;
                double vpp = (1500 + ((vppv >> 1) * 5)) / 1000.0;

                // Decodes outside these windows are treated as a misread and yield null, not a
                // clamped value.
                bool sane = vdd is >= 1.0 and <= 1.6
                    && vddq is >= 1.0 and <= 1.6
                    && vpp is >= 1.6 and <= 2.2;
                return sane
                    ? new DimmPmicVoltages(vdd, vddq, vpp)
                    : null;
            }
            catch (Exception)
            {
                // Any bus exception yields null, so callers only have to handle the null case.
                return null;
            }
        }
    }
}
