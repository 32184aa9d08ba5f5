/*
 * Converts one audio file into a 16-bit PCM WAV file and records a short report of the input and
 * output formats. With no arguments it reads a fixed MP3 and writes it out, taking only the right
 * channel if the source is stereo. With a path argument it opens the file through Media Foundation
 * and rewrites 24- or 32-bit sources to a 16-bit temporary WAV. It then resamples and changes the
 * channel count to match the optional channel and rate arguments. Every report line goes into one
 * list, which is written to Console.txt and echoed to the console at the end.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;

namespace MP3ADPCM2WAV
{
    class Program
    {
        static void Main(string[] args)
        {
            // Report lines collected during conversion; the same list feeds both Console.txt and
            // the console output at the end, so adding a line here changes both.
            List<string> strings = new List<string>();

            string inputFile = "example.mp3";
            string outputFile = "example_c.wav";
            // Set to 1 whenever a message is reported instead of producing output; it suppresses
            // the conversion step and makes the program wait for a key before exiting.
            int errorFlag = 0;
            // Set to 1 only when a 24- or 32-bit source has been rewritten to temp.wav, so the
            // later code reads that file instead of the original reader.
            int tempFlag = 0;

            if (args.Length == 0)
            {
                using (var reader = new Mp3FileReader(inputFile))
                {
                    strings.Add(" Input :");
                    strings.Add("        File :       " + inputFile);
                    strings.Add($"        Channels :   {reader.WaveFormat.Channels}");
                    strings.Add($"        SampleRate : {reader.WaveFormat.SampleRate}");
                    strings.Add($"        DataWidth :  {reader.WaveFormat.BitsPerSample} bits");
                    strings.Add(" Output :");
                    strings.Add("        File :       " + outputFile);
                    // The reported output is always one channel, because stereo input is reduced
                    // to mono below and mono input is written unchanged.
                    strings.Add($"        Channels :   {1}");
                    strings.Add($"        SampleRate : {reader.WaveFormat.SampleRate}");
                    strings.Add($"        DataWidth :  {reader.WaveFormat.BitsPerSample} bits");

                    if (reader.WaveFormat.Channels == 2) // 立体声则合并成单声道输出
                    {
                        var monoProvider = new StereoToMonoProvider16(reader);
                        // With left volume 0 and right volume 1 the mono sample is taken only from
                        // the right channel, not averaged from both.
                        monoProvider.LeftVolume = 0f;
                        monoProvider.RightVolume = 1f;
                        WaveFileWriter.CreateWaveFile(outputFile, monoProvider); // 单声道输出
                    }
                    else
                    {
                        WaveFileWriter.CreateWaveFile(outputFile, reader);  // 单声道输出
                    }

                }

            }
            else // 命令行
            {
                // Any argument after the first is ignored in this check; only the input path must
                // exist.
                if (!File.Exists(args[0])) // 命令行文件不存在
                {
                    strings.Add(" Input file not exist.");
                    strings.Add(" Press any key to continue.");
                    errorFlag = 1;
                }
                else
                {
                    string mp3Extension = ".mp3";
                    string wavExtension = ".wav";
                    string pcmExtension = ".pcm";
                    string outputSuffix = "_c.wav";

                    inputFile = args[0];

                    // The match ignores case, so "song.MP3" gives "song_c.wav": the extension's
                    // length is cut from the end and the suffix appended.
                    if (args[0].EndsWith(mp3Extension, StringComparison.CurrentCultureIgnoreCase))
                    {
                        outputFile = inputFile.Substring(0, inputFile.Length - mp3Extension.Length) + outputSuffix;
                    }
                    else if (args[0].EndsWith(wavExtension, StringComparison.CurrentCultureIgnoreCase))
                    {
                        outputFile = inputFile.Substring(0, inputFile.Length - wavExtension.Length) + outputSuffix;
                    }
                    else if (args[0].EndsWith(pcmExtension, StringComparison.CurrentCultureIgnoreCase))
                    {
                        outputFile = inputFile.Substring(0, inputFile.Length - pcmExtension.Length) + outputSuffix;
                    }
                    else // 命令行文件名后缀错误
                    {
                        strings.Add(" No support input file format.");
                        strings.Add(" Press any key to continue.");
                        errorFlag = 1;
                    }

                    // Reached with errorFlag still 0 only if one of the three extensions matched.
                    if (errorFlag == 0)
                    {
                        using (var reader = new MediaFoundationReader(inputFile))
                        {

                            strings.Add(" Input :");
                            strings.Add("        File :       " + inputFile);
                            strings.Add($"        Channels :   {reader.WaveFormat.Channels}");
                            strings.Add($"        SampleRate : {reader.WaveFormat.SampleRate}");
                            strings.Add($"        DataWidth :  {reader.WaveFormat.BitsPerSample} bits");

                            if (reader.WaveFormat.Channels > 2) // 超过2个通道则出错
                            {
                                strings.Add($" No support {reader.WaveFormat.Channels} Channels");
                                strings.Add(" Press any key to continue.");
                                errorFlag = 1;
                            }
                            else
                            {
                                WaveStream sourceStream;

                                int outputSampleRate;
                                int outputChannels;

                                // Other bit depths skip this step and go straight to the format
                                // check below.
                                if (reader.WaveFormat.BitsPerSample == 24) // 转换数据格式从24bit到16bit
                                {
                                    var sampleProvider = new NAudio.Wave.SampleProviders.Pcm24BitToSampleProvider(reader);
                                    // The target rate equals the source rate, so this stage only
                                    // carries float samples into CreateWaveFile16, which writes
                                    // them as 16-bit.
                                    var resampler = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sampleProvider, reader.WaveFormat.SampleRate);    // 转抽样率
                                    WaveFileWriter.CreateWaveFile16("temp.wav", resampler);
                                    tempFlag = 1;
                                }
                                else if (reader.WaveFormat.BitsPerSample == 32) // 转换数据格式从32bit到16bit
                                {
                                    var sampleProvider = new NAudio.Wave.SampleProviders.Pcm32BitToSampleProvider(reader);
                                    var resampler = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sampleProvider, reader.WaveFormat.SampleRate);
                                    WaveFileWriter.CreateWaveFile16("temp.wav", resampler);    // 转抽样率
                                    tempFlag = 1;
                                }

                                if (tempFlag == 1)
                                {
                                    // temp.wav is now 16-bit at the original rate and channel
                                    // count, so it can be used in place of the original reader.
                                    sourceStream = new MediaFoundationReader("temp.wav");
                                }
                                else
                                {
                                    sourceStream = reader;
                                }

                                outputSampleRate = sourceStream.WaveFormat.SampleRate;
                                outputChannels = sourceStream.WaveFormat.Channels;

                                // Convert.ToInt32 throws on text that is not a number, which ends
                                // the program before Console.txt is written.
                                if (args.Length > 1)
                                    outputChannels = Convert.ToInt32(args[1]);
                                // Only the upper bound is limited; in the branches below, any
                                // value other than 1 keeps stereo input as stereo, and any value
                                // other than 2 keeps mono input as mono.
                                if (outputChannels > 2)
                                    outputChannels = 2;

                                if (args.Length > 2)
                                    outputSampleRate = Convert.ToInt32(args[2]);
                                // The clamp applies even when no rate argument is given, so a
                                // 48000 Hz source is written at 44100 Hz, and a request for 4000
                                // becomes 6000.
                                if (outputSampleRate < 6000)
                                    outputSampleRate = 6000;
                                else if (outputSampleRate > 44100)
                                    outputSampleRate = 44100;

                                strings.Add(" Output :");
                                strings.Add("        File :       " + outputFile);
                                strings.Add($"        Channels :   {outputChannels}");
                                strings.Add($"        SampleRate : {outputSampleRate}");
                                strings.Add($"        DataWidth :  {16} bits");

                                // Conversion is needed if any of bit depth, rate or channel count
                                // differs; otherwise the source is copied straight to the output.
                                if (sourceStream.WaveFormat.BitsPerSample != 16 || outputSampleRate != sourceStream.WaveFormat.SampleRate || sourceStream.WaveFormat.Channels != outputChannels)
                                {
                                    if (sourceStream.WaveFormat.Channels >= 2) // 输入是立体声
                                    {
                                        // The resampling stage keeps two channels; a
                                        // stereo-to-mono reduction, if requested, happens
                                        // afterwards.
                                        WaveFormat outputFormat = new WaveFormat(outputSampleRate, 16, 2);

                                        using (WaveFormatConversionStream conversionStream = new WaveFormatConversionStream(outputFormat, sourceStream))
                                        {
                                            if (outputChannels == 1) // 立体|单声
                                            {
                                                // As in the no-argument path, only the right channel
                                                // reaches the mono output.
                                                var monoProvider = new StereoToMonoProvider16(conversionStream);
                                                monoProvider.LeftVolume = 0f;
                                                monoProvider.RightVolume = 1f;
                                                WaveFileWriter.CreateWaveFile(outputFile, monoProvider); // 单声道输出
                                            }
                                            else   // 立体声
                                            {
                                                WaveFileWriter.CreateWaveFile(outputFile, conversionStream);
                                            }
                                        }
                                    }
                                    else // 输入是单声道
                                    {
                                        // Mono input is first resampled as mono, then widened if
                                        // two channels were requested.
                                        WaveFormat outputFormat = new WaveFormat(outputSampleRate, 16, 1);

                                        using (WaveFormatConversionStream conversionStream = new WaveFormatConversionStream(outputFormat, sourceStream))
                                        {
                                            if (outputChannels == 2) // 单声|立体
                                            {
                                                // Both volumes at 1 copy the single channel
                                                // unchanged into left and right.
                                                var stereoProvider = new MonoToStereoProvider16(conversionStream);
                                                stereoProvider.LeftVolume = 1f;
                                                stereoProvider.RightVolume = 1f;
                                                WaveFileWriter.CreateWaveFile(outputFile, stereoProvider); // 立体声输出
                                            }
                                            else   // 单声道
                                            {
                                                WaveFileWriter.CreateWaveFile(outputFile, conversionStream);
                                            }
                                        }
                                    }


                                }
                                else
                                {
                                    WaveFileWriter.CreateWaveFile(outputFile, sourceStream);
                                }

                            }
                        }
                    }
                }
            }


            // The false argument overwrites any earlier Console.txt instead of appending; each
            // line ends with CRLF.
            var file = new StreamWriter("Console.txt", false);
            foreach (string line in strings)
            {
                file.Write(line);
                file.Write("\r\n");
            }
            file.Close();

            foreach (string line in strings)
            {
                Console.WriteLine(line);
            }
            // The pause happens only on a reported error, so a successful run exits without
            // waiting.
            if (errorFlag == 1)
            {
                Console.ReadKey();
            }


        }
    }
}
