/*
 * Tests WavSplit.dll by running it as a child process and checking its exit code, its standard
 * output and the WAV files it writes. Each test writes its input with Wav, which wraps samples
 * from Data in a RIFF or W64 container, or pipes that input through standard input. It then uses
 * Run to start the program in a temporary folder that belongs to the test instance, and
 * AssertOutputs to rebuild every expected output byte for byte. Dispose deletes the folder once
 * the test has finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// Runs the built WavSplit.dll as its users do, as a separate process in a fresh temporary folder,
/// on input files that the tests make themselves, and checks its exit code, its output and the
/// files it writes.
/// </summary>
public class WavSplitTests : IDisposable
{
    const int Rate = 44100;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("wavsplit").FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    (int code, string output) Run(byte[] stdin, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // ArgumentList passes each argument as it is, so the dll path and the test arguments need
        // no quoting.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WavSplit.dll"));
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        using Process process = Process.Start(info);
        if (stdin != null)
        {
            process.StandardInput.BaseStream.Write(stdin);
        }
        // Closing standard input even when nothing was written lets a program that reads it see
        // end of input at once instead of waiting.
        process.StandardInput.Close();
        // Output is read to the end before WaitForExit so that a full output pipe cannot block the
        // child while the test waits for it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Interleaved frames whose samples tell channel and frame apart: the first byte of a sample
    /// is its channel, the others its frame number.
    /// </summary>
    static byte[] Data(int channels, int bits, int frames = 6000)
    {
        var data = new byte[frames * channels * bits / 8];
        for (int i = 0; i < data.Length; i++)
        {
            // i indexes bytes, sample indexes samples across all channels, and k is the byte
            // within the sample. With 2 channels at 16 bits, i = 7 gives sample 3, k = 1: channel
            // 1 of frame 1.
            int sample = i / (bits / 8);
            int k = i % (bits / 8);
            // The long cast matters for 64-bit samples: k reaches 7 and the shift reaches 48,
            // which an int shift would mask down to 16. Frame numbers wrap through the byte cast.
            data[i] = (byte)(k == 0 ? sample % channels : (long)(sample / channels) >> (8 * k - 8));
        }
        return data;
    }

    /// <summary>
    /// Writes the 16 fixed fmt fields. For 2 channels at 16 bits, the byte rate is 176400 and the
    /// block align is 4.
    /// </summary>
    static void Fmt(BinaryWriter o, short format, int channels, int bits)
    {
        o.Write(format);
        o.Write((short)channels);
        o.Write(Rate);
        o.Write(Rate * channels * bits / 8);
        o.Write((short)(channels * bits / 8));
        o.Write((short)bits);
    }

    /// <summary>
    /// A RIFF or W64 file holding data, optionally WAVE_FORMAT_EXTENSIBLE, with a LIST chunk of
    /// listSize bytes (padded to 2 bytes in RIFF, 8 in W64) before the data, a chunk of trailing
    /// bytes after it, and a data size that claims missing bytes more than there are.
    /// </summary>
    static byte[] Wav(int channels, int bits, short format, byte[] data, bool w64 = false,
        bool extensible = false, int listSize = 0, int trailing = 0, long missing = 0)
    {
        var body = new MemoryStream();
        var o = new BinaryWriter(body);
        byte[] guid = { 0xF3, 0xAC, 0xD3, 0x11, 0x8C, 0xD1, 0x00, 0xC0, 0x4F, 0x8E, 0xDB, 0x8A };
        void Chunk(string tag, long size)
        {
            // W64 tags are lowercase and followed by 12 more bytes, which make a 16-byte GUID. Its
            // sizes are 64-bit and count the 24-byte chunk header, while RIFF sizes are 32-bit and
            // count only the payload.
            o.Write(Encoding.ASCII.GetBytes(w64 ? tag.ToLowerInvariant() : tag));
            if (w64)
            {
                o.Write(tag == "RIFF" ? new byte[] { 0x2E, 0x91, 0xCF, 0x11, 0xA5, 0xD6, 0x28, 0xDB, 4, 0xC1, 0, 0 } : guid);
                o.Write(size + 24);
            }
            else
            {
                o.Write((uint)size);
            }
        }
        o.Write(Encoding.ASCII.GetBytes(w64 ? "wave" : "WAVE"));
        if (w64)
        {
            o.Write(guid);
        }
        // 40 is the 16 standard bytes plus the 2-byte extension size and the 22 bytes of the
        // extension.
        Chunk("fmt ", extensible ? 40 : 16);
        // -2 is the format tag for WAVE_FORMAT_EXTENSIBLE. The real format goes into the first two
        // bytes of the subformat GUID written below.
        Fmt(o, extensible ? (short)-2 : format, channels, bits);
        if (extensible)
        {
            o.Write((short)22);
            o.Write((short)bits);
            o.Write(0x63F);
            o.Write(format);
            o.Write(new byte[] { 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 });
        }
        if (listSize > 0)
        {
            Chunk("LIST", listSize);
            // The padding rounds the declared size up, to an even number in RIFF or to a multiple
            // of 8 in W64. A listSize of 999 gets 1 padding byte in either case, and 1000 gets
            // none.
            o.Write(new byte[listSize + (w64 ? -listSize & 7 : listSize & 1)]);
        }
        // missing only inflates the declared size. The bytes written stay data.Length.
        Chunk("data", data.Length + missing);
        o.Write(data);
        if (trailing > 0)
        {
            // With trailing 8, the file ends in an 8-byte chunk header plus 8 zero bytes, 16 bytes
            // in all.
            Chunk("junk", trailing);
            o.Write(new byte[trailing]);
        }
        // The RIFF header goes before the body, so Chunk now writes to the file through o.
        var file = new MemoryStream();
        o = new BinaryWriter(file);
        // In RIFF, the body is the size field's payload. In W64, body.Length + 24 also counts the
        // 16-byte GUID and 8-byte size, so the size equals the whole file length.
        Chunk("RIFF", body.Length);
        o.Write(body.ToArray());
        return file.ToArray();
    }

    void Write(string name, byte[] bytes)
    {
        File.WriteAllBytes(Path.Combine(dir, name), bytes);
    }

    /// <summary>
    /// Checks that the files named prefix_suffix.wav are all there is of that prefix and that
    /// each is a 44-byte header of group channels followed by its channels' samples of audio.
    /// </summary>
    void AssertOutputs(string prefix, string suffixes, int channels, int group, int bits, short format, byte[] audio)
    {
        string[] names = suffixes.Split(' ').Select(suffix => prefix + "_" + suffix + ".wav").ToArray();
        // Comparing the sorted names also fails when the program writes extra files with the same
        // prefix.
        Assert.Equal(names.Order(), Directory.GetFiles(dir, prefix + "_*.wav").Select(Path.GetFileName).Order());
        int sample = bits / 8;
        for (int j = 0; j < names.Length; j++)
        {
            // Keeps the bytes of group j: byte index, then sample, then channel within the frame,
            // then group. With 4 channels, group 2 and 16 bits, byte 5 is sample 2, channel 2, and
            // lands in file 1.
            byte[] samples = audio.Where((b, i) => i / sample % channels / group == j).ToArray();
            var expected = new MemoryStream();
            var o = new BinaryWriter(expected);
            o.Write(Encoding.ASCII.GetBytes("RIFF"));
            // 36 is the 44-byte canonical header minus the 8 bytes of the RIFF tag and size.
            o.Write(samples.Length + 36);
            o.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            o.Write(16);
            // The expected fmt holds only group channels, so the byte rate and block align shrink
            // with it. It always carries the plain format, never the extensible tag.
            Fmt(o, format, group, bits);
            o.Write(Encoding.ASCII.GetBytes("data"));
            o.Write(samples.Length);
            o.Write(samples);
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(dir, names[j])));
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("-")]
    public void WithoutAnInputPrintsTheUsage(string arg)
    {
        // "-" alone, with no prefix or option after it, is expected to give the usage and exit
        // code 2, just like no argument.
        var (code, output) = arg == "" ? Run(null) : Run(null, arg);
        Assert.Equal(2, code);
        Assert.Contains("WavSplit <input.wav> [prefix.wav] [-st] [-ignorelength]", output);
    }

    [Theory]
    [InlineData(2, "FL FR")]
    [InlineData(3, "FL FR FC")]
    [InlineData(4, "FL FR BL BR")]
    [InlineData(5, "FL FR FC BL BR")]
    [InlineData(6, "FL FR FC LF BL BR")]
    [InlineData(7, "FL FR FC LF BL BR BC")]
    [InlineData(8, "FL FR FC LF BL BR SL SR")]
    public void SplitsEachChannelIntoAMonoFileNamedAfterTheInput(int channels, string suffixes)
    {
        byte[] data = Data(channels, 16);
        Write("in.wav", Wav(channels, 16, 1, data));
        Assert.Equal(0, Run(null, "in.wav").code);
        AssertOutputs("in", suffixes, channels, 1, 16, 1, data);
    }

    [Theory]
    [InlineData(8, 24, 1, true, "FL FR FC LF BL BR SL SR")]
    [InlineData(2, 64, 3, false, "FL FR")]
    public void ExtensibleAndFloatInputKeepTheirSampleFormat(int channels, int bits, short format, bool extensible, string suffixes)
    {
        byte[] data = Data(channels, bits);
        Write("in.wav", Wav(channels, bits, format, data, extensible: extensible));
        Assert.Equal(0, Run(null, "in.wav").code);
        AssertOutputs("in", suffixes, channels, 1, bits, format, data);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void W64InputSplitsLikeItsRiffTwin(bool extensible)
    {
        byte[] data = Data(6, 16);
        // The outputs are named from "in.w64" without its extension and are written as plain RIFF.
        Write("in.w64", Wav(6, 16, 1, data, w64: true, extensible: extensible));
        Assert.Equal(0, Run(null, "in.w64").code);
        AssertOutputs("in", "FL FR FC LF BL BR", 6, 1, 16, 1, data);
    }

    [Theory]
    [InlineData(4, 2, "FLFR BLBR")]
    [InlineData(6, 2, "FLFR CLFE BLBR")]
    [InlineData(8, 2, "FLFR CLFE BLBR SLSR")]
    [InlineData(3, 1, "FL FR FC")]
    [InlineData(5, 1, "FL FR FC BL BR")]
    public void StereoSplitsIntoPairsOnlyFor4To8Channels(int channels, int group, string suffixes)
    {
        byte[] data = Data(channels, 16);
        Write("in.wav", Wav(channels, 16, 1, data));
        // With -st, 3 and 5 channels still give mono files. With 6 or 8 channels, the center and
        // LFE pair is named CLFE.
        Assert.Equal(0, Run(null, "in.wav", "-st").code);
        AssertOutputs("in", suffixes, channels, group, 16, 1, data);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void IgnoreLengthCopiesTheTrailingChunkAsAudio(bool ignoreLength)
    {
        byte[] data = Data(2, 16);
        byte[] input = Wav(2, 16, 1, data, trailing: 8);
        Write("in.wav", input);
        Assert.Equal(0, (ignoreLength ? Run(null, "in.wav", "-ignorelength") : Run(null, "in.wav")).code);
        // The 16 bytes are the junk chunk's header and payload. They form 4 whole 16-bit stereo
        // frames, so each output gains 8 bytes.
        AssertOutputs("in", "FL FR", 2, 1, 16, 1, ignoreLength ? data.Concat(input[^16..]).ToArray() : data);
    }

    [Fact]
    public void StandardInputSplitsLikeANamedFile()
    {
        byte[] data = Data(2, 16);
        byte[] input = Wav(2, 16, 1, data);
        Assert.Equal(0, Run(input, "-", "out.wav").code);
        AssertOutputs("out", "FL FR", 2, 1, 16, 1, data);
        // Without a prefix, the stdin input is named "stdin". The first run's out_ files don't
        // match this prefix.
        Assert.Equal(0, Run(input, "-", "-ignorelength").code);
        AssertOutputs("stdin", "FL FR", 2, 1, 16, 1, data);
    }

    [Theory]
    [InlineData(false, 999, true)]
    [InlineData(false, 1000, false)]
    [InlineData(true, 999, true)]
    [InlineData(true, 1000, false)]
    public void OnlyChunksUnder1000BytesAreSkippedBeforeTheData(bool w64, int listSize, bool skipped)
    {
        byte[] data = Data(2, 16);
        // For W64, listSize is the declared content size without the 24-byte header, so both
        // containers test the limit on the same number.
        Write("in.wav", Wav(2, 16, 1, data, w64, listSize: listSize));
        var (code, output) = Run(null, "in.wav");
        if (skipped)
        {
            Assert.Equal(0, code);
            AssertOutputs("in", "FL FR", 2, 1, 16, 1, data);
        }
        else
        {
            Assert.Equal(255, code);
            Assert.Contains("Don't found subchunk 'data'", output);
        }
    }

    [Theory]
    [InlineData(4000L, 1, "FL FR BL BR")]
    [InlineData(2_147_480_000L, 2, "FLFR BLBR")]
    public void ShortDataRewritesTheHeadersToTheBytesCopied(long missing, int group, string suffixes)
    {
        byte[] data = Data(4, 16);
        Write("in.wav", Wav(4, 16, 1, data, missing: missing));
        Assert.Equal(0, (group == 2 ? Run(null, "in.wav", "-st") : Run(null, "in.wav")).code);
        AssertOutputs("in", suffixes, 4, group, 16, 1, data);
    }

    [Theory]
    [InlineData("RIFX", 1, 2, "Invalid file format")]
    [InlineData("RIFF", 2, 2, "Allowed only AudioFormat 1 or 3")]
    [InlineData("RIFF", 1, 1, "Allowed only NumChannels 2 to 8")]
    [InlineData("RIFF", 1, 9, "Allowed only NumChannels 2 to 8")]
    [InlineData("riff", 2, 2, "Allowed only AudioFormat 1 or 3")]
    [InlineData("riff", 1, 9, "Allowed only NumChannels 2 to 8")]
    [InlineData(null, 1, 2, "FileNotFoundException")]
    public void BadInputPrintsTheErrorAndExits255(string magic, short format, int channels, string message)
    {
        if (magic != null)
        {
            // For "riff", the W64 file already starts with those bytes, so the copy leaves them as
            // they are and only the format or channel count is wrong.
            byte[] input = Wav(channels, 16, format, Data(channels, 16), magic == "riff");
            Encoding.ASCII.GetBytes(magic).CopyTo(input, 0);
            Write("in.wav", input);
        }
        // When magic is null, no in.wav exists, so the program is expected to report a
        // FileNotFoundException.
        var (code, output) = Run(null, "in.wav");
        Assert.Equal(255, code);
        Assert.Contains(message, output);
        // A rejected input is expected to leave no output files with that prefix.
        Assert.Empty(Directory.GetFiles(dir, "in_*.wav"));
    }
}
