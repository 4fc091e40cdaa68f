/*
 * Reads and writes FITS-style images: a header of 80-byte ASCII cards padded to 2880-byte blocks,
 * followed by 16-bit samples stored high byte first. A FitFile wraps one stream, and gzip input is
 * decompressed into memory when the object is built. ReadHeader must run before any array reader,
 * because it fills Header and sets headerCardOffest, the data start that those readers seek to.
 * The readers decode one plane or three planes into flat, interleaved or two-dimensional arrays,
 * and ReadBitmap hands the interleaved form to Utils. Writing goes WriteHeader then WriteFrame,
 * which stores three planes after a single 2880-byte header block.
 */
namespace AstroFiles
{
    using System;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Text;

    public class FitFile : IDisposable
    {

        /// <summary>
        /// Byte offset where pixel data begins. It stays 0 until ReadHeader or WriteHeader sets it,
        /// and every reader and WriteFrame seek to it.
        /// </summary>
        private int headerCardOffest = 0;

        /// <summary>
        /// Width, Height, BytesPerPixel and FrameCount from this header size every buffer that the
        /// readers and writer allocate.
        /// </summary>
        public Header Header;
        /// <summary>
        /// Owned by this object and disposed by Dispose, including a stream passed in by the
        /// caller.
        /// </summary>
        private Stream ioStream;


        #region Constructors

        /// <summary>
        /// Starts on an empty in-memory stream, so a header and frame can be written and then taken
        /// back with ToArray.
        /// </summary>
        public FitFile()
        {
            this.CreateFitFile(new MemoryStream());
        }

        public FitFile(String filename)
        {
            // OpenOrCreate makes an empty file when the name does not exist. A name ending in "z",
            // such as ".gz", is read as gzip.
            var fs = new FileStream(filename, FileMode.OpenOrCreate);
            this.CreateFitFile(fs, filename.EndsWith("z"));
        }

        /// <summary>
        /// An uncompressed stream is used directly, so it must support seeking, and reading or
        /// writing as needed.
        /// </summary>
        public FitFile(Stream s, bool isCompressed = false)
        {
            this.CreateFitFile(s, isCompressed);
        }

        private void CreateFitFile(Stream s, bool isCompressed = false)
        {
            if (isCompressed)
            {
                // GZipStream cannot seek, and reading seeks back to the start. The whole file is
                // therefore decompressed into memory first. Disposing the gzip stream also closes
                // the source stream.
                using (var decompressionStream = new GZipStream(s, CompressionMode.Decompress))
                {
                    this.ioStream = new MemoryStream();
                    decompressionStream.CopyTo(this.ioStream);
                }
            }
            else
                this.ioStream = s;
        }

        #endregion


        #region Utilities

        public void Dispose()
        {
            // After this, any read or write on the object fails, because the stream is already
            // disposed.
            this.ioStream.Dispose();
            GC.Collect();
        }

        #endregion

        #region Reading

