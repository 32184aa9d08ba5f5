// Stand-in for NAudio's MediaFoundationReader, which needs Windows' Media Foundation. It reads a file by
// its content: a RIFF/WAVE file through NAudio.Core's WaveFileReader, as plain PCM, its IMA and Microsoft
// ADPCM blocks decoded here to 16-bit PCM; anything else as MPEG audio through the stubs' Mp3FileReader.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveStream
    {
        private static readonly short[] imaStepSizes =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
            107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
            876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428,
            4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350,
            22385, 24623, 27086, 29794, 32767
        };
        private static readonly int[] imaIndexSteps = { -1, -1, -1, -1, 2, 4, 6, 8 };
        private static readonly int[] msAdaptation = { 230, 230, 230, 230, 307, 409, 512, 614, 768, 614, 512, 409, 307, 230, 230, 230 };

        private readonly Stream sourceStream;
        private readonly WaveFormat waveFormat;

        public MediaFoundationReader(string file)
        {
            var header = new byte[12];
            using (var stream = File.OpenRead(file))
                stream.ReadAtLeast(header, header.Length, false);
            // The reader is chosen from the first 12 bytes alone. Only RIFF with WAVE at byte 8
            // goes to WaveFileReader, and everything else, even a text file, is handed to
            // Mp3FileReader. The real reader instead lets Media Foundation recognise the container
            // and can also open formats such as WMA or AAC.
            if (Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
            {
                var mp3Reader = new Mp3FileReader(file);
                sourceStream = mp3Reader;
                waveFormat = mp3Reader.WaveFormat;
                return;
            }
            var reader = new WaveFileReader(file);
            var format = reader.WaveFormat;
            if (format.Encoding == WaveFormatEncoding.DviAdpcm || format.Encoding == WaveFormatEncoding.Adpcm)
            {
                // All the ADPCM data is decoded into memory here before the first Read. The real
                // reader decodes through Media Foundation as the stream is read.
                using (reader)
                    sourceStream = new MemoryStream(DecodeAdpcm(reader));
                waveFormat = new WaveFormat(format.SampleRate, 16, format.Channels);
            }
            else
            {
                sourceStream = reader;
                waveFormat = new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
            }
        }

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => sourceStream.Length;

        public override long Position
        {
            get => sourceStream.Position;
            set => sourceStream.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count) => sourceStream.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                sourceStream.Dispose();
            base.Dispose(disposing);
        }

        private static byte[] DecodeAdpcm(WaveFileReader reader)
        {
            var format = reader.WaveFormat;
            var block = new byte[format.BlockAlign];
            var pcm = new MemoryStream();
            int length;
            while ((length = reader.Read(block, 0, block.Length)) > 0)
            {
                var samples = format.Encoding == WaveFormatEncoding.DviAdpcm
                    ? DecodeImaBlock(block, length, format.Channels)
                    : DecodeMsBlock(block, length, format.Channels, ((WaveFormatExtraData)format).ExtraData);
                pcm.Write(MemoryMarshal.AsBytes(samples.AsSpan()));
            }
            // The fact chunk counts the samples of each channel, where the last block is padded.
            var fact = reader.Chunks.Find("fact");
            if (fact != null)
                pcm.SetLength(Math.Min(pcm.Length, BitConverter.ToInt32(reader.Chunks.GetData(fact), 0) * 2L * format.Channels));
            return pcm.ToArray();
        }

        // An IMA ADPCM block: per channel a first sample and a step index, then each channel in turn
        // gives 4 bytes, 8 samples, low nibble first.
        private static short[] DecodeImaBlock(byte[] block, int length, int channels)
        {
            int groups = (length - 4 * channels) / (4 * channels);
            var samples = new short[(1 + 8 * groups) * channels];
            var index = new int[channels];
            for (int c = 0; c < channels; c++)
            {
                samples[c] = BitConverter.ToInt16(block, 4 * c);
                index[c] = block[4 * c + 2];
            }
            for (int i = 0; i < 8 * groups * channels; i++)
            {
                int c = i / 8 % channels;
                int sample = (1 + i / (8 * channels) * 8 + i % 8) * channels + c;
                int code = block[4 * channels + i / 2] >> (i % 2 * 4) & 15;
                int step = imaStepSizes[index[c]];
                int difference = step >> 3;
                if ((code & 4) != 0) difference += step;
                if ((code & 2) != 0) difference += step >> 1;
                if ((code & 1) != 0) difference += step >> 2;
                int previous = samples[sample - channels];
                samples[sample] = (short)Math.Clamp((code & 8) != 0 ? previous - difference : previous + difference, short.MinValue, short.MaxValue);
                index[c] = Math.Clamp(index[c] + imaIndexSteps[code & 7], 0, 88);
            }
            return samples;
        }

        // A Microsoft ADPCM block: per channel a coefficient pair's number, a delta, the second and the first
        // sample, then one 4-bit code a sample, high nibble first, channels interleaved.
        private static short[] DecodeMsBlock(byte[] block, int length, int channels, byte[] extraData)
        {
            var samples = new short[(2 + (length - 7 * channels) * 2 / channels) * channels];
            var delta = new int[channels];
            for (int c = 0; c < channels; c++)
            {
                delta[c] = BitConverter.ToInt16(block, channels + 2 * c);
                samples[channels + c] = BitConverter.ToInt16(block, 3 * channels + 2 * c);
                samples[c] = BitConverter.ToInt16(block, 5 * channels + 2 * c);
            }
            for (int i = 0; i < samples.Length - 2 * channels; i++)
            {
                int c = i % channels;
                int code = block[7 * channels + i / 2] >> (i % 2 == 0 ? 4 : 0) & 15;
                // extraData holds the samples per block and the number of pairs, then the pairs.
                int pair = 4 + 4 * block[c];
                int prediction = (samples[channels + i] * BitConverter.ToInt16(extraData, pair) + samples[i] * BitConverter.ToInt16(extraData, pair + 2)) >> 8;
                samples[2 * channels + i] = (short)Math.Clamp(prediction + ((code ^ 8) - 8) * delta[c], short.MinValue, short.MaxValue);
                delta[c] = Math.Max(16, msAdaptation[code] * delta[c] >> 8);
            }
            return samples;
        }
    }
}
