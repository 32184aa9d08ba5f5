// Stand-in for NAudio's WaveFormatConversionStream, which needs Windows' ACM: it turns 8- or 16-bit PCM
// into 16-bit PCM at the target's sample rate, with the source's channels, handing the rate change on to
// NAudio.Core's WdlResamplingSampleProvider.
using NAudio.Wave.SampleProviders;
using System;

namespace NAudio.Wave
{
    public class WaveFormatConversionStream : WaveStream
    {
        private readonly WaveStream sourceStream;
        private readonly IWaveProvider conversion;
        private readonly WaveFormat waveFormat;
        private long position;

        public WaveFormatConversionStream(WaveFormat targetFormat, WaveStream sourceStream)
        {
            this.sourceStream = sourceStream;
            waveFormat = new WaveFormat(targetFormat.SampleRate, 16, sourceStream.WaveFormat.Channels);
            conversion = new WdlResamplingSampleProvider(sourceStream.ToSampleProvider(), targetFormat.SampleRate).ToWaveProvider16();
        }

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => sourceStream.Length * waveFormat.AverageBytesPerSecond / sourceStream.WaveFormat.AverageBytesPerSecond;

        public override long Position
        {
            get => position;
            // Seeking throws here, while NAudio's class moves the source to the new position.
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = conversion.Read(buffer.AsSpan(offset, count));
            position += read;
            return read;
        }
    }
}