        /// <summary>
        /// Scans 80-byte cards from the start of the stream until the END card or a short read,
        /// splitting each card into a keyword and a value. Unknown keywords are ignored, and a
        /// value that fails to parse leaves its field unchanged.
        /// </summary>
        public Header ReadHeader()
        {
            // Defaults to one frame, so a two-axis image without an NAXIS3 card still counts as a
            // single frame.
            this.Header.FrameCount = 1;
            var dim = 0;
            double d;
            short i;
            var len = 0;
            var buffer = new byte[80];
            var axises = new Collection<int>();
            var headerCard = "";
            var value = "";

            ioStream.Seek(0, SeekOrigin.Begin);
            while (headerCard != "END")
            {
                try
                {
                    // Header cards are fixed 80-byte ASCII records. A file that ends before its END
                    // card ends the header there.
                    if (ioStream.Read(buffer, 0, 80) < 80)
                        break;
                    len += 80;
                    headerCard = Encoding.ASCII.GetString(buffer);
                    var idx = headerCard.IndexOf("=");
                    // Only a card with "=" after column 0 is treated as a field. Any other card is
                    // handled as a comment card below.
                    if (idx > 0)
                    {
                        //it is a field
                        idx++;
                        value = headerCard.Substring(idx, headerCard.Length - idx);
                        idx = value.IndexOf("/");
                        // The value is cut at the first "/" so that an inline comment is dropped.
                        // Surrounding spaces are kept, and the TryParse calls below accept them.
                        value = value.Substring(0, idx > 0 ? idx : value.Length);
                        var start = value.IndexOf("'");
                        var end = value.LastIndexOf("'");
                        // Quoted strings are unwrapped. For example, "= 'ZWO  '" gives the value "
                        // 'ZWO  '", and then "ZWO  ", with inner spaces kept. A quote at position
                        // 0 is not unwrapped.
                        if (start > 0 && end > 0)
                        {
                            start++;
                            value = value.Substring(start, end - start);
                        }
                        // The keyword is the text before "=" with all spaces removed. For example,
                        // "NAXIS1  " becomes "NAXIS1" and "DATE-OBS " becomes "DATE-OBS".
                        headerCard = headerCard.Substring(0, headerCard.IndexOf("=")).Replace(" ", "");
                    }
                    else
                    {
                        // comment
                        idx = headerCard.IndexOf("/");
                        headerCard = headerCard.Substring(0, idx > 0 ? idx : headerCard.Length).Replace(" ", "");
                        if (headerCard == "END")
                            break;
                        this.headerCardOffest = (len / 2880) * 2880 + 2880;
                        continue;
                    }

                    if (headerCard == "BITPIX")
                        if (int.TryParse(value, out dim))
                        {
                            this.Header.BitsPerPixel = dim;
                            // BITPIX divided by 8, so 16 gives 2 and -32 gives -4. Negative sizes
                            // mark floating-point data. The array readers reject them, because
                            // GetDataLength returns 0 when BytesPerPixel is not positive.
                            this.Header.BytesPerPixel = this.Header.BitsPerPixel / 8;
                            switch (this.Header.BytesPerPixel)
                            {
                                case -8: this.Header.MaxADU = double.MaxValue; break;
                                case -4: this.Header.MaxADU = float.MaxValue; break;
                                case 1: this.Header.MaxADU = byte.MaxValue; break;
                                case 2: this.Header.MaxADU = ushort.MaxValue; break;
                                case 4: this.Header.MaxADU = uint.MaxValue; break;
                            }
                        }

                    if (headerCard == "PROGRAM")
                        this.Header.ProgramID = value;

                    if (headerCard == "NAXIS")
                        if (int.TryParse(value, out dim))
                        {
                            // Holds the axis count in slot 0 and one slot per axis. For example,
                            // NAXIS = 3 gives [3, 0, 0, 0].
                            axises = new Collection<int>();
                            for (var i0 = 0; i0 <= dim; i0++)
                                axises.Add(0);
                            axises[0] = dim;
                        }
                    // The bare NAXIS card also matches this test, but an empty suffix fails
                    // TryParse and is skipped. An NAXISn card that comes before NAXIS, or whose n
                    // exceeds it, throws on the index and goes to the catch, so Width, Height or
                    // FrameCount is not set from it.
                    if (headerCard.StartsWith("NAXIS"))
                    {
                        int idx0 = 0;
                        if (int.TryParse(headerCard.Replace("NAXIS", ""), out idx0) && int.TryParse(value, out dim))
                        {
                            axises[idx0] = dim;
                            if (idx0 == 1) this.Header.Width = dim;
                            if (idx0 == 2) this.Header.Height = dim;
                            if (idx0 == 3) this.Header.FrameCount = dim;
                        }
                    }

                    if (headerCard == "EXPTIME")
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) this.Header.ExpTime = d;

                    if (headerCard == "XBAYROFF")
                        if (short.TryParse(value, out i))
                        {
                            this.Header.BayerX = i;
                            // Bit 0 is the X offset parity and bit 1 the Y parity. For example,
                            // X=1, Y=0 gives 1, and X=0, Y=1 gives 2. Both cards recompute the
                            // value, so their order does not matter.
                            this.Header.BayerType = (this.Header.BayerX & 0x01) | ((this.Header.BayerY & 0x01) << 1);

                        }
                    if (headerCard == "YBAYROFF")
                        if (short.TryParse(value, out i))
                        {
                            this.Header.BayerY = i;
                            this.Header.BayerType = (this.Header.BayerX & 0x01) | ((this.Header.BayerY & 0x01) << 1);
                        }

                    if (headerCard == "XORGSUBF")
                        if (int.TryParse(value, out dim)) this.Header.StartX = dim;
                    if (headerCard == "YORGSUBF")
                        if (int.TryParse(value, out dim)) this.Header.StartY = dim;

                    if (headerCard == "XBINNING")
                        if (short.TryParse(value, out i)) this.Header.BinX = i;
                    if (headerCard == "YBINNING")
                        if (short.TryParse(value, out i)) this.Header.BinY = i;

                    // Only these string and floating-point keywords are chained with else. The
                    // earlier keywords are tested independently.
                    if (headerCard == "INSTRUME")
                        this.Header.Instrument = value;
                    else if (headerCard == "OBSERVER")
                        this.Header.Observer = value;
                    else if (headerCard == "TELESCOP")
                        this.Header.Telescope = value;

                    else if (headerCard == "FOCALLEN")
                    {
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) this.Header.FocalLenght = d;
                    }
                    else if (headerCard == "APTDIA")
                    {
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) this.Header.Diameter = d;
                    }
                    else if (headerCard == "CCD-TEMP")
                    {
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) this.Header.Temperature = d;
                    }
                    else if (headerCard == "XPIXSZ")
                    {
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) this.Header.PixelSizeX = d;
                    }
                    else if (headerCard == "YPIXSZ")
                    {
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) this.Header.PixelSizeY = d;
                    }
                    else if (headerCard == "DATE-OBS")
                    {
                        DateTime dt;
                        // A time with no zone is taken as UTC. Quotes are stripped again here in
                        // case the unwrapping above did not apply.
                        if (DateTime.TryParse(value.Replace("'", ""), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dt))
                            this.Header.DateUTC = dt;
                    }
                }
                catch (Exception ex)
                {
                    // A card that throws is reported and skipped, and scanning goes on with the
                    // next card.
                    Console.WriteLine(ex.Message);
                }
                // Recomputed after every field card, and above after every comment card, from the
                // bytes read so far, rounded to the next 2880-byte block. For example, 11 cards
                // give len = 880, so the data starts at 0*2880 + 2880 = 2880. The END card breaks
                // out before reaching this line.
                this.headerCardOffest = (len / 2880) * 2880 + 2880;

            }
            return this.Header;
        }

        /// <summary>
        /// Returns the byte count of n planes after the header, or 0 when any dimension or n is not
        /// positive, when the result exceeds int.MaxValue, or when the stream holds fewer bytes
        /// after headerCardOffest. For example, 100×50 pixels at 2 bytes with n=3 gives 30000. The
        /// width*height*3 test bounds the interleaved arrays the readers allocate.
        /// </summary>
        private int GetDataLength(int n)
        {
            long width = this.Header.Width, height = this.Header.Height, bytesPerPixel = this.Header.BytesPerPixel;
            if (width <= 0 || height <= 0 || bytesPerPixel <= 0 || n <= 0 || width * height * 3 > int.MaxValue)
                return 0;
            var size = width * height * bytesPerPixel * n;
            if (size > int.MaxValue || size > this.ioStream.Length - this.headerCardOffest)
                return 0;
            return (int)size;
        }

        public ushort[] ReadIntRGBArray(int n = 0)
        {
            // n is capped at FrameCount. With the default 0, GetDataLength returns 0 and the
            // method returns null.
            n = Math.Min(n, Header.FrameCount);
            ushort[] array = null;
            try
            {
                var numberOfBytes = this.GetDataLength(n);
                if (numberOfBytes > 0 && this.Header.BytesPerPixel > 0)
                {
                    var buffer = new byte[numberOfBytes];
                    this.ioStream.Seek(this.headerCardOffest, SeekOrigin.Begin);
                    this.ioStream.Read(buffer, 0, numberOfBytes);
                    // Three slots per pixel, filled from plane 1 into slot 2, plane 2 into slot 1
                    // and plane 3 into slot 0.
                    array = new ushort[this.Header.Width * this.Header.Height * 3];
                    // Planes follow each other in the file, each Width*Height*BytesPerPixel bytes
                    // long.
                    var layerSize = this.Header.Width * this.Header.Height * this.Header.BytesPerPixel;
                    for (var i = 0; i < this.Header.Width * this.Header.Height; i++)
                    {
                        try
                        {
                            ushort value = 0;
                            for (var j = 0; j < 2; j++)
                            {
                                value <<= 8;
                                // Samples are big-endian signed, high byte first, and the high
                                // byte is XORed with 0x80, which adds the 32768 offset (BZERO) of
                                // unsigned data. For example, bytes 0x80, 0x05 give 0x0005. Only
                                // the first two bytes of each pixel are used, whatever
                                // BytesPerPixel is.
                                value |= (ushort)(buffer[i * this.Header.BytesPerPixel + j] ^ (j == 0 ? 0x80 : 0));
                            }
                            array[(i * 3) + 2] = value;

                            // With exactly three planes each slot gets its own plane. Any other n
                            // copies plane 1 into all three slots, giving grey.
                            if (n == 3)
                            {
                                value = 0;
                                for (var j = 0; j < 2; j++)
                                {
                                    value <<= 8;
                                    value |= (ushort)(buffer[layerSize + i * this.Header.BytesPerPixel + j] ^ (j == 0 ? 0x80 : 0));
                                }
                                array[(i * 3) + 1] = value;

                                value = 0;
                                for (var j = 0; j < 2; j++)
                                {
                                    value <<= 8;
                                    value |= (ushort)(buffer[layerSize * 2 + i * this.Header.BytesPerPixel + j] ^ (j == 0 ? 0x80 : 0));
                                }
                                array[(i * 3) + 0] = value;
                            }
                            else
                            {
                                array[(i * 3) + 1] = value;
                                array[(i * 3) + 0] = value;
                            }
                        }
                        catch (Exception e)
                        {
                            // A pixel that throws is reported and left at 0, and the loop goes on.
                            Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
                        }
                    }
                    buffer = null;
                }
            }
            catch
            {
                // Any failure outside the pixel loop, such as a seek error, makes the result null.
                return null;
            }
            // Returns a copy of the array, and null when nothing was decoded.
            return array == null ? null : (ushort[])array.Clone();
        }

        /// <summary>
        /// Decodes only the first plane into a [column, row] matrix, whatever n is beyond making
        /// GetDataLength non-zero.
        /// </summary>
        public int[,] ReadIntMatrix(int n = 0)
        {
            n = Math.Min(n, Header.FrameCount);
            int[,] array = null;
            try
            {
                var numberOfBytes = this.GetDataLength(n);
                if (numberOfBytes > 0 && this.Header.BytesPerPixel > 0)
                {
                    var buffer = new byte[numberOfBytes];
                    this.ioStream.Seek(this.headerCardOffest, SeekOrigin.Begin);
                    this.ioStream.Read(buffer, 0, numberOfBytes);
                    array = new int[this.Header.Width, this.Header.Height];
                    for (var i = 0; i < this.Header.Width; i++)
                    {
                        for (var j = 0; j < this.Header.Height; j++)
                        {
                            try
                            {
                                // The file stores rows one after another. With Width 4, pixel (1,
                                // 2) is sample k = 1 + 2*4 = 9.
                                var k = i + (j * this.Header.Width);
                                int value = 0;
                                for (var l = 0; l < 2; l++)
                                {
                                    value <<= 8;
                                    value |= (ushort)(buffer[k * this.Header.BytesPerPixel + l] ^ (l == 0 ? 0x80 : 0));
                                }

                                array[i, j] = value;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
                            }
                        }
                    }
                    buffer = null;
                }
            }
            catch
            {
                return null;
            }
            return array == null ? null : (int[,])array.Clone();
        }

        /// <summary>
        /// Decodes the first plane into a flat array in file order. As with the other readers, n
        /// must be at least 1 for any data to be read.
        /// </summary>
        public ushort[] ReadIntArray(int n)
        {
            n = Math.Min(n, Header.FrameCount);
            ushort[] array = null;
            try
            {
                var numberOfBytes = this.GetDataLength(n);
                if (numberOfBytes > 0 && this.Header.BytesPerPixel > 0)
                {
                    var buffer = new byte[numberOfBytes];
                    this.ioStream.Seek(this.headerCardOffest, SeekOrigin.Begin);
                    this.ioStream.Read(buffer, 0, numberOfBytes);
                    array = new ushort[this.Header.Width * this.Header.Height];
                    for (var i = 0; i < this.Header.Width * this.Header.Height; i++)
                    {
                        try
                        {
                            int value = 0;
                            for (var j = 0; j < 2; j++)
                            {
                                value <<= 8;
                                // Addition here matches the OR used in the other readers, because
                                // the low byte is zero after the shift.
                                value += (ushort)(buffer[i * this.Header.BytesPerPixel + j] ^ (j == 0 ? 0x80 : 0));
                            }
                            array[i] = (ushort)value;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
                        }
                    }
                    buffer = null;
                }
            }
            catch
            {
                return null;
            }
            return array == null ? null : (ushort[])array.Clone();
        }

        public Bitmap ReadBitmap(int n)
        {
            // The interleaved array may be null when reading fails, and it is passed on as is.
            return Utils.ReadRGBBitmap(this.ReadIntRGBArray(n), this.Header.Width, this.Header.Height);
        }

        public byte[] ToArray()
        {
            // Copies the whole stream from the start, header included, and leaves the position at
            // its end.
            var buffer = new byte[this.ioStream.Length];
            this.ioStream.Seek(0, SeekOrigin.Begin);
            this.ioStream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        #endregion


        #region Writing

        /// <summary>
        /// Replaces Header with hdu and writes one header block at the stream's current position.
        /// The data offset is then set to 2880, so the stream is expected to be at its start, as a
        /// new stream is.
        /// </summary>
        public void WriteHeader(Header hdu)
        {
            this.Header = hdu;
            var header = "";
            // Each card is the keyword and "= " followed by the value right-aligned in 20
            // characters, padded to 80. Some keywords put "=" in a different column, which
            // ReadHeader accepts because it searches for "=" and strips spaces.
            header += String.Format("{0,-80}", "SIMPLE  =                    T");
            header += String.Format("{0,-80}", "BITPIX  = " + String.Format("{0,20}", this.Header.BitsPerPixel));
            header += String.Format("{0,-80}", "NAXIS   = " + String.Format("{0,20}", "3"));
            header += String.Format("{0,-80}", "NAXIS1  = " + String.Format("{0,20}", this.Header.Width.ToString()));
            header += String.Format("{0,-80}", "NAXIS2  = " + String.Format("{0,20}", this.Header.Height.ToString()));
            header += String.Format("{0,-80}", "NAXIS3  = " + String.Format("{0,20}", this.Header.FrameCount.ToString()));

            // Records the calling assembly's name and version.
            header += String.Format("{0,-80}", "PROGRAM = " +
                String.Format("{0,20}", String.Concat(Assembly.GetCallingAssembly().GetName().Name, " v", Assembly.GetCallingAssembly().GetName().Version)));

            // Written in the sortable "s" pattern (for example 2000-01-01T00:00:00) without
            // quotes, which the DATE-OBS parser in ReadHeader reads back.
            header += String.Format("{0,-80}", "DATE-OBS = " +
                String.Format("{0,20}", this.Header.DateUTC.ToString("s", CultureInfo.InvariantCulture)));

            header += String.Format("{0,-80}", "EXPTIME = " + String.Format(CultureInfo.InvariantCulture, "{0,20}", this.Header.ExpTime));

            header += String.Format("{0,-80}", "INSTRUME = " + String.Format("{0,20}", this.Header.Instrument));
            header += String.Format("{0,-80}", "OBSERVER = " + String.Format("{0,20}", this.Header.Observer));
            header += String.Format("{0,-80}", "TELESCOP = " + String.Format("{0,20}", this.Header.Telescope));
            header += String.Format("{0,-80}", "FOCALLEN = " + String.Format(CultureInfo.InvariantCulture, "{0,20}", this.Header.FocalLenght));
            header += String.Format("{0,-80}", "APTDIA = " + String.Format(CultureInfo.InvariantCulture, "{0,20}", this.Header.Diameter));
            header += String.Format("{0,-80}", "CCD-TEMP = " + String.Format(CultureInfo.InvariantCulture, "{0,20}", this.Header.Temperature));
            header += String.Format("{0,-80}", "XPIXSZ = " + String.Format(CultureInfo.InvariantCulture, "{0,20}", this.Header.PixelSizeX));
            header += String.Format("{0,-80}", "YPIXSZ = " + String.Format(CultureInfo.InvariantCulture, "{0,20}", this.Header.PixelSizeY));
            header += String.Format("{0,-80}", "XBINNING = " + String.Format("{0,20}", this.Header.BinX));
            header += String.Format("{0,-80}", "YBINNING = " + String.Format("{0,20}", this.Header.BinY));
            header += String.Format("{0,-80}", "XORGSUBF = " + String.Format("{0,20}", this.Header.StartX));
            header += String.Format("{0,-80}", "YORGSUBF = " + String.Format("{0,20}", this.Header.StartY));

            // The 21 cards take 1680 characters, plus 3 for END, and the padding below fills the
            // rest of the 2880-character block.
            header += "END";
            header = String.Format("{0,-2880}", header);
            // ASCII uses one byte per character, so header.Length is also the byte count.
            this.ioStream.Write(Encoding.ASCII.GetBytes(header), 0, header.Length);
            this.ioStream.Flush();
            this.headerCardOffest = 2880;
        }

        /// <summary>
        /// p holds Width*Height interleaved triples and is written as three planes starting at
        /// headerCardOffest, which WriteHeader sets.
        /// </summary>
        public void WriteFrame(ushort[] p)
        {
            var w = this.Header.Width;
            var h = this.Header.Height;

            int size = w * h * 3;
            var arr = new ushort[size];
            var j = 0;
            for (var i = 0; i < size; i += 3)
            {
                // Input is interleaved three samples per pixel and is written as three separate
                // planes. Element i+2 goes to the first plane, which mirrors ReadIntRGBArray,
                // where the first plane lands in slot i*3+2. Each value is XORed with 0x8000 and
                // byte-swapped, which the reader undoes. For example, 0x0200 becomes 0x8200 after
                // the XOR, and is stored byte-swapped.
                arr[(j) + 0] = Utils.ChangeEndianness((ushort)(p[i + 2] ^ 0x8000));
                arr[(j) + (w * h * 1)] = Utils.ChangeEndianness((ushort)(p[i + 1] ^ 0x8000));
                arr[(j) + (w * h * 2)] = Utils.ChangeEndianness((ushort)(p[i + 0] ^ 0x8000));
                j++;
            }
            var arr2 = new byte[size * 2];
            // Copies the ushort array's raw bytes, two per sample, into the output buffer.
            Buffer.BlockCopy(arr, 0, arr2, 0, arr2.Length);
            this.ioStream.Seek(this.headerCardOffest, SeekOrigin.Begin);
            this.ioStream.Write(arr2, 0, arr2.Length);
            // Bytes of an older, larger file written over are cut off.
            this.ioStream.SetLength(this.ioStream.Position);
            // Pushes the written frame through to the underlying stream.
            this.ioStream.Flush();
        }
        #endregion

    }

}
