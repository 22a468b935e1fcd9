/*
 * Decodes a LERC-compressed raster held in a byte array into a row-major float grid, picking the
 * first or second format generation from the leading identifier. Decode passes the buffer to
 * ReadLerc1 or ReadLerc2. Each of these reads, through one BinaryReader, a fixed header, then a
 * mask section decoded by the run-length routine, then hands the same reader to a tile loop, so
 * every section must be read in stream order. The tile loops decode each block as raw floats, a
 * constant, or bit-stuffed integers that BitUnstuffer dequantizes, and write results through
 * SetPixel into the Pixels buffer allocated beforehand. Pixels that no block writes keep the zero
 * the buffer starts with.
 */
using System;
using System.IO;

namespace syrarix.Core.GIS
{
    // Simple LERC Decoder in C#
    // Based on LERC2 (Esri) specifications: https://github.com/Esri/lerc
    public class LercDecoder
    {
        /// <summary>
        /// Result of Decode: the parsed header fields together with the mask and the decoded pixel
        /// grid. Only the Lerc2 path sets FileIdentifierString; the Lerc1 path leaves it null.
        /// </summary>
        public class LercHeader
        {
            public string FileIdentifierString { get; set; }
            public int FileVersion { get; set; }
            public int ImageType { get; set; } // 0=Char, 1=Byte, 2=Short, 3=Int, 4=Float, 5=Double
            public int Height { get; set; }
            public int Width { get; set; }
            public double NoDataValue { get; set; } = -3.402823466e+38;
            public double MaxZError { get; set; }
            public double[] MinValues { get; set; }
            public double[] MaxValues { get; set; }
            public LercMask Mask { get; set; }
            public LercPixels Pixels { get; set; }
        }

        /// <summary>
        /// Mask section. The block counts and MaxValue are filled only by ReadLerc1. NumBytes is
        /// the length of the run-length encoded mask in the stream, and Bitset stays null when it
        /// is not positive.
        /// </summary>
        public class LercMask
        {
            public int NumBlocksY { get; set; }
            public int NumBlocksX { get; set; }
            public int NumBytes { get; set; }
            public float MaxValue { get; set; }
            public byte[] Bitset { get; set; } // Decoded mask
        }

        /// <summary>
        /// Pixel section. ResultPixels is row-major with Width*Height entries at index y*Width+x.
        /// MaxValue is the value BitUnstuffer substitutes for out-of-range codes.
        /// </summary>
        public class LercPixels
        {
            public int NumBlocksY { get; set; }
            public int NumBlocksX { get; set; }
            public int NumBytes { get; set; }
            public float MaxValue { get; set; }
            public float[] ResultPixels { get; set; }
        }
        
        public static LercHeader Decode(byte[] buffer)
        {
            if (buffer == null || buffer.Length < 10) throw new ArgumentException("Invalid LERC buffer: too short.", nameof(buffer));
            
            // NULs are trimmed first, then spaces for the exact "CntZImage" match. The Lerc2 test
            // only checks the prefix, because the 10 bytes read here also include the bytes that
            // follow "Lerc2".
            string magic = System.Text.Encoding.ASCII.GetString(buffer, 0, 10).Trim('\0');
            if (magic.Trim() == "CntZImage") return ReadLerc1(buffer);
            if (magic.StartsWith("Lerc2")) return ReadLerc2(buffer);
            
            // Any other identifier is rejected, with the trimmed text in the message.
            throw new NotSupportedException("Unknown LERC file identifier: " + magic);
        }

