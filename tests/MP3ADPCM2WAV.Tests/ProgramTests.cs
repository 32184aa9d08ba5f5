/*
 * Runs the built converter end to end and checks the WAV files it writes. Run starts the program
 * through dotnet with any arguments, waits for it to end and returns the text of Console.txt,
 * where the tests expect both reports and error messages. Copy puts test data from the data folder
 * next to the test assembly into the working folder first. Output opens a written file, asserts
 * 16-bit samples with the expected channels, rate and length, and returns its interleaved samples.
 * Rms then measures one channel's loudness, so tests can tell which input channel ended up where.
 */
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace MP3ADPCM2WAV.Tests
{
    // Each test runs the built program as its user does, in a fresh working folder, then reads what it wrote.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so this initializer gives every
        /// test its own empty temporary folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Standard input is closed so a program that waits for input gets end of input instead of
        /// hanging. Both output pipes are read to the end before WaitForExit, so a full pipe cannot
        /// block the child. If the program wrote no Console.txt, File.ReadAllText throws and the
        /// test fails.
        /// </summary>
        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MP3ADPCM2WAV.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            using var process = Process.Start(start)!;
            process.StandardInput.Close();
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return File.ReadAllText(Path.Combine(folder, "Console.txt"));
        }

        /// <summary>
        /// File.Copy here does not overwrite, so each target name can be copied only once in a
        /// test. The target defaults to the source name.
        /// </summary>
        private void Copy(string name, string target = null) =>
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", name), Path.Combine(folder, target ?? name));

        /// <summary>
        /// The length check allows 2% either way on frames per channel. For example, 0.25 s at 8000
        /// Hz accepts 1960 to 2040 frames. The byte array is reinterpreted as shorts in the
        /// machine's byte order, which matches WAV's little-endian samples on little-endian hosts.
        /// </summary>
        private short[] Output(string name, int channels, int sampleRate, double seconds)
        {
            using var reader = new WaveFileReader(Path.Combine(folder, name));
            Assert.Equal((16, channels, sampleRate), (reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels, reader.WaveFormat.SampleRate));
            var bytes = new byte[reader.Length];
            reader.ReadExactly(bytes);
            var samples = MemoryMarshal.Cast<byte, short>(bytes).ToArray();
            Assert.InRange(samples.Length / channels, seconds * sampleRate * 0.98, seconds * sampleRate * 1.02);
            return samples;
        }

        /// <summary>
        /// Takes every channels-th sample starting at channel and returns the root mean square
        /// scaled by 32768, so a constant sample of 16384 gives 0.5. An empty selection makes
        /// Average throw.
        /// </summary>
        private static double Rms(short[] samples, int channels, int channel) =>
            Math.Sqrt(samples.Where((_, i) => i % channels == channel).Average(s => (double)s * s)) / 32768;

        [Fact]
        public void NoArgumentsWritesRightChannelOfExampleMp3()
        {
            Copy("stereo.mp3", "example.mp3");
            string report = Run();
            Assert.InRange(Rms(Output("example_c.wav", 1, 8000, 0.3), 1, 0), 0.2, 0.3);
            // The expected report uses CRLF line ends and fixed spacing, so any change to the
            // program's report layout fails this assert.
            Assert.Contains(" Output :\r\n        File :       example_c.wav\r\n        Channels :   1", report);
        }

        [Fact]
        public void Mp3ArgumentKeepsChannelsAndRate()
        {
            Copy("stereo.mp3");
            Run("stereo.mp3");
            var samples = Output("stereo_c.wav", 2, 8000, 0.3);
            // The stereo output keeps a near-silent left channel and a loud right one. Together
            // with the mono test above, this shows that one-channel output is taken from the right
            // channel.
            Assert.True(Rms(samples, 2, 0) < 0.01 && Rms(samples, 2, 1) > 0.2);
        }

        [Theory]
        [InlineData("m8.wav", 1)]
        [InlineData("st16.wav", 2)]
        [InlineData("s24.wav", 2)]
        [InlineData("m32.wav", 1)]
        public void PcmOfEachDepthBecomes16Bit(string input, int channels)
        {
            Copy(input);
            Run(input);
            var samples = Output(input.Replace(".wav", "_c.wav"), channels, 8000, 0.25);
            // channels - 1 is the right channel in stereo input and the only channel in mono
            // input.
            Assert.InRange(Rms(samples, channels, channels - 1), 0.35, 0.36);
        }

        [Fact]
        public void PcmAndCapitalWavExtensionsAreRead()
        {
            // Both copies hold the same stereo PCM data. Only the extension and its case differ,
            // and both are expected to convert.
            Copy("st16.wav", "a.pcm");
            Copy("st16.wav", "B.WAV");
            Run("a.pcm");
            Run("B.WAV");
            Output("a_c.wav", 2, 8000, 0.25);
            Output("B_c.wav", 2, 8000, 0.25);
        }

        [Fact]
        public void ChannelArgumentKeepsRightChannelOrDoublesMono()
        {
            Copy("st16.wav");
            Copy("m8.wav");
            Run("st16.wav", "1");
            Assert.InRange(Rms(Output("st16_c.wav", 1, 8000, 0.25), 1, 0), 0.35, 0.36);
            Run("m8.wav", "2");
            var stereo = Output("m8_c.wav", 2, 8000, 0.25);
            // Doubling mono must give identical left and right samples.
            Assert.Equal(stereo.Where((_, i) => i % 2 == 0), stereo.Where((_, i) => i % 2 == 1));
            Assert.InRange(Rms(stereo, 2, 0), 0.35, 0.36);
            // A channel count of 3 is expected to give stereo output rather than an error.
            Run("m8.wav", "3");
            Output("m8_c.wav", 2, 8000, 0.25);
        }

        [Fact]
        public void SampleRateArgumentResamplesWithinLimits()
        {
            Copy("st16.wav");
            Copy("r48.wav");
            Run("st16.wav", "2", "12000");
            Assert.InRange(Rms(Output("st16_c.wav", 2, 12000, 0.25), 2, 1), 0.34, 0.36);
            // Requested rates are expected to be held within 6000 to 44100 Hz, so 100 gives 6000
            // and 96000 gives 44100. A 48 kHz input without arguments also comes out at 44100 Hz.
            Run("st16.wav", "2", "100");
            Output("st16_c.wav", 2, 6000, 0.25);
            Run("st16.wav", "2", "96000");
            Output("st16_c.wav", 2, 44100, 0.25);
            Run("r48.wav");
            Output("r48_c.wav", 1, 44100, 0.05);
        }

        [Fact]
        public void ErrorsAreWrittenToConsoleTxt()
        {
            // Each failure is expected to be reported in Console.txt: a missing file, an unknown
            // format (here an empty text file), and a four-channel input.
            Assert.Contains(" Input file not exist.", Run("missing.wav"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "");
            Assert.Contains(" No support input file format.", Run("a.txt"));
            Copy("q4.wav");
            Assert.Contains(" No support 4 Channels", Run("q4.wav"));
        }

        [Theory]
        [InlineData("ima")]
        [InlineData("ms")]
        public void AdpcmIsDecodedAsSoxDecodesIt(string format)
        {
            Copy(format + ".wav");
            Copy(format + "_ref.wav");
            Run(format + ".wav");
            var samples = Output(format + "_c.wav", 2, 8000, 0.25);
            var reference = Output(format + "_ref.wav", 2, 8000, 0.25);
            // Assert.Equal on sequences also compares lengths. The output must therefore hold
            // exactly the first 2000 frames of the reference decode, sample for sample, with no
            // padding from the last block.
            Assert.Equal(reference.Take(2000 * 2), samples);
        }

        [Fact]
        public void AdpcmGoesOnThroughChannelAndRateConversion()
        {
            Copy("ms.wav");
            Run("ms.wav", "1", "16000");
            // ADPCM input is expected to pass through downmixing to one channel and resampling to
            // 16 kHz like any PCM input.
            Assert.InRange(Rms(Output("ms_c.wav", 1, 16000, 0.25), 1, 0), 0.6, 0.8);
        }
    }
}
