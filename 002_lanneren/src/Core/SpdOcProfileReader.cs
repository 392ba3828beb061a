using RAMSPDToolkit.SPD;
using System;
using lanneren.Core;

namespace lanneren.Core {
	/// <summary>
	/// Decodes XMP / EXPO overclock rating straight out of an on-board module's
	/// SPD EEPROM — used as a FALLBACK when the platform path can't surface the
	/// rating.
	///
	/// Layout read here:
	///   DDR5 XMP-3: magic 0x0C 0x4A at 0x280, enable mask at 0x283,
	///     per-profile block at 0x2C0 / 0x300 / 0x340 (tCK at +5, tAA at +13).
	///   DDR5 EXPO: magic 'E','X','P','O' at 0x340, tCK at 0x34E, tAA at 0x350.
	///   DDR4 XMP-2: magic 0x0C 0x4A at 0x180, enable mask at 0x182,
	///     profile 1 at 0x189, profile 2 at 0x1B8.
	///
	/// We compute Mt = 2_000_000 / tck_ps for the chosen profile (XMP must be
	/// enabled via the enable-mask byte). CL is also pulled but caller may
	/// ignore it.
	/// </summary>
	internal static class SpdOcProfileReader {
		/// <summary>
		/// Never throws. Any failure while decoding gives the default profile, which has Present
		/// false, so callers need only check Present.
		/// </summary>
		public static SpdOcProfile Read(SPDAccessor acc, bool ddr5) {
			try {
				if (ddr5) {
					// DDR5: both Intel XMP-3 and AMD EXPO live in EEPROM. We can't tell from
					// the SPD alone which one the BIOS will pick on next cold boot, so an
					// enabled XMP profile wins and EXPO is the fallback.
					var xmp = ReadXmp3(acc);
					// An enabled XMP profile wins. EXPO is read only when no XMP profile decodes
					// to a usable tCK.
					if (xmp.Present) return xmp;
					return ReadExpo(acc);
				}
				return ReadXmp2(acc);
			} catch (Exception) { return default; }
		}

		//──────────────────────────────────────  DDR5 XMP-3
		// Magic@640 (0x0C,0x4A), EnableMask@643, Profile1@704 / Profile2@768 / Profile3@832 (+64 stride),
		// tCK offset +5 / tAA +13 per profile.
		private static SpdOcProfile ReadXmp3(SPDAccessor acc) {
			// Header magic 0x0C 0x4A at 0x280
			if (At(acc, 0x280) != 0x0C || At(acc, 0x281) != 0x4A) return default;
			byte mask = At(acc, 0x283);
			// Profiles 0..2 at SPD 0x2C0, 0x300, 0x340.
			for (int p = 0; p < 3; p++) {
				// Profiles whose enable-mask bit is clear are skipped, even if their bytes hold
				// plausible timings.
				if ((mask & (1 << p)) == 0) continue;
				int basePs = 0x2C0 + p * 64;
				ushort tck  = At16(acc, basePs + 5);
				ushort taa  = At16(acc, basePs + 13);
				var res = FromPs(tck, taa, "XMP");
				// The first enabled profile with a tCK inside FromPs's range is returned, so the
				// lowest-numbered usable profile wins.
				if (res.Present) return res;
			}
			return default;
		}

		//──────────────────────────────────────  EXPO (DDR5)
		//   0x340..0x343 = 'E','X','P','O' (ASCII)
		//   0x34E..0x34F = tCK in ps (uint16 LE)
		//   0x350..0x351 = tAA in ps (uint16 LE)
		private static SpdOcProfile ReadExpo(SPDAccessor acc) {
			// The char literals compare as their ASCII codes against the raw bytes.
			if (At(acc, 0x340) != 'E' || At(acc, 0x341) != 'X' ||
			    At(acc, 0x342) != 'P' || At(acc, 0x343) != 'O') return default;
			ushort tck  = At16(acc, 0x34E);
			ushort taa  = At16(acc, 0x350);
			return FromPs(tck, taa, "EXPO");
		}

		//──────────────────────────────────────  DDR4 XMP-2
		private static SpdOcProfile ReadXmp2(SPDAccessor acc) {
			// Signature 0x0C 0x4A at 0x180
			if (At(acc, 0x180) != 0x0C || At(acc, 0x181) != 0x4A) return default;
			byte mask = At(acc, 0x182);
			// Profile stride 47 — offsets from the profile base:
			//   +3 tCKmin medium ;+38 tCKmin fine
			//   +8 tAAmin medium ;+37 tAAmin fine
			int p1Base = (mask & 0x01) != 0 ? 0x189 : ((mask & 0x02) != 0 ? 0x1B8 : 0x189);
			// The medium value counts 125 ps units and the fine byte is a signed ps correction.
			// For example, 5 * 125 + 0 = 625 ps gives 2,000,000 / 625 = 3200 MT/s.
			int tck = At(acc, p1Base + 3) * 125 + (sbyte)At(acc, p1Base + 38);
			// With taa 13750 ps and tck 625 ps, Cl = 13750 / 625 = 22.
			int taa = At(acc, p1Base + 8) * 125 + (sbyte)At(acc, p1Base + 37);
			// Guards the division below. A negative fine byte can push a small medium value to
			// zero or below.
			if (tck <= 0) return default;

			// The DDR4 rate is clamped to 800..10000 and CL to 8..64, wider at the low end than
			// the DDR5 bounds in FromPs.
			uint mt = (uint)Math.Clamp((int)Math.Round(2_000_000.0 / tck), 800, 10000);
			uint cl = (uint)(taa > 0 ? Math.Clamp((int)Math.Round((double)taa / tck), 8, 64) : 0);

			return new SpdOcProfile { Present = true, Kind = "XMP", Mt = mt, Cl = cl };
		}

		// Convert "ps" timings (16-bit tCK + tAA) directly to MT/s —
		// no (sbyte) fine-offset logic needed.
		private static SpdOcProfile FromPs(ushort tck, ushort taa, string kind) {
			// A tCK outside 80..4000 ps is treated as an absent or garbage profile rather than
			// clamped. For example, 250 ps gives 8000 MT/s.
			if (tck < 80 || tck > 4000) return default;
			uint mt = (uint)Math.Clamp((int)Math.Round(2_000_000.0 / tck), 1600, 12000);
			uint cl = (uint)(taa > 0 ? Math.Clamp((int)Math.Round((double)taa / tck), 10, 64) : 0);
			return new SpdOcProfile { Present = true, Kind = kind, Mt = mt, Cl = cl };
		}

		// Safe reads of raw SPD bytes.
		private static byte At(SPDAccessor acc, int addr) {
			// An unreadable byte reads as 0. That makes the magic checks fail and turns tCK into
			// 0, so a bus error ends as "no profile".
			try { return acc.At((ushort)addr); } catch { return 0; }
		}
		/// <summary>
		/// Little-endian: the low byte is at addr and the high byte at addr + 1.
		/// </summary>
		private static ushort At16(SPDAccessor acc, int addr) =>
			(ushort)(At(acc, addr) | (At(acc, addr + 1) << 8));
	}
}