        /// <summary>
        /// Because one reader advances through identifier, version, type, height, width, MaxZError,
        /// mask, pixel header and tiles, reordering any read shifts every later field.
        /// </summary>
        private static LercHeader ReadLerc1(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
            using (var br = new BinaryReader(ms))
            {
                var header = new LercHeader();
                
                // Offset 0: "CntZImage "
                var ident = br.ReadBytes(10);
                // Offset 10: Version (Int32)
                header.FileVersion = br.ReadInt32(); 
                // Offset 14: Type (Int32) - 0=Char, 1=Byte, 2=Short, 3=Int, 4=Float, 5=Double
                header.ImageType = br.ReadInt32();
                // Offset 18: Height (Int32), Offset 22: Width (Int32)
                header.Height = (int)br.ReadUInt32();
                header.Width = (int)br.ReadUInt32();
                // Validated before any further reads, so negative or oversized dimensions throw
                // before any buffer is sized from them.
                int totalPixels = GetPixelCount(header);
                // Offset 26: MaxZError (Double)
                header.MaxZError = br.ReadDouble();
                
                // Mask Section
                // Offset 34: NumBlocksY (Int32)
                int numBlocksY = (int)br.ReadUInt32();
                int numBlocksX = (int)br.ReadUInt32();
                int maskNumBytes = (int)br.ReadUInt32();
                float maskMaxValue = br.ReadSingle();
                
                header.Mask = new LercMask
                {
                    NumBlocksY = numBlocksY,
                    NumBlocksX = numBlocksX,
                    NumBytes = maskNumBytes,
                    MaxValue = maskMaxValue
                };

                // A zero byte count means no mask: Bitset stays null and every pixel counts as
                // valid later on.
                if (maskNumBytes > 0)
                {
                    byte[] maskData = br.ReadBytes(maskNumBytes);
                    // The run-length output is sized to one bit per pixel, rounded up to whole
                    // bytes (10 pixels give 2 bytes), then expanded to one byte per pixel so the
                    // tile code can index it by y*Width+x.
                    header.Mask.Bitset = ExpandMaskBits(DecodeRLE(maskData, (totalPixels + 7) / 8), totalPixels);
                }

                // Pixels Section
                header.Pixels = new LercPixels
                {
                    NumBlocksY = (int)br.ReadUInt32(),
                    NumBlocksX = (int)br.ReadUInt32(),
                    NumBytes = (int)br.ReadUInt32(),
                    MaxValue = br.ReadSingle()
                };
                
                // Allocate Result Buffer
                header.Pixels.ResultPixels = new float[totalPixels];
                
                // Parse Pixel Blocks (Lerc1)
                ReadTilesLerc1(br, header);

                return header;
            }
        }
        
