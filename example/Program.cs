/*
 * Prints, for each command-line path, whether the file is a TIFF and, if it is, its date and
 * camera name. Each reader is disposed before the next path is opened.
 */
using System;
using System.Globalization;

namespace ExifLib
{
    public class Program
    {
        public static void Main(string[] args)
        {
            foreach (string path in args)
            {
                using (TiffReader reader = new TiffReader(path))
                {
                    if (reader.IsTiff)
                    {
                        // The invariant culture keeps the date text the same regardless of the
                        // machine's locale.
                        Console.WriteLine("{0}: TIFF, date {1}, camera {2}", path,
                            reader.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            reader.GetCameraName());
                    }
                    else
                    {
                        Console.WriteLine("{0}: not a TIFF", path);
                    }
                }
            }
        }
    }
}
