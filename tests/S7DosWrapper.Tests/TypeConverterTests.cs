using System.Runtime.InteropServices;
using Xunit;
using static Siemens.Welrator.Hmi.Utah.S7DosWrapper.S7DosStruct;

namespace Siemens.Welrator.Hmi.Utah.S7DosWrapper.Tests
{
    public class TypeConverterTests
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct NamedRequest
        {
            public string Name;
            public UInt16 Type;
        }

        [Fact]
        public void MacAddressStringBecomesSixBytes()
        {
            Assert.Equal(new byte[] { 0x00, 0x1b, 0x1b, 0x40, 0x7c, 0x20 }, TypeConverter.MacAddressStrToBytes("0-1b-1b-40-7c-20"));
        }

        [Fact]
        public void EpromInfoFillsTheDbInfoBlockAndReadsBack()
        {
            // Pins the marshalled size to the DB info block constant, so a layout change fails
            // here first.
            Assert.Equal(S7DosConst.MAX_SIZE_OF_DB_INFO_BLK, Marshal.SizeOf<INFO_EPR>());
            var epr = new INFO_EPR
            {
                mlfb = new byte[16], appl_ken = new byte[8], res = new byte[5], checksum = 0xCAFE, anz_bereich = 4,
                ber_kdat = Enumerable.Range(1, 4).Select(i => new BEREICH_KENN_DAT { modul = (byte)i, log_cap = (uint)i * 1024, res = new byte[9] }).ToArray(),
            };
            IntPtr ptr = TypeConverter.StructToIntPtr(epr);
            var back = Marshal.PtrToStructure<INFO_EPR>(ptr);
            // Freed only after PtrToStructure has copied the fields out.
            Marshal.FreeHGlobal(ptr);
            Assert.Equal(0xCAFEu, back.checksum);
            Assert.Equal(new uint[] { 1024, 2048, 3072, 4096 }, back.ber_kdat.Select(b => b.log_cap));
        }

        [Fact]
        public void StructWithAStringGoesIntoFreshMemory()
        {
            // Distinct names each pass, so a stale buffer would show an earlier name.
            for (int i = 0; i < 100; i++)
            {
                IntPtr ptr = TypeConverter.StructToIntPtr(new NamedRequest { Name = $"plc-line{i}", Type = 7 });
                Assert.Equal($"plc-line{i}", Marshal.PtrToStructure<NamedRequest>(ptr).Name);
                // DestroyStructure frees the unmanaged copy of Name before the block itself is
                // freed; FreeHGlobal alone would leak one string per pass.
                Marshal.DestroyStructure<NamedRequest>(ptr);
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
