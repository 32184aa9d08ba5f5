// Stand-in for NAudio's Mp3FileReader, whose MP3 decoder needs Windows' ACM:
// NLayer's MpegFile decodes the file, handed on here as 16-bit PCM at the file's own rate and channels.
using NLayer;

namespace NAudio.Wave
{
    public class Mp3FileReader : WaveStream
    {
        private readonly MpegFile mpegFile;
        private readonly WaveFormat waveFormat;

        public Mp3FileReader(string mp3FileName)
        {
            mpegFile = new MpegFile(mp3FileName);
            waveFormat = new WaveFormat(mpegFile.SampleRate, 16, mpegFile.Channels);
        }

        public override WaveFormat WaveFormat => waveFormat;

        // MpegFile counts in bytes of 32-bit float samples, twice those of 16-bit ones.
        public override long Length => mpegFile.Length / 2;

        public override long Position
        {
            get => mpegFile.Position / 2;
            set => mpegFile.Position = value * 2;
        }

        public override int Read(byte[] buffer, int offset, int count) => mpegFile.ReadSamplesInt16(buffer, offset, count / 2 * 4);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mpegFile.Dispose();
            base.Dispose(disposing);
        }
    }
}