        /// <summary>
        /// Walks the block grid row by row and decodes each block into ResultPixels. Block sizes
        /// come from integer division, and a remainder adds one extra narrow column or row: width
        /// 100 with 3 blocks gives a standard width of 33, plus a fourth block at startX 99 that is
        /// 1 wide.
        /// </summary>
        private static void ReadTilesLerc1(BinaryReader reader, LercHeader header)
        {
             int width = header.Width;
             int height = header.Height;
             int numBlocksX = header.Pixels.NumBlocksX;
             int numBlocksY = header.Pixels.NumBlocksY;
             // Checked before the divisions below, so zero or negative counts raise
             // InvalidDataException instead of DivideByZeroException.
             if (numBlocksX <= 0 || numBlocksY <= 0) throw new InvalidDataException("Invalid LERC block count.");
             
             // Standard block dimensions (last block might be smaller)
             int standardBlockWidth = width / numBlocksX;
             int standardBlockHeight = height / numBlocksY;
             
             int totalBlocksX = numBlocksX + (width % numBlocksX > 0 ? 1 : 0);
             int totalBlocksY = numBlocksY + (height % numBlocksY > 0 ? 1 : 0);

             // Blocks are read row by row, Y then X.
             for(int yb = 0; yb < totalBlocksY; yb++)
             {
                 // Only the extra trailing row uses the remainder height. When the image is
                 // smaller than the block count, the standard size is 0 and those blocks are
                 // skipped without consuming any bytes.
                 int actualBlockH = (yb < numBlocksY) ? standardBlockHeight : height % numBlocksY;
                 if (actualBlockH == 0) continue; // Safety

                 for(int xb = 0; xb < totalBlocksX; xb++)
                 {
                     int actualBlockW = (xb < numBlocksX) ? standardBlockWidth : width % numBlocksX;
                     if (actualBlockW == 0) continue;
                     
                     // Every index is multiplied by the standard size, which places the trailing
                     // remainder block directly after the last standard one.
                     int startY = yb * standardBlockHeight;
                     int startX = xb * standardBlockWidth;
                     
                     // BLOCK HEADER & DATA
                     if (reader.BaseStream.Position >= reader.BaseStream.Length) return;
                     
                     byte typeAndMethod = reader.ReadByte();
                     // header byte:
                     // val >> 6: offset type (2=int8 offset, 1=int16 offset, otherwise float offset)
                     // val & 0x3F: encoding type (0=raw, 1=bitstuffed, 3=const)
                     int offsetType = typeAndMethod >> 6;
                     int encodingType = typeAndMethod & 0x3F;
                     
                     // Encoding type 2 blocks are skipped
                     if (encodingType == 2) continue;
                     
                     // Read Offset
                     float offsetVal = 0;
                     // The switch tests the whole byte, not the encoding. Only a byte of exactly 0
                     // (raw with offset type 0) reads no offset. Every other byte reads an offset
                     // sized by its top two bits, where 0 and 3 both mean float; for example 0x43
                     // is a const block with an int16 offset.
                     switch(typeAndMethod) {
                         case 0: offsetVal = 0; break;
                         case 2: offsetVal = 0; break;
                         default:
                            if(offsetType == 2) offsetVal = reader.ReadSByte(); // int8
                            else if (offsetType == 1) offsetVal = reader.ReadInt16(); // int16
                            else offsetVal = reader.ReadSingle(); // float
                            break;
                     }
                     
                     int numPixels = actualBlockW * actualBlockH;
                     int bits = 0;
                     int numValid = 0;
                     
                     // The bit depth and the count's size code share one byte, laid out like the
                     // block header: 0x85 means 5 bits per value and a one-byte count.
                     if (encodingType == 1) // Bitstuffed
                     {
                         byte nibble = reader.ReadByte();
                         bits = nibble & 0x3F;
                         int numBytes = (nibble >> 6); // Size code of numValid: 2=byte, 1=ushort, otherwise uint
                         
                         if (numBytes == 2) numValid = reader.ReadByte();
                         else if (numBytes == 1) numValid = reader.ReadUInt16();
                         else numValid = (int)reader.ReadUInt32();
                     }
                     else {
                         // Non-bitstuffed blocks take their count from the mask, so it matches the
                         // number of pixels the fill loop will treat as valid.
                         numValid = CountValidLerc1(header, startX, startY, actualBlockW, actualBlockH);
                     }
                     
                     // Safety check numValid
                     int totalInBlock = actualBlockW * actualBlockH;
                     // Counts outside the block are replaced by the full block size, including a
                     // uint count above int.MaxValue that the cast turned negative.
                     if (numValid < 0 || numValid > totalInBlock) numValid = totalInBlock;
                     
                     // Read Values
                     // If bitstuffed, we unstuff.
                     float[] unstuffed = null;
                     if (encodingType == 1) 
                     {
                         // Calc bytes needed
                         int byteCount = PackedByteCount(numValid, bits);
                         // Align to 4 bytes for bit reader
                         int bytesToRead = (byteCount + 3) / 4 * 4;
                         
                         // The packed data takes ceil(numValid*bits/8) bytes, padded up to whole
                         // 32-bit words for ReadBits: 5 values at 3 bits are 15 bits, which is 2
                         // bytes and one word.
                         byte[] packed = reader.ReadBytes(byteCount);
                         // Pad if needed
                         byte[] padded = new byte[bytesToRead];
                         Array.Copy(packed, padded, byteCount);
                         
                         // Convert to uint array
                         uint[] uintData = new uint[bytesToRead / 4];
                         // Buffer.BlockCopy copies raw bytes, so on a little-endian host the first
                         // byte of each group of four becomes the low byte of its word.
                         Buffer.BlockCopy(padded, 0, uintData, 0, padded.Length);
                         
                         // Move the tail bytes of the last word to its high end
                         int tailBytes = byteCount % 4;
                         // With 2 tail bytes the shift is 16, which moves them into the top half
                         // of the word, because ReadBits consumes each word from its most
                         // significant bit down.
                         if (tailBytes > 0)
                         {
                             int shift = (4 - tailBytes) * 8;
                             uintData[uintData.Length - 1] <<= shift;
                         }
                         
                         unstuffed = new float[numValid];
                         // Unstuff writes exactly numValid values, using offsetVal as the base and
                         // MaxZError as the step factor.
                         BitUnstuffer.Unstuff(uintData, bits, numValid, offsetVal, (float)header.MaxZError, header.Pixels.MaxValue, unstuffed);
                     }
                     else if (encodingType == 0) // Raw
                     {
                         // Read 'numValid' float values
                         unstuffed = new float[numValid];
                         // A value is read only while four bytes remain; values that are missing
                         // stay 0 and the stream is not advanced.
                         for(int i=0; i<numValid; i++) {
                             if (reader.BaseStream.Position + 4 <= reader.BaseStream.Length)
                                 unstuffed[i] = reader.ReadSingle();
                         }
                     }
                     
                     // Fill Pixels
                     int valueIdx = 0;
                     // Pixels are visited row by row inside the block, and only valid pixels
                     // consume the next decoded value. The stored values are therefore in this
                     // order, with masked pixels left out.
                     for(int py=0; py<actualBlockH; py++) {
                         for(int px=0; px<actualBlockW; px++) {
                             int absX = startX + px;
                             int absY = startY + py;
                             int imgIdx = absY * width + absX;
                             
                             // Check Mask
                             bool isValid = true;
                             if (header.Mask != null && header.Mask.Bitset != null) {
                                 // A pixel is invalid only when its index lies inside the mask and
                                 // its mask byte is 0. Invalid pixels are not written and keep
                                 // their 0.
                                 if (imgIdx < header.Mask.Bitset.Length && header.Mask.Bitset[imgIdx] == 0) isValid = false;
                             }
                             
                             if (isValid) {
                                 float val = 0;
                                 // Const blocks write the offset to every valid pixel. Encodings
                                 // other than 0, 1 and 3 have no value array, so their valid
                                 // pixels get 0, as do pixels beyond the decoded count.
                                 if (encodingType == 3) // Const
                                     val = offsetVal;
                                 else if (unstuffed != null && valueIdx < unstuffed.Length)
                                     val = unstuffed[valueIdx++];
                                 
                                 SetPixel(header, absX, absY, val);
                             }
                         }
                     }
                 }
             }
        }
        
