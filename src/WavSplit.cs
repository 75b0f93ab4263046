/*
 * Splits a multichannel WAV or W64 stream, read from a file or from standard input, into one mono
 * WAV file per channel. With -st and 4, 6 or 8 input channels, it instead writes stereo WAV files
 * of adjacent channel pairs. Main parses the arguments and walks the container's chunk headers to
 * the fmt and data chunks. It then fills one 44-byte canonical header that every output shares. A
 * loop fills a fixed buffer, de-interleaves each frame into per-output buffers in input channel
 * order and writes them, trimming at the declared data length unless length checks are off. When
 * the count written differs from the header, each output is rewound and its header rewritten.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Has no fields. All state, from the parsed format to the output writers, is local to Main, so the
/// whole split runs in one call.
/// </summary>
class WavSplit
{
    /// <summary>
    /// Takes the input path, an optional output name and the flags. Returns 2 after printing usage,
    /// 0 when every output was written and closed, or -1 after printing any exception raised while
    /// parsing, reading or writing.
    /// </summary>
    static int Main(string[] args)
    {
        // Template for the 44-byte canonical header shared by every output. Bytes 4-7 (RIFF size),
        // 20 (format tag), 22 (channels), 24-27 (sample rate), 28-31 (byte rate), 32 (block
        // align), 34 (bits) and 40-43 (data size) are overwritten before the first write. The
        // other bytes, including the high bytes of the two-byte fields, keep the values given
        // here.
        byte[] header = new byte[] {(byte)'R',(byte)'I',(byte)'F',(byte)'F',36,0,0,0,(byte)'W',(byte)'A',(byte)'V',(byte)'E',(byte)'f',(byte)'m',(byte)'t',0x20,16,0,0,0,1,0,1,0,0x80,0xBB,0,0,0x00,0x77,1,0,2,0,16,0,(byte)'d',(byte)'a',(byte)'t',(byte)'a',0,0,0,0};

        // Used for three things: the fmt chunk length, the tag word of each chunk header read, and
        // the count of bytes still to skip.
        int chunk = 0;
        // First holds the container's leading tag word, and later the index into header while
        // fields are stored.
        int i = 0;
        // Read from the fmt chunk but replaced before use by a value recomputed for the output
        // layout.
        int byteRate = 0;
        // With 1, each input channel gets its own mono file. With 2, each adjacent channel pair
        // gets a stereo file. -st sets 2, and channel counts other than 4, 6 or 8 reset it to 1.
        ushort outChannels = 1;
        // Holds the data chunk length as read, then the per-output data length written into each
        // header, then the count actually written if that differs.
        uint size = 0;
        // Format tag from the fmt chunk. It is signed, so the extensible tag reads as -2, and only
        // 1 and 3 pass validation.
        short af = 1;
        // The fmt chunk is read before any validation or header work, so these initial values
        // never reach an output.
        ushort chan = 2;
        int freq = 48000;
        short bits = 16;

        // Indexes the output buffer being filled, and later the header bytes being rewritten.
        int _dst = 0;
        // Running total of bytes written to each output. It is also borrowed as scratch when a
        // value is shifted out into the header one byte at a time.
        uint _data32 = 0;
        // Bytes one output takes from each input frame: one sample for mono output, two adjacent
        // samples for stereo.
        int _bytes = 0;
        // In the fill loop it holds the count returned by the last read. During de-interleaving it
        // is the write offset shared by every output buffer.
        int _ofs = 0;
        // Read position in buf during de-interleaving.
        int _src = 0;
        // Bytes in buf after a fill, then reused as the count each output writes for that buffer.
        int bytes = 0;

        // 20160 divides evenly by every channel count from 2 to 8 times every sample width of 1,
        // 2, 3, 4 or 8 bytes; for example, 20160 / 64 = 315 and 20160 / 21 = 960. So a completely
        // filled buffer always ends on a frame boundary.
        byte[] buf = new byte[20160];
        // Each GCHandle pins its array for the whole run and is freed in the inner finally block.
        GCHandle pinnedBuffer = GCHandle.Alloc(buf, GCHandleType.Pinned);
        // c1 and c2 hold half of buf, 10080 bytes. That is the largest share any single output can
        // receive: each of two mono outputs from 2 channels, or each of the two stereo outputs
        // from 4 channels.
        byte[] c1 = new byte[
            buf.Length / 2];
        GCHandle pinnedC1 = GCHandle.Alloc(c1, GCHandleType.Pinned);
        byte[] c2 = new byte[
            buf.Length / 2];
        GCHandle pinnedC2 = GCHandle.Alloc(c2, GCHandleType.Pinned);
        // c3 through c8 are sized buf.Length / 2 / k * 2, which is 20160 / k: 6720, 5040, 4032,
        // 3360, 2880 and 2520 bytes. Buffer k is written only when there are at least k outputs,
        // and then each output receives at most 20160 / k bytes from a full buffer.
        byte[] c3 = new byte[
            buf.Length / 2 / 3 * 2];
        GCHandle pinnedC3 = GCHandle.Alloc(c3, GCHandleType.Pinned);
        byte[] c4 = new byte[
            buf.Length / 2 / 4 * 2];
        GCHandle pinnedC4 = GCHandle.Alloc(c4, GCHandleType.Pinned);
        byte[] c5 = new byte[
            buf.Length / 2 / 5 * 2];
        GCHandle pinnedC5 = GCHandle.Alloc(c5, GCHandleType.Pinned);
        byte[] c6 = new byte[
            buf.Length / 2 / 6 * 2];
        GCHandle pinnedC6 = GCHandle.Alloc(c6, GCHandleType.Pinned);
        byte[] c7 = new byte[
            buf.Length / 2 / 7 * 2];
        GCHandle pinnedC7 = GCHandle.Alloc(c7, GCHandleType.Pinned);
        byte[] c8 = new byte[
            buf.Length / 2 / 8 * 2];
        GCHandle pinnedC8 = GCHandle.Alloc(c8, GCHandleType.Pinned);

        // fi is the input path, or - for standard input. prefix gives the output base name once
        // its last four characters are cut. fo is the output path being created.
        string fi = "";
        string prefix = "";
        string fo = "";
        // Assigned only after argument parsing, so the inner finally always has a reader.
        BinaryReader r;
        // w is the first output in channel order, w2 the second, and so on. A case opens only as
        // many writers as it has outputs, and the rest stay null.
        BinaryWriter w = null;
        BinaryWriter w2 = null;
        BinaryWriter w3 = null;
        BinaryWriter w4 = null;
        BinaryWriter w5 = null;
        BinaryWriter w6 = null;
        BinaryWriter w7 = null;
        BinaryWriter w8 = null;

        // Set by -ignorelength or, for W64, by a nonzero upper half of the file size. When set,
        // reading continues to the end of the stream with no trimming, and the headers are
        // rewritten with the count actually written.
        bool ignoreLength = false;

        try
        {
            // A lone - is treated as a request for usage. Reading standard input therefore needs a
            // second argument, such as a flag or an output name.
            if (args.Length == 0 || (args.Length == 1 && args[0] == "-"))
            {
                Console.WriteLine("Usage:");
                Console.WriteLine(" WavSplit <input.wav> [prefix.wav] [-st] [-ignorelength]");
                Console.WriteLine(" ");
                Console.WriteLine("Where:");
                Console.WriteLine(" <input.wav>  wav or w64 up to 8 channels, int or float, 8-16-24-32-64 bits,");
                Console.WriteLine("              PCM/WAVE_FORMAT_EXTENSIBLE/W64, any extra chunks, allowed > 4GB.");
                Console.WriteLine("              The output wav's are always mono/stereo PCM.");
                Console.WriteLine(" ");
                Console.WriteLine(" [prefix.wav] If not present, input.wav is used. The output is suffixed with:");
                Console.WriteLine("               _FL, _FR, _FC, _LF, _BL, _BR, [_BC | _SL], _SR");
                Console.WriteLine("              Warning: the sufix is by order, any maskchannel is ignored.");
                Console.WriteLine(" ");
                Console.WriteLine(" [-st]        Output wav's are stereo, only for 4, 6 or 8 channels,");
                Console.WriteLine("              and suffixed with: _FLFR, _CLFE, _BLBR, _SLSR");
                Console.WriteLine(" ");
                Console.WriteLine(" [-ignorelength] If present the length in wav header is ignored, useful for wav");
                Console.WriteLine("                 > 2/4 GB. Problem: extrachunks at end of file treated as data");
                Console.WriteLine(" ");
                Console.WriteLine("Note: To use STDIN use - as input filename.");
                // Exit code 2 separates a usage request from a failure, which returns -1.
                return 2;
            }
            // Without an explicit name, the outputs are named after the input path.
            fi = args[0];
            prefix = args[0];
            // Flags may appear anywhere after the input. Every other argument replaces prefix, so
            // the last such argument wins.
            for (int _i = 1; _i < args.Length; ++_i)
            {
                 if (args[_i] == "-ignorelength") // Ignore length field;
                 {
                     ignoreLength = true;
                     continue;
                 }
                 else
                 if (args[_i] == "-st") // out 2-channel wav's;
                 {
                     outChannels = 2;
                     continue;
                 }
                 prefix = args[_i];
            }
            // A name shorter than five characters, including - itself, cannot lose a
            // four-character extension and still keep a stem, so it is replaced. Standard input
            // without a name thus produces stdin_FL.wav and its siblings.
            if (prefix.Length < 5)
            {
                prefix = "stdin.wav";
            }
            // The last four characters are taken as the extension and cut without checking:
            // music.wav gives music_FL.wav, and a.w64 gives a_FL.wav. Only the mono cases use this
            // name; the stereo cases build their own.
            fo = prefix.Substring(0, prefix.Length - 4) + "_FL.wav";
            // The input is read strictly forward, never seeked, so standard input works. Chunks
            // are skipped by reading and discarding their bytes.
            r = new BinaryReader(fi == "-" ? Console.OpenStandardInput() : new FileStream(fi, FileMode.Open));
            try
            {
                // BinaryReader reads little-endian, so each tag constant below holds its four
                // characters in reverse order.
                i = r.ReadInt32();
                // W64 branch. Every chunk header is a 16-byte GUID followed by a 64-bit size that
                // includes the 24-byte header. Only the first four bytes of each GUID are
                // compared.
                if (i == 0x66666972)
                {
                 // Skips the rest of the file GUID and the low half of the file size.
                 r.ReadInt32(); r.ReadInt32(); r.ReadInt32(); r.ReadInt32();
                 // A nonzero high half means the file size does not fit in 32 bits, so trimming to
                 // the declared length is turned off.
                 if (r.ReadInt32() != 0)
                 {
                     ignoreLength = true;
                 }
                 // The wave GUID must follow directly after the size.
                 if (r.ReadInt32() != 0x65766177)
                 {
                  throw new Exception("Invalid file format");
                 }
                 // Skips the remaining 12 bytes of the wave GUID.
                 r.ReadInt32();
                 r.ReadInt32();
                 r.ReadInt32();
                 // As in the RIFF branch, fmt must be the first chunk, so any other chunk before
                 // it fails here.
                 if (r.ReadInt32() != 0x20746D66)
                 {
                  throw new Exception("Invalid file format");
                 }
                 // Skips the rest of the fmt GUID. The low half of the size is read next, and the
                 // high half is discarded.
                 r.ReadInt32();
                 r.ReadInt32();
                 r.ReadInt32();
                 chunk = r.ReadInt32()-24;
                 r.ReadInt32();
                 // A body shorter than the 16 fixed fmt bytes cannot hold the fields read next.
                 // Example: a size of 40 leaves a body of 16, which is already a multiple of 8.
                 if (chunk < 16)
                 {
                     throw new Exception("Invalid file format");
                 }
                 // W64 chunks start on 8-byte boundaries, so the padding is skipped with the fmt.
                 chunk = (chunk + 7) & ~7;
                 // The fixed fmt fields, read in file order, 16 bytes in all.
                 af = r.ReadInt16();
                 chan = r.ReadUInt16();
                 freq = r.ReadInt32();
                 byteRate = r.ReadInt32();
                 r.ReadInt16(); // block align
                 bits = r.ReadInt16();
                 // WAVE_FORMAT_EXTENSIBLE, read as in the RIFF branch below.
                 if (af == -2)
                 {
                     // Skips the extension size, valid bits and channel mask, then takes the first
                     // two bytes of the sub-format GUID as the real format tag. Ten bytes are
                     // consumed, so chunk drops by ten, and the rest of the GUID is skipped with
                     // the other leftovers below.
                     r.ReadInt32(); r.ReadInt32();
                     af = r.ReadInt16();
                     chunk = chunk - 10;
                 }
                 // Only tags 1 and 3 pass, integer PCM and float. The tag is copied unchanged into
                 // every output header.
                 if (af != 0x0001 && af != 0x0003)
                 {
                  throw new Exception("Allowed only AudioFormat 1 or 3");
                 }
                 // Mono input is refused, and so is anything above 8 channels, since there are
                 // only eight output buffers.
                 if (chan < 2 || chan > 8)
                 {
                     throw new Exception("Allowed only NumChannels 2 to 8");
                 }
                 // Discards what is left of the fmt body after the fields already read. For an
                 // extensible body of 40 bytes, that is 40 - 10 - 16 = 14 bytes.
                 chunk = chunk - 16;
                 while (chunk > 0)
                 {
                  r.ReadByte();
                  chunk--;
                 }
                 // Reads the next chunk's first GUID word and its size minus 24. Chunks other than
                 // data are skipped, with their padding to 8 bytes, only while that size is under
                 // 1000. A larger unknown chunk ends the loop and fails the data check below.
                 chunk = r.ReadInt32();
                 r.ReadInt32(); r.ReadInt32(); r.ReadInt32();
                 // Only the low 32 bits of the size are kept; the high half is read and dropped on
                 // the next line.
                 size = r.ReadUInt32()-24;
                 r.ReadInt32();
                 while (chunk != 0x61746164 && size < 1000)
                 {
                  // Example: a chunk whose 64-bit size is 37 leaves 13 bytes after the header,
                  // which rounds up to 16 bytes skipped.
                  chunk = (int)((size + 7) & ~7u);
                  while (chunk > 0)
                  {
                   r.ReadByte();
                   chunk--;
                  }
                  chunk = r.ReadInt32();
                  r.ReadInt32(); r.ReadInt32(); r.ReadInt32();
                  size = r.ReadUInt32()-24;
                  r.ReadInt32();
                 }
                }
                else
                {
                 // Any other leading tag is rejected, so only these two containers are accepted.
                 if (i != 0x46464952) // "RIFF"
                 {
                  throw new Exception("Invalid file format");
                 }
                 // The RIFF size is read and discarded. Only the data chunk size limits the
                 // output.
                 r.ReadInt32();// size32
                 if (r.ReadInt32() != 0x45564157)  // "WAVE"
                 {
                  throw new Exception("Invalid file format");
                 }
                 if (r.ReadInt32() != 0x20746D66) // "fmt "
                 {
                     throw new Exception("Invalid file format");
                 }
                 // Unlike W64, a RIFF chunk size counts only the body, so it is compared with 16
                 // directly. A chunk placed before fmt has already failed the tag check above.
                 chunk = r.ReadInt32();
                 if (chunk < 16)
                 {
                     throw new Exception("Invalid file format");
                 }
                 // The same 16 fixed fields as in the W64 branch.
                 af = r.ReadInt16();
                 chan = r.ReadUInt16();
                 freq = r.ReadInt32();
                 byteRate = r.ReadInt32();
                 r.ReadInt16(); // block align
                 bits = r.ReadInt16();
                 // An extensible tag, -2 as a signed short, is replaced by the sub-format tag as
                 // in the W64 branch. For a 40-byte body, 14 bytes remain to skip.
                 if (af == -2)
                 {
                     r.ReadInt32(); r.ReadInt32();
                     af = r.ReadInt16();
                     chunk = chunk - 10;
                 }
                    if (af != 0x0001 && af != 0x0003)
                    {
                     throw new Exception("Allowed only AudioFormat 1 or 3");
                    }
                    if (chan < 2 || chan > 8)
                    {
                        throw new Exception("Allowed only NumChannels 2 to 8");
                    }
                    chunk = chunk - 16;
                    while (chunk > 0)
                    {
                     r.ReadByte();
                     chunk--;
                    }
                    // Tag of the chunk after fmt. The loop below keeps reading chunk headers until
                    // data appears.
                    chunk = r.ReadInt32();
                    // In a RIFF file a chunk size excludes its 8-byte header, so, unlike the W64
                    // branch, nothing is subtracted. An odd-sized chunk is followed by a pad byte.
                    // The 1000-byte limit on skipped chunks applies here too.
                    size = r.ReadUInt32();
                    while (size < 1000 && chunk != 0x61746164) // "data"
                    {
                     // Example: a LIST chunk of 27 bytes is followed by one pad byte, so 28 bytes
                     // are discarded before the next header.
                     chunk = (int)(size + (size & 1));
                     while (chunk > 0)
                     {
                      r.ReadByte();
                      chunk--;
                     }
                     chunk = r.ReadInt32();
                     size = r.ReadUInt32();
                    }
                   }
                   // Both branches end here with chunk holding the tag of the last chunk header
                   // read. It is anything other than data only when a chunk of 1000 bytes or more
                   // was met first.
                   if (chunk != 0x61746164)
                   {
                    throw new Exception("Don't found subchunk 'data'");
                   }
                   // -st applies only to 4, 6 or 8 channels, which split into the named pairs. For
                   // other counts, the request falls back to mono without notice.
                   if (chan != 4 && chan != 6 && chan != 8)
                   {
                       outChannels = 1;
                   }
                   // Example: 16-bit samples give 2 bytes for mono output and 4 for stereo, and
                   // 24-bit samples give 3 and 6. This value is both the block align and the
                   // stride each output takes from a frame.
                   _bytes = outChannels * bits / 8;
                   // The byte rate is rebuilt for one output rather than copied from the input.
                   // For example, 48000 Hz times 4 gives 192000 for a 16-bit stereo output.
                   byteRate = freq * _bytes;
                   // Data bytes per output file. For example, 6 channels with a data size of
                   // 1,152,000 gives 192,000 per mono file, or 384,000 per stereo file. The
                   // multiplication happens before the division, so it is done in ulong to keep
                   // data sizes over 2 GB from wrapping.
                   size = (uint)((ulong)outChannels * size / chan);
                   // The RIFF size excludes the first 8 header bytes, so for a 44-byte header it
                   // is the data size plus 36. Example: 192000 gives 192036, stored low byte first
                   // as 0x24, 0xEE, 0x02, 0x00.
                   _data32 = size + 36;
                   for (i = 4; i < 8; i++)
                   {
                    header[i] = (byte)(_data32 % 256);
                    _data32 >>= 8;
                   }
                   // Only the low byte of each of these two-byte fields is written. The format tag
                   // is 1 or 3 and the channel count 1 or 2, so both fit.
                   header[20] = (byte)af;
                   header[22] = (byte)outChannels;
                   // freq and byteRate are shifted down to zero as they are stored, so their
                   // values are gone afterwards. Neither is read again.
                   for (i = 24; i < 28; i++)
                   {
                    header[i] = (byte)(freq % 256);
                    freq >>= 8;
                   }
                   for (i = 28; i < 32; i++)
                   {
                    header[i] = (byte)(byteRate % 256);
                    byteRate >>= 8;
                   }
                   // Block align and bit depth are also written to their low byte only.
                   header[32] = (byte)_bytes;
                   header[34] = (byte)bits;
                   // Data size at offset 40, little-endian like the other fields.
                   _data32 = size;
                   for (i = 40; i < 44; i++)
                   {
                    header[i] = (byte)(_data32 % 256);
                    _data32 >>= 8;
                   }
                   // Each case below follows the same steps. It creates the output files,
                   // truncating any that exist, writes the provisional header to each, then
                   // streams and splits the data. Last, it rewrites the headers if the written
                   // length differs from size, and closes the files.
                   switch (outChannels)
                   {
                    case 1:
                       // Output names follow channel position only. A channel mask in the input,
                       // if present, was skipped and plays no part.
                       switch (chan)
                       {
                        case 2:
                         // Output names follow input channel order. The first file, _FL, comes
                         // from the name built before parsing, and the rest are built here.
                         // Existing files are truncated.
                         w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                         fo = prefix.Substring(0, prefix.Length - 4) + "_FR.wav"; // WAVE_SPEAKER_FRONT_RIGHT
                         w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                         w.Write(header);
                         w2.Write(header);
                         // The loop runs until a read returns 0 at the end of the stream. _data32
                         // starts from zero for this set of outputs.
                         for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                         {
                          // Setting 1 only makes the fill loop run; the first read count replaces
                          // it.
                          _ofs = 1;
                          // Keeps reading until buf is full or a read returns 0. Standard input
                          // can return fewer bytes than asked, and a partly filled buffer might
                          // not end on a frame boundary, which the de-interleave expects.
                          while (bytes < buf.Length && _ofs > 0)
                          {
                              _ofs = r.Read(buf, bytes, buf.Length - bytes);
                              bytes += _ofs;
                          }
                        
                          // The write offset restarts at zero for each buffer, so each output
                          // buffer is refilled from its start.
                          _ofs = 0; 
                          // De-interleaves the buffer. Each frame holds one _bytes-wide sample per
                          // output file in channel order. _src walks the input, and _ofs is the
                          // write position shared by all output buffers.
                          for (_src = 0; _src < bytes; )
                          {
                              // Copies this frame's sample for channel one byte by byte, leaving
                              // _src at channel two.
                              for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                  c1[_dst++] = buf[_src++]; 
                              for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                  c2[_dst++] = buf[_src++]; 
                              // All outputs share one offset because each takes the same number of
                              // bytes from every frame.
                              _ofs += _bytes;
                          }
                          // Each output received 1/chan of what was read. For a full 20160-byte
                          // buffer and 2 channels that is 10080, equal to the final _ofs when the
                          // read ended on a frame boundary.
                          bytes = bytes / chan;
                          _data32 += (uint)bytes;
                          // Past the declared length, the excess is cut from this write. Example:
                          // with size 25000, three full buffers total 30240, so 10080 - 5240 =
                          // 4840 bytes are written and _data32 becomes 25000. Later buffers then
                          // trim to 0, so trailing chunks are read but never written.
                          if (_data32 > size) 
                          {
                              // With -ignorelength, everything up to the end of the stream is
                              // written, trailing chunks included, and the total drives the header
                              // rewrite.
                              if (ignoreLength == false)
                              {
                                  bytes = bytes - (int)(_data32 - size);
                                  _data32 = size;
                              }
                          }
                          w.Write(c1, 0, bytes);
                          w2.Write(c2, 0, bytes);
                         }
                         // The provisional header is wrong when the stream ended early or, with
                         // -ignorelength, ran past the declared size. The same corrected header
                         // then replaces the first 44 bytes of each output.
                         if (_data32 != size)
                         {
                             // Recomputes the data size and RIFF size fields as before, now from
                             // the count written. Example: 30240 written gives 30240 at offset 40
                             // and 30276 at offset 4.
                             size = _data32;
                             for (_dst = 40; _dst < 44; _dst++)
                             {
                              header[_dst] = (byte)(_data32 % 256);
                              _data32 >>= 8;
                             }
                             _data32 = size + 36;
                             for (_dst = 4; _dst < 8; _dst++)
                             {
                              header[_dst] = (byte)(_data32 % 256);
                              _data32 >>= 8;
                             }
                             // The writers' FileStreams can seek, so returning to offset 0 and
                             // rewriting 44 bytes leaves the audio after the header untouched.
                             w.Seek(0, SeekOrigin.Begin);
                             w.Write(header);
                             w2.Seek(0, SeekOrigin.Begin);
                             w2.Write(header);
                         }
                         // Closing flushes each writer and closes its FileStream. The input reader
                         // is closed in the finally block.
                         w.Close();
                         w2.Close();
                        break;
                        // Three outputs, FL, FR and FC. c3 is 6720 bytes, exactly a third of a
                        // full buffer.
                        case 3:
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FR.wav"; // WAVE_SPEAKER_FRONT_RIGHT
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FC.wav"; // WAVE_SPEAKER_FRONT_CENTER
                            w3 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            w.Write(header);
                            w2.Write(header); w3.Write(header);
                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }
                                _ofs = 0;
                                // Each frame has three samples. The copies run in channel order,
                                // so c1 receives channel one, c2 channel two and c3 channel three.
                                for (_src = 0; _src < bytes; )
                                {
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c1[_dst++] = buf[_src++]; 
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c2[_dst++] = buf[_src++]; 
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c3[_dst++] = buf[_src++];
                                    _ofs += _bytes;
                                }
                                // A full buffer gives 6720 bytes to each output.
                                bytes = bytes / chan;
                                _data32 += (uint)bytes;
                                if (_data32 > size)
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes);
                                w2.Write(c2, 0, bytes); w3.Write(c3, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                                w3.Seek(0, SeekOrigin.Begin);
                                w3.Write(header);
                            }
                            w.Close();
                            w2.Close();
                            w3.Close();
                            break;
                        // Four channels are named FL, FR, BL and BR, so this layout has no front
                        // center or low-frequency file.
                        case 4:
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FR.wav"; // WAVE_SPEAKER_FRONT_RIGHT
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BL.wav"; // WAVE_SPEAKER_BACK_LEFT
                            w3 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BR.wav"; // WAVE_SPEAKER_BACK_RIGHT
                            w4 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            w.Write(header);
                            w2.Write(header); w3.Write(header); w4.Write(header);
                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }
                                _ofs = 0;
                                for (_src = 0; _src < bytes; )
                                {
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c1[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c2[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c3[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c4[_dst++] = buf[_src++];
                                    _ofs += _bytes;
                                }
                                // A full buffer gives 5040 bytes per output, the whole of c4.
                                bytes = bytes / chan;
                                _data32 += (uint)bytes;
                                if (_data32 > size)
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes);
                                w2.Write(c2, 0, bytes); w3.Write(c3, 0, bytes);
                                w4.Write(c4, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                                w3.Seek(0, SeekOrigin.Begin);
                                w3.Write(header);
                                w4.Seek(0, SeekOrigin.Begin);
                                w4.Write(header);
                            }
                            w.Close();
                            w2.Close();
                            w3.Close();
                            w4.Close();
                            break;
                        // Five channels become FL, FR, FC, BL and BR, with no low-frequency file.
                        case 5:
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FR.wav"; // WAVE_SPEAKER_FRONT_RIGHT
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FC.wav"; // WAVE_SPEAKER_FRONT_CENTER
                            w3 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BL.wav"; // WAVE_SPEAKER_BACK_LEFT
                            w4 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BR.wav"; // WAVE_SPEAKER_BACK_RIGHT
                            w5 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            w.Write(header);
                            w2.Write(header); w3.Write(header); w4.Write(header);
                            w5.Write(header);
                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }
                                _ofs = 0;
                                for (_src = 0; _src < bytes; )
                                {
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c1[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c2[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c3[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c4[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c5[_dst++] = buf[_src++];
                                    _ofs += _bytes;
                                }
                                // 20160 / 5 = 4032, the size of c5.
                                bytes = bytes / chan;
                                _data32 += (uint)bytes;
                                if (_data32 > size)
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes);
                                w2.Write(c2, 0, bytes); w3.Write(c3, 0, bytes);
                                w4.Write(c4, 0, bytes); w5.Write(c5, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                                w3.Seek(0, SeekOrigin.Begin);
                                w3.Write(header);
                                w4.Seek(0, SeekOrigin.Begin);
                                w4.Write(header);
                                w5.Seek(0, SeekOrigin.Begin);
                                w5.Write(header);
                            }
                            w.Close();
                            w2.Close();
                            w3.Close();
                            w4.Close();
                            w5.Close();
                            break;
                        // Six channels follow FL, FR, FC, LF, BL, BR, with the low-frequency
                        // channel fourth.
                        case 6:
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FR.wav"; // WAVE_SPEAKER_FRONT_RIGHT
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FC.wav"; // WAVE_SPEAKER_FRONT_CENTER
                            w3 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_LF.wav"; // WAVE_SPEAKER_LOW_FREQUENCY
                            w4 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BL.wav"; // WAVE_SPEAKER_BACK_LEFT
                            w5 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BR.wav"; // WAVE_SPEAKER_BACK_RIGHT
                            w6 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            w.Write(header);
                            w2.Write(header); w3.Write(header); w4.Write(header);
                            w5.Write(header); w6.Write(header);
                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }
                                _ofs = 0;
                                for (_src = 0; _src < bytes; )
                                {
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c1[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c2[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c3[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c4[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c5[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c6[_dst++] = buf[_src++];
                                    _ofs += _bytes;
                                }
                                // A full buffer gives 3360 bytes per output, filling c6.
                                bytes = bytes / chan;
                                _data32 += (uint)bytes;
                                if (_data32 > size)
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes);
                                w2.Write(c2, 0, bytes); w3.Write(c3, 0, bytes);
                                w4.Write(c4, 0, bytes); w5.Write(c5, 0, bytes);
                                w6.Write(c6, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                                w3.Seek(0, SeekOrigin.Begin);
                                w3.Write(header);
                                w4.Seek(0, SeekOrigin.Begin);
                                w4.Write(header);
                                w5.Seek(0, SeekOrigin.Begin);
                                w5.Write(header);
                                w6.Seek(0, SeekOrigin.Begin);
                                w6.Write(header);
                            }
                            w.Close();
                            w2.Close();
                            w3.Close();
                            w4.Close();
                            w5.Close();
                            w6.Close();
                            break;
                        // The bracketed _BC | _SL in the usage text is resolved by channel count:
                        // 7 channels use _BC here, and 8 channels use _SL.
                        case 7:
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FR.wav"; // WAVE_SPEAKER_FRONT_RIGHT
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FC.wav"; // WAVE_SPEAKER_FRONT_CENTER
                            w3 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_LF.wav"; // WAVE_SPEAKER_LOW_FREQUENCY
                            w4 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BL.wav"; // WAVE_SPEAKER_BACK_LEFT
                            w5 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BR.wav"; // WAVE_SPEAKER_BACK_RIGHT
                            w6 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BC.wav"; // WAVE_SPEAKER_BACK_CENTER
                            w7 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            w.Write(header);
                            w2.Write(header); w3.Write(header); w4.Write(header);
                            w5.Write(header); w6.Write(header); w7.Write(header);
                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }
                                _ofs = 0;
                                for (_src = 0; _src < bytes; )
                                {
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c1[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c2[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c3[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c4[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c5[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c6[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c7[_dst++] = buf[_src++];
                                    _ofs += _bytes;
                                }
                                // A full buffer gives 2880 bytes per output, the size of c7.
                                bytes = bytes / chan;
                                _data32 += (uint)bytes;
                                if (_data32 > size)
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes);
                                w2.Write(c2, 0, bytes); w3.Write(c3, 0, bytes);
                                w4.Write(c4, 0, bytes); w5.Write(c5, 0, bytes);
                                w6.Write(c6, 0, bytes); w7.Write(c7, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                                w3.Seek(0, SeekOrigin.Begin);
                                w3.Write(header);
                                w4.Seek(0, SeekOrigin.Begin);
                                w4.Write(header);
                                w5.Seek(0, SeekOrigin.Begin);
                                w5.Write(header);
                                w6.Seek(0, SeekOrigin.Begin);
                                w6.Write(header);
                                w7.Seek(0, SeekOrigin.Begin);
                                w7.Write(header);
                            }
                            w.Close();
                            w2.Close();
                            w3.Close();
                            w4.Close();
                            w5.Close();
                            w6.Close();
                            w7.Close();
                            break;
                        // Eight channels become FL, FR, FC, LF, BL, BR, SL and SR. This is the
                        // only case that uses c8 and w8.
                        case 8:
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FR.wav"; // WAVE_SPEAKER_FRONT_RIGHT
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FC.wav"; // WAVE_SPEAKER_FRONT_CENTER
                            w3 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_LF.wav"; // WAVE_SPEAKER_LOW_FREQUENCY
                            w4 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BL.wav"; // WAVE_SPEAKER_BACK_LEFT
                            w5 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BR.wav"; // WAVE_SPEAKER_BACK_RIGHT
                            w6 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_SL.wav"; // WAVE_SPEAKER_SIDE_LEFT
                            w7 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_SR.wav"; // WAVE_SPEAKER_SIDE_RIGHT
                            w8 = new BinaryWriter(new FileStream(fo, FileMode.Create));

                            w.Write(header);
                            w2.Write(header); w3.Write(header); w4.Write(header);
                            w5.Write(header); w6.Write(header); w7.Write(header);
                            w8.Write(header);

                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }

                                _ofs = 0;
                                for (_src = 0; _src < bytes; )
                                {
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c1[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c2[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c3[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c4[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c5[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c6[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c7[_dst++] = buf[_src++];
                                    for (_dst = _ofs; _dst < _ofs + _bytes; )
                                        c8[_dst++] = buf[_src++];
                                    _ofs += _bytes;
                                }
                                // A full buffer gives 2520 bytes to each of the eight outputs,
                                // exactly filling c8.
                                bytes = bytes / chan;
                                _data32 += (uint)bytes;
                                if (_data32 > size)
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes);
                                w2.Write(c2, 0, bytes); w3.Write(c3, 0, bytes);
                                w4.Write(c4, 0, bytes); w5.Write(c5, 0, bytes);
                                w6.Write(c6, 0, bytes); w7.Write(c7, 0, bytes);
                                w8.Write(c8, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                 header[_dst] = (byte)(_data32 % 256);
                                 _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                 header[_dst] = (byte)(_data32 % 256);
                                 _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                                w3.Seek(0, SeekOrigin.Begin);
                                w3.Write(header);
                                w4.Seek(0, SeekOrigin.Begin);
                                w4.Write(header);
                                w5.Seek(0, SeekOrigin.Begin);
                                w5.Write(header);
                                w6.Seek(0, SeekOrigin.Begin);
                                w6.Write(header);
                                w7.Seek(0, SeekOrigin.Begin);
                                w7.Write(header);
                                w8.Seek(0, SeekOrigin.Begin);
                                w8.Write(header);
                            }
                            w.Close();
                            w2.Close();
                            w3.Close();
                            w4.Close();
                            w5.Close();
                            w6.Close();
                            w7.Close();
                            w8.Close();
                        break;
                       }
                    break;
                    // Stereo outputs. Here _bytes covers two adjacent samples, so each copy below
                    // moves one channel pair and each pair becomes one file. The divisor after
                    // each buffer is chan / 2, the number of files.
                    case 2:
                       switch (chan)
                       {
                        // Four channels become FLFR and BLBR. fo is rebuilt here, so the _FL name
                        // made earlier is not used.
                        case 4:
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FLFR.wav";
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BLBR.wav";
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            w.Write(header);
                            w2.Write(header);
                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }
                                _ofs = 0;
                                for (_src = 0; _src < bytes; )
                                {
                                    // Copies channels one and two of the frame together into c1,
                                    // then channels three and four into c2.
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c1[_dst++] = buf[_src++]; 
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c2[_dst++] = buf[_src++]; 
                                    _ofs += _bytes;
                                }
                                // Two outputs share the buffer, 10080 bytes each from a full
                                // buffer. size was already set to half the data length, so
                                // trimming works per pair file.
                                bytes = bytes / 2;
                                _data32 += (uint)bytes;
                                if (_data32 > size) 
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes);
                                w2.Write(c2, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                            }
                            w.Close();
                            w2.Close();
                        break;
                        // Six channels become FLFR, CLFE and BLBR, taking pairs in input order:
                        // channels 1-2, 3-4 and 5-6.
                        case 6:
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FLFR.wav";
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_CLFE.wav";
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BLBR.wav";
                            w3 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            w.Write(header);
                            w2.Write(header);
                            w3.Write(header);
                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }
                                _ofs = 0;
                                for (_src = 0; _src < bytes; )
                                {
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c1[_dst++] = buf[_src++]; 
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c2[_dst++] = buf[_src++]; 
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c3[_dst++] = buf[_src++]; 
                                    _ofs += _bytes;
                                }
                                // Three pair outputs: a full buffer yields 6720 bytes each, the
                                // size of c3.
                                bytes = bytes / 3;
                                _data32 += (uint)bytes;
                                if (_data32 > size) 
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes); w2.Write(c2, 0, bytes); w3.Write(c3, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                                w3.Seek(0, SeekOrigin.Begin);
                                w3.Write(header);
                            }
                            w.Close();
                            w2.Close();
                            w3.Close();
                        break;
                        // Eight channels add SLSR for the fourth pair, channels 7-8.
                        case 8:
                            fo = prefix.Substring(0, prefix.Length - 4) + "_FLFR.wav";
                            w = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_CLFE.wav";
                            w2 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_BLBR.wav";
                            w3 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            fo = prefix.Substring(0, prefix.Length - 4) + "_SLSR.wav";
                            w4 = new BinaryWriter(new FileStream(fo, FileMode.Create));
                            w.Write(header);
                            w2.Write(header);
                            w3.Write(header);
                            w4.Write(header);
                            for (_data32 = 0; 0 < (bytes = r.Read(buf, 0, buf.Length)); )
                            {
                                _ofs = 1;
                                while (bytes < buf.Length && _ofs > 0)
                                {
                                    _ofs = r.Read(buf, bytes, buf.Length - bytes);
                                    bytes += _ofs;
                                }
                                _ofs = 0;
                                for (_src = 0; _src < bytes; )
                                {
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c1[_dst++] = buf[_src++]; 
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c2[_dst++] = buf[_src++]; 
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c3[_dst++] = buf[_src++]; 
                                    for (_dst = _ofs; _dst < _ofs + _bytes; ) 
                                        c4[_dst++] = buf[_src++]; 
                                    _ofs += _bytes;
                                }
                                // Four pair outputs get 5040 bytes each from a full buffer,
                                // filling c4.
                                bytes = bytes / 4;
                                _data32 += (uint)bytes;
                                if (_data32 > size) 
                                {
                                    if (ignoreLength == false)
                                    {
                                        bytes = bytes - (int)(_data32 - size);
                                        _data32 = size;
                                    }
                                }
                                w.Write(c1, 0, bytes); w2.Write(c2, 0, bytes); w3.Write(c3, 0, bytes); w4.Write(c4, 0, bytes);
                            }
                            if (_data32 != size)
                            {
                                size = _data32;
                                for (_dst = 40; _dst < 44; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                _data32 = size + 36;
                                for (_dst = 4; _dst < 8; _dst++)
                                {
                                    header[_dst] = (byte)(_data32 % 256);
                                    _data32 >>= 8;
                                }
                                w.Seek(0, SeekOrigin.Begin);
                                w.Write(header);
                                w2.Seek(0, SeekOrigin.Begin);
                                w2.Write(header);
                                w3.Seek(0, SeekOrigin.Begin);
                                w3.Write(header);
                                w4.Seek(0, SeekOrigin.Begin);
                                w4.Write(header);
                            }
                            w.Close();
                            w2.Close();
                            w3.Close();
                            w4.Close();
                        break;
                       }
                    break;
                   }
            }
            finally
            {
                // Standard input is left open; only a FileStream opened for a named input is
                // closed.
                if ("-" != fi)
                {
                    r.Close();
                }
                // Every pinned handle is released whether the split succeeded or threw.
                pinnedBuffer.Free();
                pinnedC1.Free();
                pinnedC2.Free();
                pinnedC3.Free();
                pinnedC4.Free();
                pinnedC5.Free();
                pinnedC6.Free();
                pinnedC7.Free();
                pinnedC8.Free();
            }
            // Reached only when no exception escaped the split.
            return 0;
        }
        catch (Exception ex)
        {
            // The full exception text, stack trace included, goes to standard output, the same
            // stream as the usage text.
            Console.WriteLine(ex.ToString());
            return -1;
        }
    }
}
