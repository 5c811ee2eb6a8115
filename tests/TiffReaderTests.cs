/*
 * Tests TiffReader against small TIFF files that WriteTiff builds in temp files. The tests cover
 * date and camera text in both byte orders, the DateTime.MinValue result for zero or malformed
 * dates, rejection of other bytes, and the file being freed by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace ExifLib
{
    public class TiffReaderTests
    {
        // Lays out a TIFF: header, one directory of ASCII entries, then their strings, the last ending the file.
        private static string WriteTiff(bool motorola, params (ushort Tag, string Value)[] entries)
        {
            List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes(motorola ? "MM" : "II"));
            // Appends value as size bytes, most significant byte first in Motorola order and least
            // significant first otherwise. For example, 42 in two bytes is 00 2A or 2A 00.
            void Put(uint value, int size)
            {
                for (int i = 0; i < size; i++)
                {
                    bytes.Add((byte)(value >> (8 * (motorola ? size - 1 - i : i))));
                }
            }
            Put(42, 2);
            Put(8, 4);
            Put((uint)entries.Length, 2);
            // Strings start after the 8-byte header, the 2-byte count, 12 bytes per entry and the
            // 4-byte next-directory link. With two entries that is 8 + 2 + 24 + 4 = 38.
            uint offset = (uint)(8 + 2 + 12 * entries.Length + 4);
            foreach ((ushort tag, string value) in entries)
            {
                Put(tag, 2);
                Put(2, 2);
                // The count includes the terminating NUL, and offset advances by the same amount,
                // so each string directly follows the previous one.
                Put((uint)value.Length + 1, 4);
                Put(offset, 4);
                offset += (uint)value.Length + 1;
            }
            // A zero next-directory offset ends the chain after this single directory.
            Put(0, 4);
            foreach ((ushort tag, string value) in entries)
            {
                bytes.AddRange(Encoding.ASCII.GetBytes(value + "\0"));
            }
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadsDateAndCameraInBothByteOrders(bool motorola)
        {
            string path = WriteTiff(motorola, (306, "2021:07:14 09:30:05"), (272, "Canon EOS 5D"));
            using (TiffReader reader = new TiffReader(path))
            {
                Assert.True(reader.IsTiff);
                Assert.Equal(new DateTime(2021, 7, 14, 9, 30, 5), reader.GetDateTime());
                Assert.Equal("Canon EOS 5D", reader.GetCameraName());
            }
        }

        [Fact]
        public void ReadsDateAloneAndGivesMinValueForZeroOrMalformedDate()
        {
            using (TiffReader reader = new TiffReader(WriteTiff(false, (306, "2018:12:24"))))
            {
                Assert.Equal(new DateTime(2018, 12, 24), reader.GetDateTime());
            }
            using (TiffReader reader = new TiffReader(WriteTiff(true, (306, "0000:00:00 00:00:00"))))
            {
                Assert.Equal(DateTime.MinValue, reader.GetDateTime());
            }
            // The extra NUL inside the value makes the stored date malformed, so the reader must
            // give DateTime.MinValue.
            using (TiffReader reader = new TiffReader(WriteTiff(false, (306, "2021:07:14 09:30:05\0"))))
            {
                Assert.Equal(DateTime.MinValue, reader.GetDateTime());
            }
        }

        [Fact]
        public void RejectsFileThatIsNoTiff()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00 });
            using (TiffReader reader = new TiffReader(path))
            {
                Assert.False(reader.IsTiff);
                Assert.Equal(DateTime.MinValue, reader.GetDateTime());
                Assert.Equal(String.Empty, reader.GetCameraName());
            }
        }

        [Fact]
        public void DisposeReleasesTheFile()
        {
            string path = WriteTiff(false, (272, "Canon EOS 5D"));
            TiffReader reader = new TiffReader(path);
            // While the reader is open, an exclusive open fails, which shows the reader still
            // holds the file.
            Assert.Throws<IOException>(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None));
            reader.Dispose();
            // After Dispose the same exclusive open succeeds, and it is disposed at once.
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
        }
    }
}
