// Stand-in for the ExifLib package: reads a JPEG's Exif GPS position through the MetadataExtractor package.
using System;
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace ExifLib
{
    public enum ExifGpsLatitudeRef
    {
        Unknown,
        North,
        South
    }

    public enum ExifGpsLongitudeRef
    {
        Unknown,
        East,
        West
    }

    /// <summary>What ReadJpeg found; GPS values are degrees, minutes, seconds.</summary>
    public class JpegInfo
    {
        public bool IsValid { get; set; }
        public double[] GpsLatitude { get; set; } = new double[0];
        public ExifGpsLatitudeRef GpsLatitudeRef { get; set; }
        public double[] GpsLongitude { get; set; } = new double[0];
        public ExifGpsLongitudeRef GpsLongitudeRef { get; set; }
    }

    public static class ExifReader
    {
        /// <summary>Reads the Exif data of the JPEG in the stream (the stream is left read); an unreadable one gives IsValid false.</summary>
        public static JpegInfo ReadJpeg(Stream stream)
        {
            var info = new JpegInfo();
            try
            {
                var gps = JpegMetadataReader.ReadMetadata(stream).OfType<GpsDirectory>().FirstOrDefault();
                info.IsValid = true;
                if (gps != null)
                {
                    info.GpsLatitude = Degrees(gps, GpsDirectory.TagLatitude);
                    info.GpsLongitude = Degrees(gps, GpsDirectory.TagLongitude);
                    string latRef = gps.GetString(GpsDirectory.TagLatitudeRef);
                    string lngRef = gps.GetString(GpsDirectory.TagLongitudeRef);
                    info.GpsLatitudeRef = latRef == "N" ? ExifGpsLatitudeRef.North : latRef == "S" ? ExifGpsLatitudeRef.South : ExifGpsLatitudeRef.Unknown;
                    info.GpsLongitudeRef = lngRef == "E" ? ExifGpsLongitudeRef.East : lngRef == "W" ? ExifGpsLongitudeRef.West : ExifGpsLongitudeRef.Unknown;
                }
            }
            catch (Exception)
            {
                info.IsValid = false;
            }
            return info;
        }

        static double[] Degrees(MetadataExtractor.Directory directory, int tag)
        {
            var values = directory.GetRationalArray(tag);
            return values == null ? new double[0] : values.Select(r => r.ToDouble()).ToArray();
        }
    }
}
