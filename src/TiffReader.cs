/*
 * Reads a TIFF-structured file and pulls two ASCII fields out of its first image file directory:
 * the tag 306 date/time and the tag 272 model string. The constructor opens the file read-only and
 * runs CheckTiffHeader, which sets IsTiff and tiff_type from the byte-order mark, reads the
 * directory offset and hands it to LoadDir. LoadDir refills the records list, and GetDateTime and
 * GetCameraName search that list and seek the shared stream to the matching entry's data. Dispose
 * clears the list and closes the stream.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace ExifLib
{
    public sealed class TiffReader : IDisposable
    {

        private FileStream stream;

        /// <summary>
        /// One 12-byte directory entry: tag, field type, value count and the stream position its
        /// data is read from.
        /// </summary>
        private struct Record
        {
            public UInt16 tagId;
            public UInt16 TagType; //1:Byte 2:Ascii 3:Word16 4:Word32 5:Rational
            public UInt32 Size;
            public UInt32 Offset;
        }
        /// <summary>
        /// Matches a placeholder date made only of zeros or blanks in the date layout, such as
        /// "0000:00:00 00:00:00", so it is reported as no date instead of being parsed.
        /// </summary>
        private static readonly Regex _nullDateTimeMatcher = new Regex(@"^[\s0]{4}[:\s][\s0]{2}[:\s][\s0]{5}[:\s][\s0]{2}[:\s][\s0]{2}$");
        /// <summary>
        /// 1 means little-endian ("II") data and 2 means big-endian ("MM") data; LoadDir decodes
        /// every field according to this value.
        /// </summary>
        private int tiff_type;
        public bool IsTiff;

        /// <summary>
        /// Holds only entries of type 2 (ASCII) whose data lies wholly inside the file, as filtered
        /// by LoadDir.
        /// </summary>
        private List<Record> records = new List<Record>();

        public TiffReader(string name)
        {
            IsTiff = false;
            stream = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream != null)
            {
                CheckTiffHeader();
            }
        }

        public DateTime GetDateTime()
        {
            string str = String.Empty;
            DateTime result = DateTime.MinValue;

            if (IsTiff)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    // A full "yyyy:MM:dd HH:mm:ss" value is 19 characters, or 20 bytes with its
                    // terminating zero, which falls inside this 9 to 22 byte window.
                    if ((records[i].tagId == 306) &&
                        (records[i].Size >= 9) && (records[i].Size <= 22))
                    {
                        Byte[] buffer = new Byte[records[i].Size];

                        stream.Position = records[i].Offset;
                        stream.Read(buffer, 0, buffer.Length);
	                    str = System.Text.Encoding.UTF8.GetString(buffer);
                        // The ASCII value normally ends in a zero byte, which decodes to '\0';
                        // only one trailing zero is removed.
                        if (str[str.Length - 1] == 0)
                        {
                            str = str.Substring(0, str.Length - 1);
                        }
                        break;
                    }
                }

                // Leaves MinValue as the result when no entry matched or the text could not be
                // parsed.
                if (!String.IsNullOrEmpty(str))
                {
                    if (!ToDateTime(str, out result))
                    {
                        result = DateTime.MinValue;
                    }
                }
            }

            return result;
        }

        private bool ToDateTime(string str, out DateTime result)
        {
            if (string.IsNullOrEmpty(str) || _nullDateTimeMatcher.IsMatch(str))
            {
                result = DateTime.MinValue;
                return false;
            }
            // A 10-character value carries only the date part, for example "2015:06:30", so it is
            // parsed without a time.
            if (str.Length == 10)
            {
                return DateTime.TryParseExact(str, @"yyyy:MM:dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
            }

             return DateTime.TryParseExact(str, @"yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        public String GetCameraName()
        {
            String str = String.Empty;
            
            if (IsTiff)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    // The first matching entry is used and the loop stops there.
                    if ((records[i].tagId == 272) // 0x0110 Model
                        && (records[i].Size < 128))
                    {
                        Byte[] buffer = new Byte[records[i].Size];

                        stream.Position = records[i].Offset;
                        stream.Read(buffer, 0, buffer.Length);
	                    str = System.Text.Encoding.UTF8.GetString(buffer);
                        if (str[str.Length - 1] == 0)
                        {
                            str = str.Substring(0, str.Length - 1);
                        }
                        break;
                    }
                }
            }
            return str;
        }


        public void CheckTiffHeader()
        {
            Byte[] HeaderBlock = new byte[8];
            int i;

            stream.Read(HeaderBlock, 0, HeaderBlock.Length);

            // BitConverter reads bytes in machine order. "II" gives 0x4949 in either order, while
            // the magic bytes 2A 00 read as 0x002a and 00 2A read as 0x2a00 on a little-endian
            // machine.
            UInt16 byte_order = BitConverter.ToUInt16(HeaderBlock, 0);
            UInt16 magic_number = BitConverter.ToUInt16(HeaderBlock, 2);

            if (byte_order == 0x4949 /*II:Intel*/ && (magic_number == 0x002a))             
            {
                IsTiff = true;
                tiff_type = 1;
            }
            else if (byte_order == 0x4d4d /*MM:Motorola*/ && (magic_number == 0x2a00))  
            {
                IsTiff = true;
                tiff_type = 2;
            }
            else
            {
                IsTiff = false;
                return;
            }

            if (IsTiff)
            {
                if (tiff_type == 2)
                {
                    // Big-endian files store the directory offset most significant byte first, so
                    // bytes 4 to 7 are shifted in one at a time; for example 00 00 00 08 gives 8.
                    i = HeaderBlock[4];
                    i = (i << 8) + HeaderBlock[5];
                    i = (i << 8) + HeaderBlock[6];
                    i = (i << 8) + HeaderBlock[7];
                }
                else
                {
                    i = BitConverter.ToInt32(HeaderBlock, 4);
                }

                // A directory offset past the last byte of the file cannot be read, so the file is
                // rejected.
                if ((i > (stream.Length - 1)))
                {
                    IsTiff = false;
                    return;
                }

                // A file whose first directory holds no usable ASCII entries is also treated as
                // not TIFF.
                if (LoadDir(i) == 0)
                {
                    IsTiff = false;
                    return;
                }
            }
        }
        private int LoadDir(int offset)
        {
            // Clearing first means records reflects only the directory at this offset.
            records.Clear();

            byte[] buffer = new byte[12];
            Record r;

            stream.Position = offset;

            // A directory begins with a 2-byte entry count, followed by that many 12-byte entries
            // read one after another from the current position.
            stream.Read(buffer, 0, 2);

	        int field_count;
            if (tiff_type == 1)
            {
                field_count = BitConverter.ToUInt16(buffer, 0);
            }
            else
            {
                field_count = buffer[0];
                field_count = (field_count << 8) + buffer[1];
            }

	        for (int i=0; i< field_count; i++)
            {
                stream.Read(buffer, 0, buffer.Length);

                r = new Record();
                if (tiff_type == 1)
                {
                    r.tagId = BitConverter.ToUInt16(buffer, 0);
                    r.TagType = BitConverter.ToUInt16(buffer, 2);
                    r.Size = BitConverter.ToUInt32(buffer, 4);
                    r.Offset  = BitConverter.ToUInt32(buffer, 8); 
                }
                else
                {
                    r.tagId = buffer[0];
                    r.tagId = (UInt16)(r.tagId << 8);
                    r.tagId = (UInt16)(r.tagId + buffer[1]);
                    r.TagType = buffer[2];
                    r.TagType = (UInt16)(r.TagType << 8);
                    r.TagType = (UInt16)(r.TagType + buffer[3]);
                    r.Size = buffer[4];
                    r.Size = (r.Size << 8);
                    r.Size = r.Size + buffer[5];
                    r.Size = (r.Size << 8);
                    r.Size = r.Size + buffer[6];
                    r.Size = r.Size << 8;
                    r.Size = r.Size + buffer[7];
                    r.Offset = buffer[8];
                    r.Offset = (r.Offset << 8);
                    r.Offset = r.Offset + buffer[9];
                    r.Offset = (r.Offset << 8);
                    r.Offset = r.Offset + buffer[10];
                    r.Offset = (r.Offset << 8);
                    r.Offset = r.Offset + buffer[11]; 
                }
                // Adding as UInt64 keeps the end position from wrapping: in 32 bits, Offset
                // 0xFFFFFFF0 plus Size 0x20 would wrap to 0x10 and pass the check.
                if (((long)((UInt64)(r.Offset) + (UInt64)(r.Size)) <= stream.Length) 
                && (r.TagType == 2))
                {
               		records.Add(r);
                }
            }
            return records.Count;
        }

        /// <summary>
        /// Clears the record list and closes the stream if it was opened; the getters seek this
        /// stream, so they cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            records.Clear();
            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
        }
    }
}
