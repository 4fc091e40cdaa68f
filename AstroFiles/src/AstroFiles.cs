/*
 * Reads and writes astronomical image data in two forms: ordinary bitmap files through
 * System.Drawing, and SER files made of a 178-byte header followed by fixed-size frames. Each
 * reader class keeps its own Header, filled by ReadHeader or, for SER, by WriteHeader. Every pixel
 * read or write takes its width, height and pixel size from that Header, so the header must be set
 * before frames are touched. Pixels come out as ushort or int arrays, either as a matrix indexed
 * [x, y] or as a flat row-major array, with colour kept as three interleaved samples per pixel.
 * Star, Triangle and DoubleSize are small holders, and Triangle orders three stars by the value
 * Utils.getAngle gives at each vertex.
 */
using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace AstroFiles
{
    /// <summary>
    /// Wraps one bitmap held in _image. ReadHeader fills Header from the bitmap's size and pixel
    /// format. The read methods lock the pixel bits and unpack them into ushort arrays, and
    /// WriteFrame replaces the bitmap and saves it back to the path given at construction.
    /// </summary>
    public class ImgFile : IDisposable
    {
        /// <summary>
        /// Owned by this instance and released by Dispose; WriteFrame swaps in a new bitmap in its
        /// place.
        /// </summary>
        private Bitmap _image;
        /// <summary>
        /// Path used by the file constructor and by WriteFrame; the parameterless constructor
        /// leaves it null.
        /// </summary>
        private string _filename;

        /// <summary>
        /// Filled by ReadHeader. The read methods size their output from Header.Width and
        /// Header.Height rather than from the bitmap, so ReadHeader should run before any of them.
        /// </summary>
        public Header Header;

        /// <summary>
        /// An existing file is loaded. A missing path gets a new 1×1 bitmap saved there at once, so
        /// the file exists once construction finishes.
        /// </summary>
        public ImgFile(string filename)
        {
            _filename = filename;
            if (File.Exists(_filename))
                _image = new Bitmap(_filename);
            else
            {
                _image = new Bitmap(1, 1);
                _image.Save(_filename);
            }
        }

        /// <summary>
        /// Holds a 1×1 in-memory bitmap with no file path behind it.
        /// </summary>
        public ImgFile()
        {
            _image = new Bitmap(1, 1);
        }

        /// <summary>
        /// Releases the current bitmap; the read methods need it, so the instance is not usable
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            _image.Dispose();
        }

        /// <summary>
        /// Starts from 8-bit defaults (8 bits, 1 byte, MaxADU 255). These stay for any pixel format
        /// without a case below, including Format8bppIndexed, and each listed format overrides all
        /// three. MaxADU is the largest value a single channel sample can reach in the read
        /// methods, e.g. 65535 for 16-bit grayscale.
        /// </summary>
        public Header ReadHeader()
        {
            Header.Width = _image.Width;
            Header.Height = _image.Height;
            Header.BitsPerPixel = 8;
            Header.BytesPerPixel = 1;
            Header.MaxADU = 255;
            switch (_image.PixelFormat)
            {
                case PixelFormat.Format16bppGrayScale:
                    Header.MaxADU = 65535;
                    Header.BitsPerPixel = 16;
                    Header.BytesPerPixel = 2;
                    break;
                // 0x3F (63) is the range of the 6-bit green field; red and blue in this format
                // only reach 31.
                case PixelFormat.Format16bppRgb565:
                    Header.MaxADU = 0x3F;
                    Header.BitsPerPixel = 16;
                    Header.BytesPerPixel = 2;
                    break;
                // Both 555 layouts have 5-bit channels, so 31 is the largest channel value. 1555
                // counts its alpha bit in BitsPerPixel, while 555 reports 15.
                case PixelFormat.Format16bppArgb1555:
                    Header.MaxADU = 0x1F;
                    Header.BitsPerPixel = 16;
                    Header.BytesPerPixel = 2;
                    break;
                case PixelFormat.Format16bppRgb555:
                    Header.MaxADU = 0x1F;
                    Header.BitsPerPixel = 15;
                    Header.BytesPerPixel = 2;
                    break;
                case PixelFormat.Format24bppRgb:
                    Header.MaxADU = 255;
                    Header.BitsPerPixel = 24;
                    Header.BytesPerPixel = 3;
                    break;
                case PixelFormat.Format32bppRgb:
                    Header.MaxADU = 255;
                    Header.BitsPerPixel = 32;
                    Header.BytesPerPixel = 4;
                    break;
                case PixelFormat.Format32bppArgb:
                    Header.MaxADU = 255;
                    Header.BitsPerPixel = 32;
                    Header.BytesPerPixel = 4;
                    break;
                // Formats with 16-bit channels report 65535; the 64-bit one also carries a fourth
                // word that the read methods skip.
                case PixelFormat.Format48bppRgb:
                    Header.MaxADU = 65535;
                    Header.BitsPerPixel = 48;
                    Header.BytesPerPixel = 6;
                    break;
                case PixelFormat.Format64bppArgb:
                    Header.MaxADU = 65535;
                    Header.BitsPerPixel = 64;
                    Header.BytesPerPixel = 8;
                    break;
            }
            return Header;
        }

        /// <summary>
        /// Builds a 256-entry table from the palette's red components, so any 8-bit index can be
        /// looked up. Entries past the palette's length stay 0. The green and blue tables below are
        /// built the same way.
        /// </summary>
        private ushort[] GetRedLUT()
        {
            var redLUT = new ushort[256];
            for (var i = 0; i < _image.Palette.Entries.Length; i++)
                redLUT[i] = _image.Palette.Entries[i].R;
            return redLUT;
        }

        private ushort[] GetGreenLUT()
        {
            var greenLUT = new ushort[256];
            for (var i = 0; i < _image.Palette.Entries.Length; i++)
                greenLUT[i] = _image.Palette.Entries[i].G;
            return greenLUT;
        }

        private ushort[] GetBlueLUT()
        {
            var blueLUT = new ushort[256];
            for (var i = 0; i < _image.Palette.Entries.Length; i++)
                blueLUT[i] = _image.Palette.Entries[i].B;
            return blueLUT;
        }

        /// <summary>
        /// Returns three samples per pixel in a [width * 3, height] matrix, with channel c of pixel
        /// (x, y) at [x * 3 + c, y]. Channels follow the bitmap's in-memory order, which GDI+
        /// stores as blue, green, red, so index 0 is blue for the 24- and 32-bit formats, and the
        /// palette and packed 16-bit cases are arranged to match. Sample ranges differ by format:
        /// 0–31 or 0–63 for packed 16-bit, 0–255 for 8-bit channels and 0–65535 for 16-bit
        /// channels.
        /// </summary>
        public ushort[,] ReadIntRGBMatrix()
        {
            var height = Header.Height;
            var width = Header.Width;
            var pixels = new ushort[width * 3, height];
            try
            {
                // Locks the bits in the bitmap's own format, so GDI+ converts nothing and the byte
                // layout decoded below is the native one.
                var data = _image.LockBits(new Rectangle(0, 0, _image.Width, _image.Height), ImageLockMode.ReadOnly, _image.PixelFormat);
                // These placeholders are only replaced and read for Format8bppIndexed; no other
                // format indexes them.
                var redLUT = new ushort[255];
                var greenLUT = new ushort[255];
                var blueLUT = new ushort[255];
                if (_image.PixelFormat == PixelFormat.Format8bppIndexed)
                {
                    redLUT = GetRedLUT();
                    greenLUT = GetGreenLUT();
                    blueLUT = GetBlueLUT();
                }

                // The buffer has one spare row beyond what Marshal.Copy fills; the copy covers
                // exactly Stride * Height bytes.
                var buffer = new byte[data.Stride * (_image.Height + 1)];
                Marshal.Copy(data.Scan0, buffer, 0, data.Stride * _image.Height);
                // Unlocking right after the copy means all decoding below runs on the managed
                // buffer alone.
                _image.UnlockBits(data);

                var pixelFormat = _image.PixelFormat;
                // The byte offset of a pixel is x * BytesPerPixel + y * rowAdder, where rowAdder is
                // the bitmap's stride, since rows are padded to a multiple of four bytes.
                var rowAdder = data.Stride;
                // Pixels are visited column by column, but each output position depends only on x
                // and y, so the visiting order does not change the result.
                for (var x = 0; x < width; x++)
                    for (var y = 0; y < height; y++)
                        switch (pixelFormat)
                        {
                            // Each byte is a palette index, looked up in the three tables.
                            case PixelFormat.Format8bppIndexed:
                                {
                                    var current = x * 1 + y * rowAdder;
                                    var b = buffer[current];
                                    pixels[x * 3 + 0, y] = blueLUT[b];
                                    pixels[x * 3 + 1, y] = greenLUT[b];
                                    pixels[x * 3 + 2, y] = redLUT[b];
                                }
                                break;
                            // Two bytes per pixel, low byte first: bytes 0x34, 0x12 give 0x1234,
                            // which is copied to all three channels.
                            case PixelFormat.Format16bppGrayScale:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    pixels[x * 3 + 0, y] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    pixels[x * 3 + 1, y] = pixels[x * 3 + 0, y];
                                    pixels[x * 3 + 2, y] = pixels[x * 3 + 0, y];
                                }
                                break;
                            // Blue sits in bits 0–4, green in bits 5–10 and red in bits 11–15.
                            // Example: 0xF800 gives blue 0, green 0, red 31.
                            case PixelFormat.Format16bppRgb565:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    var v = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    pixels[x * 3 + 0, y] = (ushort)(v & 0x1F);
                                    pixels[x * 3 + 1, y] = (ushort)((v >> 5) & 0x3F);
                                    pixels[x * 3 + 2, y] = (ushort)(v >> 11);
                                }
                                break;
                            // 5 bits per channel. Bit 15 (alpha in 1555, unused in 555) is removed
                            // by the & 0x1F on the top field. Example: 0x7FFF gives 31 in all
                            // three channels.
                            case PixelFormat.Format16bppRgb555:
                            case PixelFormat.Format16bppArgb1555:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    var v = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    pixels[x * 3 + 0, y] = (ushort)(v & 0x1F);
                                    pixels[x * 3 + 1, y] = (ushort)((v >> 5) & 0x1F);
                                    pixels[x * 3 + 2, y] = (ushort)((v >> 10) & 0x1F);
                                }
                                break;
                            // Three bytes are copied as stored, blue first.
                            case PixelFormat.Format24bppRgb:
                                {
                                    var current = x * 3 + y * rowAdder;
                                    pixels[x * 3 + 0, y] = buffer[current++];
                                    pixels[x * 3 + 1, y] = buffer[current++];
                                    pixels[x * 3 + 2, y] = buffer[current];
                                }
                                break;
                            // The fourth byte of each pixel, alpha or padding, is not read.
                            case PixelFormat.Format32bppRgb:
                            case PixelFormat.Format32bppArgb:
                                {
                                    var current = x * 4 + y * rowAdder;
                                    pixels[x * 3 + 0, y] = buffer[current++];
                                    pixels[x * 3 + 1, y] = buffer[current++];
                                    pixels[x * 3 + 2, y] = buffer[current];
                                }
                                break;
                            // Three little-endian 16-bit words per pixel, each rebuilt the same
                            // way as in the grayscale case.
                            case PixelFormat.Format48bppRgb:
                                {
                                    var current = x * 6 + y * rowAdder;
                                    pixels[x * 3 + 0, y] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    current += 2;
                                    pixels[x * 3 + 1, y] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    current += 2;
                                    pixels[x * 3 + 2, y] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                }
                                break;
                            // Same as 48-bit, but pixels are 8 bytes apart and the fourth word is
                            // not read.
                            case PixelFormat.Format64bppArgb:
                                {
                                    var current = x * 8 + y * rowAdder;
                                    pixels[x * 3 + 0, y] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    current += 2;
                                    pixels[x * 3 + 1, y] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    current += 2;
                                    pixels[x * 3 + 2, y] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                }
                                break;
                        }
            }
            catch (Exception ex)
            {
                // Any failure is printed, such as a header size larger than the locked bitmap
                // driving an index out of range. The pixels decoded so far are still returned, and
                // the rest stay 0.
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
            // Formats with no case, such as 1- or 4-bit indexed, fall through the switch and come
            // back as all zeros without an exception. The caller receives a copy of the matrix.
            return (ushort[,])pixels.Clone();
        }

        /// <summary>
        /// Produces one gray value per pixel at [x, y]. Each of the three channels is divided by 3
        /// before they are added, so each third is truncated on its own: 255, 255, 255 gives 85 +
        /// 85 + 85 = 255, while 2, 2, 2 gives 0. The result keeps each format's channel range, at
        /// most 255 for 8-bit channels and 65535 for 16-bit ones.
        /// </summary>
        public ushort[,] ReadIntMatrix()
        {
            var height = Header.Height;
            var width = Header.Width;
            var pixels = new ushort[width, height];
            try
            {
                var data = _image.LockBits(new Rectangle(0, 0, _image.Width, _image.Height), ImageLockMode.ReadOnly, _image.PixelFormat);
                var redLUT = new ushort[255];
                var greenLUT = new ushort[255];
                var blueLUT = new ushort[255];
                if (_image.PixelFormat == PixelFormat.Format8bppIndexed)
                {
                    redLUT = GetRedLUT();
                    greenLUT = GetGreenLUT();
                    blueLUT = GetBlueLUT();
                }

                var buffer = new byte[data.Stride * (_image.Height + 1)];
                Marshal.Copy(data.Scan0, buffer, 0, data.Stride * _image.Height);
                _image.UnlockBits(data);

                var pixelFormat = _image.PixelFormat;
                var rowAdder = data.Stride;
                for (var x = 0; x < width; x++)
                    for (var y = 0; y < height; y++)
                        switch (pixelFormat)
                        {
                            case PixelFormat.Format8bppIndexed:
                                {
                                    var current = x * 1 + y * rowAdder;
                                    var b = buffer[current];
                                    pixels[x, y] = (ushort)(blueLUT[b] / 3);
                                    pixels[x, y] += (ushort)(greenLUT[b] / 3);
                                    pixels[x, y] += (ushort)(redLUT[b] / 3);
                                }
                                break;
                            // Already a single channel, so the 16-bit value is stored without
                            // division.
                            case PixelFormat.Format16bppGrayScale:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    pixels[x, y] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                }
                                break;
                            // Green has 6 bits here, so its third can reach 21 while red and blue
                            // reach 10; a white pixel gives 41.
                            case PixelFormat.Format16bppRgb565:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    var v = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    pixels[x, y] = (ushort)((v & 0x1F) / 3);
                                    pixels[x, y] += (ushort)(((v >> 5) & 0x3F) / 3);
                                    pixels[x, y] += (ushort)((v >> 11) / 3);
                                }
                                break;
                            // All three fields are 5 bits, so a white pixel gives 10 + 10 + 10 =
                            // 30.
                            case PixelFormat.Format16bppRgb555:
                            case PixelFormat.Format16bppArgb1555:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    var v = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    pixels[x, y] = (ushort)((v & 0x1F) / 3);
                                    pixels[x, y] += (ushort)(((v >> 5) & 0x1F) / 3);
                                    pixels[x, y] += (ushort)(((v >> 10) & 0x1F) / 3);
                                }
                                break;
                            case PixelFormat.Format24bppRgb:
                                {
                                    var current = x * 3 + y * rowAdder;
                                    pixels[x, y] = (ushort)(buffer[current++] / 3);
                                    pixels[x, y] += (ushort)(buffer[current++] / 3);
                                    pixels[x, y] += (ushort)(buffer[current] / 3);
                                }
                                break;
                            case PixelFormat.Format32bppRgb:
                            case PixelFormat.Format32bppArgb:
                                {
                                    var current = x * 4 + y * rowAdder;
                                    pixels[x, y] = (ushort)(buffer[current++] / 3);
                                    pixels[x, y] += (ushort)(buffer[current++] / 3);
                                    pixels[x, y] += (ushort)(buffer[current] / 3);
                                }
                                break;
                            case PixelFormat.Format48bppRgb:
                                {
                                    var current = x * 6 + y * rowAdder;
                                    // Each 16-bit word is divided as an int before the cast, so
                                    // each third is at most 21845 and the sum cannot pass 65535.
                                    pixels[x, y] = (ushort)(((buffer[current + 1] << 8) + buffer[current + 0]) / 3);
                                    current += 2;
                                    pixels[x, y] += (ushort)(((buffer[current + 1] << 8) + buffer[current + 0]) / 3);
                                    current += 2;
                                    pixels[x, y] += (ushort)(((buffer[current + 1] << 8) + buffer[current + 0]) / 3);
                                }
                                break;
                            case PixelFormat.Format64bppArgb:
                                {
                                    var current = x * 8 + y * rowAdder;
                                    pixels[x, y] = (ushort)(((buffer[current + 1] << 8) + buffer[current + 0]) / 3);
                                    current += 2;
                                    pixels[x, y] += (ushort)(((buffer[current + 1] << 8) + buffer[current + 0]) / 3);
                                    current += 2;
                                    pixels[x, y] += (ushort)(((buffer[current + 1] << 8) + buffer[current + 0]) / 3);
                                }
                                break;
                        }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
            return (ushort[,])pixels.Clone();
        }

        /// <summary>
        /// Same decoding as ReadIntRGBMatrix, but into a flat row-major array where channel c of
        /// pixel (x, y) sits at (y * width + x) * 3 + c. Example: width 4, pixel (1, 2), channel 2
        /// gives 24 + 3 + 2 = 29. SerFile.WriteFrame reads this same layout.
        /// </summary>
        public ushort[] ReadIntRGBArray()
        {
            var height = Header.Height;
            var width = Header.Width;
            var pixels = new ushort[width * 3 * height];
            try
            {
                var data = _image.LockBits(new Rectangle(0, 0, _image.Width, _image.Height), ImageLockMode.ReadOnly, _image.PixelFormat);
                var redLUT = new ushort[255];
                var greenLUT = new ushort[255];
                var blueLUT = new ushort[255];
                if (_image.PixelFormat == PixelFormat.Format8bppIndexed)
                {
                    redLUT = GetRedLUT();
                    greenLUT = GetGreenLUT();
                    blueLUT = GetBlueLUT();
                }

                var buffer = new byte[data.Stride * (_image.Height + 1)];
                Marshal.Copy(data.Scan0, buffer, 0, data.Stride * _image.Height);
                _image.UnlockBits(data);

                var pixelFormat = _image.PixelFormat;
                var rowAdder = data.Stride;
                for (var x = 0; x < width; x++)
                    for (var y = 0; y < height; y++)
                        switch (pixelFormat)
                        {
                            case PixelFormat.Format8bppIndexed:
                                {
                                    var current = x * 1 + y * rowAdder;
                                    var b = buffer[current];
                                    pixels[x * 3 + 0 + (y * width * 3)] = blueLUT[b];
                                    pixels[x * 3 + 1 + (y * width * 3)] = greenLUT[b];
                                    pixels[x * 3 + 2 + (y * width * 3)] = redLUT[b];
                                }
                                break;
                            case PixelFormat.Format16bppGrayScale:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    pixels[x * 3 + 0 + (y * width * 3)] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    pixels[x * 3 + 1 + (y * width * 3)] = pixels[x * 3 + 0 + (y * width * 3)];
                                    pixels[x * 3 + 2 + (y * width * 3)] = pixels[x * 3 + 0 + (y * width * 3)];
                                }
                                break;
                            case PixelFormat.Format16bppRgb565:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    var v = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    pixels[x * 3 + 0 + (y * width * 3)] = (ushort)(v & 0x1F);
                                    pixels[x * 3 + 1 + (y * width * 3)] = (ushort)((v >> 5) & 0x3F);
                                    pixels[x * 3 + 2 + (y * width * 3)] = (ushort)(v >> 11);
                                }
                                break;
                            case PixelFormat.Format16bppRgb555:
                            case PixelFormat.Format16bppArgb1555:
                                {
                                    var current = x * 2 + y * rowAdder;
                                    var v = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    pixels[x * 3 + 0 + (y * width * 3)] = (ushort)(v & 0x1F);
                                    pixels[x * 3 + 1 + (y * width * 3)] = (ushort)((v >> 5) & 0x1F);
                                    pixels[x * 3 + 2 + (y * width * 3)] = (ushort)((v >> 10) & 0x1F);
                                }
                                break;
                            case PixelFormat.Format24bppRgb:
                                {
                                    var current = x * 3 + y * rowAdder;
                                    pixels[x * 3 + 0 + (y * width * 3)] = buffer[current++];
                                    pixels[x * 3 + 1 + (y * width * 3)] = buffer[current++];
                                    pixels[x * 3 + 2 + (y * width * 3)] = buffer[current];
                                }
                                break;
                            case PixelFormat.Format32bppRgb:
                            case PixelFormat.Format32bppArgb:
                                {
                                    var current = x * 4 + y * rowAdder;
                                    pixels[x * 3 + 0 + (y * width * 3)] = buffer[current++];
                                    pixels[x * 3 + 1 + (y * width * 3)] = buffer[current++];
                                    pixels[x * 3 + 2 + (y * width * 3)] = buffer[current];
                                }
                                break;
                            case PixelFormat.Format48bppRgb:
                                {
                                    var current = x * 6 + y * rowAdder;
                                    pixels[x * 3 + 0 + (y * width * 3)] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    current += 2;
                                    pixels[x * 3 + 1 + (y * width * 3)] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    current += 2;
                                    pixels[x * 3 + 2 + (y * width * 3)] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                }
                                break;
                            case PixelFormat.Format64bppArgb:
                                {
                                    var current = x * 8 + y * rowAdder;
                                    pixels[x * 3 + 0 + (y * width * 3)] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    current += 2;
                                    pixels[x * 3 + 1 + (y * width * 3)] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                    current += 2;
                                    pixels[x * 3 + 2 + (y * width * 3)] = (ushort)((buffer[current + 1] << 8) + buffer[current + 0]);
                                }
                                break;
                        }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
            // Returns a copy. On failure the partly filled array is returned, as in the matrix
            // version.
            return (ushort[])pixels.Clone();
        }

        /// <summary>
        /// The caller gets its own Bitmap object, which it must dispose.
        /// </summary>
        public Bitmap ReadBitmap()
        {
            return (Bitmap)_image.Clone();
        }

        /// <summary>
        /// Rebuilds the bitmap from an interleaved array sized by Header.Width and Header.Height,
        /// so the header must describe the new frame. It then overwrites the file at _filename.
        /// </summary>
        public void WriteFrame(ushort[] pixels)
        {
            // The old bitmap is released first, since it may hold the file it was read from.
            _image.Dispose();
            _image = Utils.ReadRGBBitmap(pixels, Header.Width, Header.Height);
            _image.Save(_filename);
        }
    }

    /// <summary>
    /// Reads and writes SER data on one stream: a 178-byte header at offset 0, then frames of Width
    /// * Height * BytesPerPixel bytes each, with frame n starting at 178 + n * frameSize. Header
    /// comes from ReadHeader or WriteHeader, and every frame method sizes and locates frames from
    /// it.
    /// </summary>
    public class SerFile : IDisposable
    {
        public Header Header;
        private const int HEADERLENGTH = 178; // defined in SER specification
        /// <summary>
        /// Owned by this instance and closed by Dispose, whichever constructor supplied it.
        /// </summary>
        private Stream _stream;

        #region public methods
        /// <summary>
        /// Starts an empty in-memory file; WriteHeader and WriteFrame fill it, and ToArray returns
        /// the bytes.
        /// </summary>
        public SerFile()
        {
            setStream(new MemoryStream());
        }

        /// <summary>
        /// OpenOrCreate opens an existing file without truncating it, or creates an empty one. The
        /// stream stays open until Dispose.
        /// </summary>
        public SerFile(string filename)
        {
            var stream = new FileStream(filename, FileMode.OpenOrCreate);
            setStream(stream);
        }

        /// <summary>
        /// Uses the caller's stream, which this instance disposes along with itself.
        /// </summary>
        public SerFile(Stream s, bool isCompressed = false)
        {
            setStream(s);
        }

        private void setStream(Stream s)
        {
            _stream = s;
        }

        /// <summary>
        /// Returns the byte size of one frame, or 0 to signal that no frame can be read. That
        /// happens when a dimension is not positive, when the size does not fit in an int, or when
        /// one frame is longer than the stream after the header. Example: 640 × 480 at 2 bytes
        /// gives 614400. The product is taken as a long so the int.MaxValue test sees the true
        /// value.
        /// </summary>
        private int getFrameSize()
        {
            var frameSize = (long)Header.Width * Header.Height * Math.Abs(Header.BytesPerPixel);
            if (Header.Width <= 0 || Header.Height <= 0 || frameSize > int.MaxValue || frameSize > _stream.Length - HEADERLENGTH)
                return 0;
            return (int)frameSize;
        }

        /// <summary>
        /// Closes the stream, including a file stream opened by the path constructor.
        /// </summary>
        public void Dispose()
        {
            _stream.Dispose();
        }

        /// <summary>
        /// Copies the 178 header bytes from the stream's current position into memory and parses
        /// them, so the stream should be at position 0 when this is called.
        /// </summary>
        public Header ReadHeader()
        {
            // Load header into a memory stream
            var bytes = new byte[HEADERLENGTH];
            // Reads into a private buffer, so parsing below does not move the main stream, which
            // is left just past the header. If the read returns fewer bytes, the rest of the
            // buffer stays 0.
            _stream.Read(bytes, 0, HEADERLENGTH);
            Stream ms = new MemoryStream(bytes);

            // Fields are parsed in file order: 14 characters, seven 32-bit integers, three
            // 40-character text fields and one 64-bit time, 170 bytes in all. The last 8 of the
            // 178 bytes are not parsed.
            using (var br = new BinaryReader(ms))
            {
                // BinaryReader decodes text as UTF-8, which reads ASCII at one byte per character;
                // Trim removes the space padding WriteHeader adds.
                Header.ProgramID = new string(br.ReadChars(14)).Trim();
                Header.SensorID = br.ReadInt32();
                Header.BayerType = br.ReadInt32();
                Header.LittleEndian = br.ReadInt32();
                Header.Width = br.ReadInt32();
                Header.Height = br.ReadInt32();
                Header.BitsPerPixel = br.ReadInt32();
                // Rounded up to whole bytes. 8 bits per pixel gives 1 byte, 12 or 16 bits give 2.
                Header.BytesPerPixel = (Header.BitsPerPixel + 7) / 8;
                // FrameCount caps the frame index in every read method.
                Header.FrameCount = br.ReadInt32();
                Header.Observer = new String(br.ReadChars(40)).Trim();
                Header.Instrument = new String(br.ReadChars(40)).Trim();
                Header.Telescope = new String(br.ReadChars(40)).Trim();
                // The 64-bit value is treated as a FILETIME count of 100-nanosecond ticks and
                // converted as UTC.
                Header.DateUTC = DateTime.FromFileTimeUtc(br.ReadInt64());
            }
            return Header;
        }

        /// <summary>
        /// Replaces Header with hdu and writes all 178 bytes at offset 0, leaving the stream just
        /// after the header. BytesPerPixel is not derived here, so later frame sizes use whatever
        /// value hdu carries.
        /// </summary>
        public void WriteHeader(Header hdu)
        {
            Header = hdu;
            // The buffer is a fixed 178 bytes, exactly what the fields written below add up to.
            var ms = new MemoryStream(new byte[HEADERLENGTH]);
            using (var bw = new BinaryWriter(ms))
            {
                // Text fields are padded with spaces to their fixed width; ASCII encoding writes
                // one byte per character.
                bw.Write(Encoding.ASCII.GetBytes(string.Format("{0, -14}", Header.ProgramID)));
                bw.Write(Header.SensorID);
                bw.Write(Header.BayerType);
                bw.Write(Header.LittleEndian);
                bw.Write(Header.Width);
                bw.Write(Header.Height);
                bw.Write(Header.BitsPerPixel);
                bw.Write(Header.FrameCount);
                bw.Write(Encoding.ASCII.GetBytes(string.Format("{0, -40}", Header.Observer)));
                bw.Write(Encoding.ASCII.GetBytes(string.Format("{0, -40}", Header.Instrument)));
                bw.Write(Encoding.ASCII.GetBytes(string.Format("{0, -40}", Header.Telescope)));
                // Two 64-bit time values fill the last 16 of the 178 bytes, one from ToFileTime
                // and one from ToFileTimeUtc; ReadHeader reads back only the first.
                bw.Write(Header.DateUTC.ToFileTime());
                bw.Write(Header.DateUTC.ToFileTimeUtc());
                // Seeking to 0 each time means rewriting the header leaves the frame data after it
                // in place.
                _stream.Seek(0, SeekOrigin.Begin);
                _stream.Write(ms.ToArray(), 0, HEADERLENGTH);
                _stream.Flush();
            }
        }

        /// <summary>
        /// Reads frame n into an int matrix indexed [x, y], each value built from BytesPerPixel
        /// bytes. An n past the end is lowered: with FrameCount 10, n = 25 reads frame 9. Returns
        /// null when getFrameSize gives 0, when BytesPerPixel is not positive, or when seeking or
        /// reading throws.
        /// </summary>
        public int[,] ReadIntMatrix(int n = 0)
        {
            n = Math.Min(n, Header.FrameCount - 1);
            int[,] retval = null;
            try
            {
                var frameSize = getFrameSize();
                if (frameSize > 0 && Header.BytesPerPixel > 0)
                {
                    var buffer = new byte[frameSize];
                    {
                        _stream.Seek(HEADERLENGTH, SeekOrigin.Begin);
                        // The two seeks place the stream at 178 + n * frameSize. Example:
                        // 614400-byte frames and n = 3 give 1843378. The product is a long so
                        // large files do not overflow int.
                        _stream.Seek((long)frameSize * n, SeekOrigin.Current);
                        _stream.Read(buffer, 0, frameSize);
                        retval = new int[Header.Width, Header.Height];
                        //convert to int
                        for (var x = 0; x < Header.Width; x++)
                            for (var y = 0; y < Header.Height; y++)
                                try
                                {
                                    // Pixels are stored row by row in the file, so (x, y) is
                                    // sample number x + y * Width.
                                    var current = x + y * Header.Width;
                                    var temp = 0;
                                    if (Header.LittleEndian == 1)
                                    {
                                        // When LittleEndian is 1, bytes are taken in ascending
                                        // order, so the first byte ends up most significant.
                                        // Otherwise the last byte does. SER samples are unsigned,
                                        // so no bit is flipped. With LittleEndian 1, bytes 0x12,
                                        // 0x34 give 0x1234.
                                        for (var z = 0; z < Header.BytesPerPixel; z++)
                                        {
                                            temp <<= 8;
                                            temp += buffer[(current * Header.BytesPerPixel) + z];
                                        }
                                    }
                                    else
                                    {
                                        for (var z = Header.BytesPerPixel - 1; z >= 0; z--)
                                        {
                                            temp <<= 8;
                                            temp += buffer[(current * Header.BytesPerPixel) + z];
                                        }
                                    }
                                    // An error while building one pixel is printed and that pixel
                                    // stays 0; the rest of the frame is still read.
                                    retval[x, y] = temp;
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
                                }
                    }
                    buffer = null;
                }
            }
            catch
            {
                return null;
            }
            // The caller gets a copy; null means the frame was skipped or reading failed.
            return retval == null ? null : (int[,])retval.Clone();
        }

        /// <summary>
        /// Reads one frame like ReadIntMatrix but stores each value three times, at [x * 3 + 0..2,
        /// y], so mono SER data fills the same three-sample matrix shape that ImgFile returns.
        /// </summary>
        public int[,] ReadIntRGBMatrix(int n = 0)
        {
            n = Math.Min(n, Header.FrameCount - 1);
            int[,] retval = null;
            try
            {
                var frameSize = getFrameSize();
                if (frameSize > 0 && Header.BytesPerPixel > 0)
                {
                    var buffer = new byte[frameSize];
                    {
                        _stream.Seek(HEADERLENGTH, SeekOrigin.Begin);
                        _stream.Seek((long)frameSize * n, SeekOrigin.Current);
                        _stream.Read(buffer, 0, frameSize);
                        // The checked product throws on overflow, which the outer catch turns into
                        // a null result.
                        retval = new int[checked(Header.Width * 3), Header.Height];
                        //convert to int
                        for (var x = 0; x < Header.Width; x++)
                            for (var y = 0; y < Header.Height; y++)
                                try
                                {
                                    var current = x + y * Header.Width;
                                    var temp = 0;
                                    if (Header.LittleEndian == 1)
                                    {
                                        for (var z = 0; z < Header.BytesPerPixel; z++)
                                        {
                                            temp <<= 8;
                                            temp += buffer[(current * Header.BytesPerPixel) + z];
                                        }
                                    }
                                    else
                                    {
                                        for (var z = Header.BytesPerPixel - 1; z >= 0; z--)
                                        {
                                            temp <<= 8;
                                            temp += buffer[(current * Header.BytesPerPixel) + z];
                                        }
                                    }
                                    retval[x * 3 + 0, y] = temp;
                                    retval[x * 3 + 1, y] = retval[x * 3 + 0, y];
                                    retval[x * 3 + 2, y] = retval[x * 3 + 0, y];
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
                                }
                    }
                    buffer = null;
                }
            }
            catch
            {
                return null;
            }
            return retval == null ? null : (int[,])retval.Clone();
        }

        /// <summary>
        /// Flat row-major version, with pixel (x, y) at x + y * Width. Values build up in a ushort,
        /// so each shift drops bits above 16; when BytesPerPixel is 3, only the last two bytes
        /// taken remain.
        /// </summary>
        public ushort[] ReadIntArray(int n = 0)
        {
            n = Math.Min(n, Header.FrameCount - 1);
            ushort[] retval = null;
            try
            {
                var frameSize = getFrameSize();
                if (frameSize > 0 && Header.BytesPerPixel > 0)
                {
                    var buffer = new byte[frameSize];
                    {
                        _stream.Seek(HEADERLENGTH, SeekOrigin.Begin);
                        _stream.Seek((long)frameSize * n, SeekOrigin.Current);
                        _stream.Read(buffer, 0, frameSize);
                        retval = new ushort[Header.Width * Header.Height];
                        //convert to int
                        for (var x = 0; x < Header.Width * Header.Height; x++)
                            try
                            {
                                // Here x counts pixels across the whole frame, not columns.
                                ushort temp = 0;
                                if (Header.LittleEndian == 1)
                                {
                                    for (var z = 0; z < Header.BytesPerPixel; z++)
                                    {
                                        temp <<= 8;
                                        temp += buffer[(x * Header.BytesPerPixel) + z];
                                    }
                                }
                                else
                                {
                                    for (var z = Header.BytesPerPixel - 1; z >= 0; z--)
                                    {
                                        temp <<= 8;
                                        temp += buffer[(x * Header.BytesPerPixel) + z];
                                    }
                                }
                                retval[x] = temp;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
                            }
                    }
                    buffer = null;
                }
            }
            catch
            {
                return null;
            }
            return retval == null ? null : (ushort[])retval.Clone();
        }

        /// <summary>
        /// Same as ReadIntArray, but each value is stored three times at x * 3 + 0..2, matching the
        /// interleaved layout of ImgFile.ReadIntRGBArray.
        /// </summary>
        public ushort[] ReadIntRGBArray(int n = 0)
        {
            n = Math.Min(n, Header.FrameCount - 1);
            ushort[] retval = null;
            try
            {
                var frameSize = getFrameSize();
                if (frameSize > 0 && Header.BytesPerPixel > 0)
                {
                    var buffer = new byte[frameSize];
                    {
                        _stream.Seek(HEADERLENGTH, SeekOrigin.Begin);
                        _stream.Seek((long)frameSize * n, SeekOrigin.Current);
                        _stream.Read(buffer, 0, frameSize);
                        // The checked product sends an overflow to the outer catch, which returns
                        // null.
                        retval = new ushort[checked(Header.Width * Header.Height * 3)];
                        //convert to int
                        for (var x = 0; x < Header.Width * Header.Height; x++)
                            try
                            {
                                ushort temp = 0;
                                if (Header.LittleEndian == 1)
                                {
                                    for (var z = 0; z < Header.BytesPerPixel; z++)
                                    {
                                        temp <<= 8;
                                        temp += buffer[(x * Header.BytesPerPixel) + z];
                                    }
                                }
                                else
                                {
                                    for (var z = Header.BytesPerPixel - 1; z >= 0; z--)
                                    {
                                        temp <<= 8;
                                        temp += buffer[(x * Header.BytesPerPixel) + z];
                                    }
                                }
                                retval[x * 3 + 0] = temp;
                                retval[x * 3 + 1] = retval[x * 3 + 0];
                                retval[x * 3 + 2] = retval[x * 3 + 0];
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
                            }
                    }
                    buffer = null;
                }
            }
            catch
            {
                return null;
            }
            return retval == null ? null : (ushort[])retval.Clone();
        }

        /// <summary>
        /// Decodes frame n to the interleaved gray array and passes it to Utils.ReadRGBBitmap with
        /// the header's width and height.
        /// </summary>
        public Bitmap ReadBitmap(int n)
        {
            return Utils.ReadRGBBitmap(ReadIntRGBArray(n), Header.Width, Header.Height);
        }

        /// <summary>
        /// Turns an interleaved three-sample array (index (y * w + x) * 3 + c, as ReadIntRGBArray
        /// produces) into one 16-bit sample per pixel and writes it as frame n. p must hold at
        /// least Width * Height * 3 values.
        /// </summary>
        public void WriteFrame(ushort[] p, int n = 0)
        {
            var w = Header.Width;
            var h = Header.Height;
            var fs = w * h;
            var img = new ushort[fs];

            for (int x = 0; x < w; ++x)
                for (var y = 0; y < h; ++y)
                {
                    // Samples 0, 1 and 2 of each pixel are named r, g and b here.
                    var r = p[x * 3 + 0 + (y * w * 3)];
                    var g = p[x * 3 + 1 + (y * w * 3)];
                    var b = p[x * 3 + 2 + (y * w * 3)];

                    var i = x + (y * w);


                    // When BayerType is above 7, each pixel keeps one sample chosen by its place
                    // in the 2 × 2 cell: even x with even y takes sample 2, mixed parity takes
                    // sample 1, and odd x with odd y takes sample 0. Otherwise the three samples
                    // are averaged and truncated, e.g. 100, 200, 301 gives 200. With LittleEndian
                    // 1, each stored value first goes through Utils.ChangeEndianness.
                    if (Header.BayerType > 7)
                    {
                        //R = G12
                        if ((x & 1) == 0 && (y & 1) == 0)
                            img[i] = Header.LittleEndian == 1 ? Utils.ChangeEndianness(b) : b;
                        //G1 = R11
                        if ((x & 1) == 1 && (y & 1) == 0)
                            img[i] = Header.LittleEndian == 1 ? Utils.ChangeEndianness(g) : g;
                        //G2 = B22
                        if ((x & 1) == 0 && (y & 1) == 1)
                            img[i] = Header.LittleEndian == 1 ? Utils.ChangeEndianness(g) : g;
                        //B = G21
                        if ((x & 1) == 1 && (y & 1) == 1)
                            img[i] = Header.LittleEndian == 1 ? Utils.ChangeEndianness(r) : r;
                    }
                    else
                        img[i] = (ushort)(Header.LittleEndian == 1 ? Utils.ChangeEndianness((ushort)((b + g + r) / 3.0)) : (b + g + r) / 3.0);
                }
            //write image
            var size = fs * 2;
            // Every sample takes 2 bytes whatever BytesPerPixel says, so frame n is written at 178
            // + n * Width * Height * 2.
            var buf = new byte[size];
            // BlockCopy copies the ushort array's raw memory, so each sample is written in the
            // machine's own byte order.
            Buffer.BlockCopy(img, 0, buf, 0, buf.Length);
            _stream.Seek(HEADERLENGTH + ((long)buf.Length * n), SeekOrigin.Begin);
            _stream.Write(buf, 0, buf.Length);
            _stream.Flush();
        }

        /// <summary>
        /// Returns the whole file, header included, read from offset 0 in a single Read call; the
        /// stream is left after the bytes read.
        /// </summary>
        public byte[] ToArray()
        {
            var retval = new byte[_stream.Length];
            _stream.Seek(0, SeekOrigin.Begin);
            _stream.Read(retval, 0, retval.Length);
            return retval;
        }

        #endregion
    }

    /// <summary>
    /// A star position in whole pixels with an integer radius; Triangle uses only Center.
    /// </summary>
    public class Star
    {
        public Point Center;
        public int Radius;

        public Star(Point center, int radius)
        {
            Center = center;
            Radius = radius;
        }
    }

    /// <summary>
    /// Describes three stars by the value Utils.getAngle returns at each vertex for the two edges
    /// leaving it. RefStar is the vertex with the largest value, and Side1 to Side3 list the three
    /// values starting at RefStar and continuing in p1, p2, p3 cyclic order.
    /// </summary>
    public class Triangle
    {
        /// <summary>
        /// The largest angle
        /// </summary>
        public double Side1;

        /// <summary>
        /// Value at the vertex after RefStar in p1 → p2 → p3 → p1 order.
        /// </summary>
        public double Side2;

        /// <summary>
        /// Value at the remaining vertex, the one before RefStar in that cycle.
        /// </summary>
        public double Side3;

        /// <summary>
        /// Center of Largest angle
        /// </summary>
        public Star RefStar;

        public Triangle(Star p1, Star p2, Star p3)
        {
            // set coordinates and sizes
            Star[] T = new Star[3];
            T[0] = p1;
            T[1] = p2;
            T[2] = p3;

            var A = new double[3];
            // Each call passes one vertex twice, once with each of the other two stars, so A[i]
            // belongs to vertex i.
            A[0] = Utils.getAngle(T[0].Center, T[1].Center, T[0].Center, T[2].Center);
            A[1] = Utils.getAngle(T[1].Center, T[0].Center, T[1].Center, T[2].Center);
            A[2] = Utils.getAngle(T[2].Center, T[0].Center, T[2].Center, T[1].Center);

            // When the largest angle is shared by several vertices, the first of them in p1, p2,
            // p3 order becomes the reference star.
            if (A[0] >= Math.Max(A[1], A[2]))
            {
                RefStar = p1;
                Side1 = A[0];
                Side2 = A[1];
                Side3 = A[2];
            }
            else if (A[1] >= Math.Max(A[0], A[2]))
            {
                // Example: values 30, 90, 60 for p1, p2, p3 land here, giving RefStar p2, Side1
                // 90, Side2 60, Side3 30.
                RefStar = p2;
                Side1 = A[1];
                Side2 = A[2];
                Side3 = A[0];
            }
            else
            {
                RefStar = p3;
                Side1 = A[2];
                Side2 = A[0];
                Side3 = A[1];
            }
        }
    }

    /// <summary>
    /// A width and height pair in double precision; the constructor stores both unchanged, with no
    /// checks.
    /// </summary>
    public class DoubleSize
    {
        public double Width;
        public double Height;

        public DoubleSize(double w, double h)
        {
            Width = w;
            Height = h;
        }
    }
}