        /// <summary>
        /// Unpacks bits most significant first, so pixel i is bit 7-(i&amp;7) of byte i&gt;&gt;3:
        /// byte 0xA0 gives 1,0,1,0,0,0,0,0. bits must hold at least (numPixels+7)/8 bytes, which
        /// ReadLerc1 provides by sizing the run-length output that way.
        /// </summary>
        private static byte[] ExpandMaskBits(byte[] bits, int numPixels)
        {
            byte[] result = new byte[numPixels];
            for (int i = 0; i < numPixels; i++)
                result[i] = (byte)((bits[i >> 3] >> (7 - (i & 7))) & 1);
            return result;
        }

        /// <summary>
        /// Applies the same validity test as the fill loop, where a pixel is valid unless it is
        /// inside the mask and 0. Raw blocks therefore read as many floats as they fill. With no
        /// mask, the whole block counts.
        /// </summary>
        private static int CountValidLerc1(LercHeader header, int startX, int startY, int blockW, int blockH)
        {
            if (header.Mask == null || header.Mask.Bitset == null) return blockW * blockH;
            int count = 0;
            for (int py = 0; py < blockH; py++)
            {
                for (int px = 0; px < blockW; px++)
                {
                    int imgIdx = (startY + py) * header.Width + (startX + px);
                    if (!(imgIdx < header.Mask.Bitset.Length && header.Mask.Bitset[imgIdx] == 0)) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Each run starts with a 16-bit count read in host byte order. A positive count copies
        /// that many literal bytes; zero or a negative count repeats the single following byte
        /// |count| times. On a little-endian host, 03 00 0A 0B 0C FE FF 07 yields 0A 0B 0C 07 07.
        /// Decoding stops when the output is full or fewer than two input bytes remain, and
        /// unfilled output stays 0.
        /// </summary>
        private static byte[] DecodeRLE(byte[] data, int numPixels)
        {
            byte[] output = new byte[numPixels];
            int outIdx = 0;
            int inIdx = 0;
            while(inIdx + 2 <= data.Length && outIdx < numPixels)
            {
                short run = BitConverter.ToInt16(data, inIdx);
                inIdx += 2;
                
                if (run > 0) {
                    // Copy next 'run' bytes
                    for(int k=0; k<run && inIdx < data.Length && outIdx < numPixels; k++) {
                        output[outIdx++] = data[inIdx++];
                    }
                } else {
                    // Repeat next byte 'abs(run)' times
                    run = (short)(-run);
                    // A repeat count with no byte after it ends decoding.
                    if (inIdx >= data.Length) break;
                    byte val = data[inIdx++];
                    for(int k=0; k<run && outIdx < numPixels; k++) {
                        output[outIdx++] = val;
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Fields that exist only in later versions are read conditionally on FileVersion, so the
        /// version must be parsed before them. Several header values are read only to advance the
        /// stream.
        /// </summary>
        private static LercHeader ReadLerc2(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
            using (var br = new BinaryReader(ms))
            {
                var header = new LercHeader();
                
                // 1. Header
                string magic = System.Text.Encoding.ASCII.GetString(br.ReadBytes(6));
                // Six bytes are read, so magic includes the byte after "Lerc2"; StartsWith ignores
                // it.
                if (!magic.StartsWith("Lerc2")) throw new Exception("Invalid Magic");
                
                header.FileVersion = br.ReadInt32();
                header.FileIdentifierString = magic;
                // From version 3 on, a checksum sits here; it is skipped, not verified.
                if (header.FileVersion >= 3) br.ReadUInt32(); // Checksum

                // In this layout height comes before width.
                header.Height = br.ReadInt32();
                header.Width = br.ReadInt32();
                int pixelCount = GetPixelCount(header);
                int numDims = 1;
                // Versions below 4 have no dimension count, so it stays 1.
                if (header.FileVersion >= 4) numDims = br.ReadInt32();

                br.ReadInt32(); // NumValidPixel
                int microBlockSize = br.ReadInt32();
                br.ReadInt32(); // BlobSize
                
                header.ImageType = br.ReadInt32(); // 0=Char, 1=Byte, 2=Short, 3=Int, 4=Float, 5=Double
                header.MaxZError = br.ReadDouble();

                // Min/Max Values
                br.ReadDouble(); // zMin
                // zMax becomes Pixels.MaxValue, the clamp value used by Unstuff; zMin is
                // discarded.
                double zMax = br.ReadDouble(); // zMax

                if (header.FileVersion >= 4 && numDims > 1) {
                    // Skips one min and one max double for each extra dimension: 3 dimensions skip
                    // 2*8*2 = 32 bytes.
                    br.ReadBytes((numDims - 1) * 8 * 2); // minValues, maxValues (float64 each)
                }

                // 2. Mask (Lerc2)
                ReadMaskLerc2(br, header);

                // Allocate Result Buffer
                header.Pixels = new LercPixels
                {
                    ResultPixels = new float[pixelCount],
                    MaxValue = (float)zMax
                };

                // 3. Tiles
                ReadTilesLerc2(br, header, numDims, microBlockSize, header.ImageType);

                return header;
            }
        }

        /// <summary>
        /// Reads an int32 length, then that many run-length encoded bytes. They are decoded to
        /// pixel-count bytes and stored as Bitset without bit expansion. A length of 0 or less
        /// leaves Bitset null.
        /// </summary>
        private static void ReadMaskLerc2(BinaryReader reader, LercHeader header)
        {
             int byteSize = reader.ReadInt32();
             header.Mask = new LercMask();
             header.Mask.NumBytes = byteSize;
             
             if (header.Mask.NumBytes > 0)
             {
                 byte[] data = reader.ReadBytes(byteSize);
                 header.Mask.Bitset = DecodeRLE(data, GetPixelCount(header));
             }
        }
        
        /// <summary>
        /// Covers the image with square blocks, rounding the count up: width 20 with size 8 gives 3
        /// blocks, the last one 4 wide. The low 6 bits of each block's header byte select raw,
        /// constant or bit-stuffed data. Any other method reads nothing more and leaves the block
        /// at 0.
        /// </summary>
        private static void ReadTilesLerc2(BinaryReader reader, LercHeader header, int numDims, int microBlockSize, int imageType) 
        {
            int width = header.Width;
            int height = header.Height;
            // Guards the division and rounding below.
            if (microBlockSize <= 0) throw new InvalidDataException("Invalid LERC micro block size.");
            
            int numBlocksX = (int)Math.Ceiling((double)width / microBlockSize);
            int numBlocksY = (int)Math.Ceiling((double)height / microBlockSize);
            
            for (int blockY = 0; blockY < numBlocksY; blockY++)
            {
                for (int blockX = 0; blockX < numBlocksX; blockX++)
                {
                     // Block Header (1 byte, low 6 bits: compression method)
                     if (reader.BaseStream.Position >= reader.BaseStream.Length) break;
                     
                     byte b = reader.ReadByte();
                     int compMethod = b & 0x3F; // 6 bits
                     
                     // Determine dimensions of this block
                     int currW = (blockX == numBlocksX - 1) ? width % microBlockSize : microBlockSize;
                     // A zero remainder means the last block is full size: width 16 with size 8
                     // gives a last block 8 wide, not 0.
                     if (currW == 0) currW = microBlockSize;
                     
                     int currH = (blockY == numBlocksY - 1) ? height % microBlockSize : microBlockSize;
                     if (currH == 0) currH = microBlockSize;

                     int originX = blockX * microBlockSize;
                     int originY = blockY * microBlockSize;

                     // Decode Method
                     if (compMethod == 0) // Raw
                     {
                         // Read full block
                         for(int y=0; y<currH; y++)
                         {
                             for(int x=0; x<currW; x++)
                             {
                                 // Raw blocks hold one float for every block pixel and ignore the
                                 // mask. BinaryReader throws EndOfStreamException if the data runs
                                 // out.
                                 float val = reader.ReadSingle(); 
                             
                                 // Set Pixel
                                 SetPixel(header, originX + x, originY + y, val);
                             }
                         }
                     }
                     else if (compMethod == 3) // Const 
                     {
                         float val = reader.ReadSingle();
                         for(int y=0; y<currH; y++)
                             for(int x=0; x<currW; x++)
                                 SetPixel(header, originX + x, originY + y, val);
                     }
                     else if (compMethod == 1) // BitStuffed
                     {
                         // Here the bit depth byte is followed by a float offset, and every pixel
                         // in the block is packed, with no count field.
                         int encoding = reader.ReadByte() & 0x3F; // 6 bits (bit depth)
                         float offset = reader.ReadSingle();
                         
                         // Unstuff multiplies each code by 2*scale, so MaxZError sets the
                         // quantization step.
                         float scale = (float)header.MaxZError;
                         int totalPix = currW * currH;
                         
                         // Calculate how many bytes to read
                         int bytesToRead = PackedByteCount(totalPix, encoding);
                          // Align to 4 bytes for simpler reader
                         int bytesAligned = (bytesToRead + 3) / 4 * 4;
                         
                         byte[] packed = reader.ReadBytes(bytesToRead);
                         uint[] uintData = new uint[bytesAligned / 4];
                         // Only the bytes actually read are copied; the rest of the word array
                         // stays 0.
                         Buffer.BlockCopy(packed, 0, uintData, 0, packed.Length);
                         
                         // Move the tail bytes of the last word to its high end
                         int tailBytes = bytesToRead % 4;
                         if (tailBytes > 0)
                         {
                             // This is the same tail shift as the Lerc1 path: 3 tail bytes shift
                             // by 8.
                             uintData[uintData.Length - 1] <<= (4 - tailBytes) * 8;
                         }
                         
                         float[] pixels = new float[totalPix];
                         BitUnstuffer.Unstuff(uintData, encoding, totalPix, offset, scale, header.Pixels.MaxValue, pixels);
                         
                         // Fill Block
                         int ptr = 0;
                         for(int y=0; y<currH; y++)
                         {
                             for(int x=0; x<currW; x++)
                             {
                                 SetPixel(header, originX + x, originY + y, pixels[ptr++]);
                             }
                         }
                     }
                }
            }
        }
        
        /// <summary>
        /// Writes at row-major index y*Width+x. Coordinates outside the image are dropped without
        /// an exception.
        /// </summary>
        private static void SetPixel(LercHeader header, int x, int y, float val)
        {
            // Ignore pixels outside the image
            if (x < 0 || y < 0 || x >= header.Width || y >= header.Height) return;
            
            header.Pixels.ResultPixels[y * header.Width + x] = val;
        }

        /// <summary>
        /// Zero dimensions are allowed and give 0. The product is formed in long, so 50000×50000 =
        /// 2.5 billion is rejected instead of wrapping.
        /// </summary>
        private static int GetPixelCount(LercHeader header)
        {
            if (header.Width < 0 || header.Height < 0) throw new InvalidDataException("Invalid LERC image dimensions.");
            long count = (long)header.Width * header.Height;
            if (count > int.MaxValue) throw new InvalidDataException("LERC image dimensions are too large.");
            return (int)count;
        }

        /// <summary>
        /// Returns the bytes needed for count values of the given bit width, rounded up: 7 values
        /// at 5 bits are 35 bits, which is 5 bytes. The limit keeps the callers' (n+3)/4*4 rounding
        /// within int.
        /// </summary>
        private static int PackedByteCount(int count, int bits)
        {
            long bytes = ((long)count * bits + 7) / 8;
            if (bytes > int.MaxValue - 3) throw new InvalidDataException("LERC block is too large.");
            return (int)bytes;
        }

        // Helper internal class for bit unstuffing
        static class BitUnstuffer
        {
             /// <summary>
             /// Reads numPixels codes back to back and dequantizes each one as offset +
             /// code*2*scale. Codes at or above div become maxValue instead. With offset 10, scale
             /// 0.5 and maxValue 20, div is 10, so code 3 gives 13 and code 10 gives 20. A depth of
             /// 0 reads no bits and writes offset to every value.
             /// </summary>
             public static void Unstuff(uint[] data, int bitsPerPixel, int numPixels, float offset, float scale, float maxValue, float[] outBuffer)
             {
                 long ctx = 0; // Global bit position
                 double div = Math.Ceiling((maxValue - offset) / (2.0f * scale));
                 
                 for(int i=0; i<numPixels; i++)
                 {
                     if (bitsPerPixel == 0) { outBuffer[i] = offset; continue; }
                     
                     uint val = ReadBits(data, ctx, bitsPerPixel);
                     ctx += bitsPerPixel;
                     
                     // Standard dequantization:
                     if (val < div) {
                         // The code is doubled as a uint before it is converted to float.
                         outBuffer[i] = offset + (float)(val * 2u) * scale;
                     } else {
                         // Max Value
                         outBuffer[i] = maxValue;
                     }
                 }
             }
             
             /// <summary>
             /// Returns numBits bits starting at absolute bit bitCtx, reading each word from its
             /// top bit. For bitCtx 40 and 5 bits, elem is 1 and bitInElem is 8, so the result is
             /// (data[1] &gt;&gt; 19) &amp; 31.
             /// </summary>
             static uint ReadBits(uint[] data, long bitCtx, int numBits)
             {
                 // This accesses 32-bit blocks. 
                 // BitCtx is relative to start of buffer.
                 // Element index:
                 int elem = (int)(bitCtx / 32);
                 int bitInElem = (int)(bitCtx % 32);
                 
                 // Bits are read MSB first.
                 // e.g. bitInElem=0, need 10 bits: (data[elem] >> 22) & 1023.
                 // But if bitInElem=30, need 10 bits: (data[elem] & 3) << 8 | (data[elem+1] >> 24).
                 
                 int bitsInCurrent = 32 - bitInElem;
                 if (bitsInCurrent >= numBits)
                 {
                      // All in current elem
                      return (data[elem] >> (bitsInCurrent - numBits)) & ((1u << numBits) - 1);
                 }
                 else
                 {
                      // Spans
                      uint hi = (uint)(data[elem] & ((1 << bitsInCurrent) - 1)); // bits in current
                      // spill is the number of bits still needed, taken from the top of the next
                      // word.
                      int spill = numBits - bitsInCurrent;
                      uint lo = data[elem + 1] >> (32 - spill);
                      return (hi << spill) | lo;
                 }
             }
        }
    }
}
