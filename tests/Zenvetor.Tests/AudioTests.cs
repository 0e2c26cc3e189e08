/*
 * Drives the audio players and the recorder end to end, checking what reaches the output WAV or
 * what is read from the input WAV. Each test points the output at its own file in a per-instance
 * temporary folder through environment variables, and Dispose clears those variables again.
 * Assertions inspect the captured interleaved PCM: tone frequency from rising zero crossings,
 * loudness from RMS over a time window, and file length to tell whether a device is still writing.
 * Timing relies on sleeps and SpinWait deadlines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Zenvetor.Tests
{
    // Sound, voice and recording on the stand-in audio device (stubs/winmm.c): what the players
    // write is captured through ZENVETOR_WAVEOUT_FILE, what the recorder hears comes from
    // ZENVETOR_WAVEIN_FILE.
    public class AudioTests : IDisposable
    {
        const int Rate = 44100;
        /// <summary>
        /// A unique folder per test class instance, so that parallel or repeated runs do not share
        /// files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "zenvetor-audio-" + Guid.NewGuid().ToString("N"));

        public AudioTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            // Cleared so that a later test does not inherit this test's capture or microphone
            // setup.
            foreach (var v in new[] { "ZENVETOR_WAVEOUT_FILE", "ZENVETOR_WAVEIN_FILE", "ZENVETOR_WAVEIN_NODEVICE" })
                Environment.SetEnvironmentVariable(v, null);
        }

        /// <summary>
        /// Sets where the output device writes and returns that path for reading it back.
        /// </summary>
        string Capture(string name)
        {
            string path = Path.Combine(_dir, name);
            Environment.SetEnvironmentVariable("ZENVETOR_WAVEOUT_FILE", path);
            return path;
        }

        [Fact]
        public void BinauralPutsTheCarrierLeftAndTheCarrierPlusBeatRightAndEndsItsSessionOnce()
        {
            // soundTimer is in minutes, so 2/60 gives a 2-second session once it is multiplied by
            // 60 below.
            var s = new Settings { plan = "free", soundPreset = "theta", soundTimer = 2.0 / 60 };
            double beat, carrier;
            s.ResolveSound(out beat, out carrier); // as Program.ApplySound asks for them
            string wav = Capture("binaural.wav");
            var player = new BinauralPlayer();
            int ended = 0;
            player.SessionEnded += delegate { Interlocked.Increment(ref ended); };
            player.Start(beat, carrier, 80, (int)(s.soundTimer * 60));

            // Waits up to 6 s for the 2-second session to end.
            Assert.True(SpinWait.SpinUntil(() => ended > 0, 6000));
            // The extra 400 ms checks that SessionEnded is not raised a second time.
            Thread.Sleep(400);
            Assert.Equal(1, ended);
            short[] pcm = ReadPcm(wav, 2);
            // Between 0.2 and 1.2 s, the left channel should count about 240 rising zero crossings
            // per second.
            Assert.InRange(Frequency(pcm, 2, 0, 0.2, 1.2), 238, 242);   // without Plus: alpha, 240 Hz
            Assert.InRange(Frequency(pcm, 2, 1, 0.2, 1.2), 248, 252);   // + the 10 Hz beat

            // The same player again: an unlimited session after the timed one is heard past its
            // first 400 ms, and one started over it closes its device at once.
            string open = Capture("open.wav");
            player.Start(beat, carrier, 80, 0);
            Thread.Sleep(1000);
            // The capture path changes before the restart, so the old file stops growing only if
            // its device was closed.
            Capture("replaced.wav");
            player.Start(beat, carrier, 80, 0);
            // A length that does not change over 300 ms shows that nothing is writing to the old
            // file any more.
            long length = new FileInfo(open).Length;
            Thread.Sleep(300);
            Assert.Equal(length, new FileInfo(open).Length);
            // Loud audio between 0.6 and 0.9 s shows that the unlimited session ran past 400 ms.
            Assert.True(Rms(ReadPcm(open, 2), 2, 0, 0.6, 0.9) > 1000);
            // A timed session after a faded stop is heard, and its end is raised again.
            player.Stop(300);
            Thread.Sleep(800);
            string again = Capture("again.wav");
            player.Start(beat, carrier, 80, 1);
            Assert.True(SpinWait.SpinUntil(() => ended == 2, 4000));
            Assert.True(Rms(ReadPcm(again, 2), 2, 0, 0.2, 0.5) > 1000);
        }

        [Fact]
        public void SoundAndVoiceStopsFadeToSilenceBeforeTheDeviceCloses()
        {
            string wav = Capture("stop.wav");
            var player = new BinauralPlayer();
            int ended = 0;
            player.SessionEnded += delegate { Interlocked.Increment(ref ended); };
            player.Start(240, 10, 80, 0);
            // Lets the tone play long enough for the 0.3–0.6 s reference window in
            // AssertEndsInSilence.
            Thread.Sleep(700);
            player.Stop(400);   // as Program.StopSound(400)
            Thread.Sleep(1200);
            long length = new FileInfo(wav).Length;
            Thread.Sleep(300);
            // The file stops growing after the fade, and the stop did not raise SessionEnded.
            Assert.Equal(length, new FileInfo(wav).Length);   // the device is closed
            Assert.Equal(0, ended);
            AssertEndsInSilence(ReadPcm(wav, 2));

            string voice = Capture("voice-stop.wav");
            var clips = new VoicePlayer();
            // A 3-second 300 Hz clip with no gap, at volume 100 and looping, stopped after 900 ms.
            clips.Start(new List<string> { WriteTone("long.wav", 300, 3) }, false, 0, 100, true);
            Thread.Sleep(900);
            clips.Stop(200);    // as Program.StopVoice(200)
            // The faded stop closes the device by itself, which turns IsPlaying false.
            Assert.True(SpinWait.SpinUntil(() => !clips.IsPlaying, 3000));
            AssertEndsInSilence(ReadPcm(voice, 2));
        }

        /// <summary>
        /// Passes when the last 10 ms has less than a tenth of the RMS heard between 0.3 and 0.6 s.
        /// </summary>
        static void AssertEndsInSilence(short[] pcm)
        {
            double end = pcm.Length / 2.0 / Rate;
            Assert.True(Rms(pcm, 2, 0, end - 0.01, end) < 0.1 * Rms(pcm, 2, 0, 0.3, 0.6));
        }

        [Fact]
        public void BilateralPansFromTheLeftEarToTheRightAtThePresetsRate()
        {
            var s = new Settings { bilateralPreset = "sway", bilateralSound = "tone" };
            double pulseHz; bool mono;
            s.ResolveBilateral(out pulseHz, out mono);
            string wav = Capture("bilateral.wav");
            var player = new BinauralPlayer();
            player.StartBilateral(pulseHz, mono, 80, 0);
            Thread.Sleep(1600);
            player.Stop(0);

            short[] pcm = ReadPcm(wav, 2);
            // At 0.85 Hz, half a cycle is about 0.588 s, where the sound should be fully in the
            // right ear; at 2 * half it is back on the left.
            double half = 1 / (2 * 0.85);  // sway: 0.85 Hz, left to right in half a cycle
            // Just after the start the left channel should be at least five times louder than the
            // right.
            Assert.True(Rms(pcm, 2, 0, 0.1, 0.12) > 5 * Rms(pcm, 2, 1, 0.1, 0.12));
            Assert.True(Rms(pcm, 2, 1, half - 0.01, half + 0.01) > 10 * Rms(pcm, 2, 0, half - 0.01, half + 0.01));
            Assert.True(Rms(pcm, 2, 0, 2 * half - 0.01, 2 * half + 0.01) > 10 * Rms(pcm, 2, 1, 2 * half - 0.01, 2 * half + 0.01));
        }

        [Fact]
        public void VoicePlaysTheClipsInOrderPassesOverABadFileAndFinishesAPreview()
        {
            // 0.5 s at 300 Hz, then 0.75 s at 600 Hz, with the bad file between them.
            string low = WriteTone("low.wav", 300, 0.5), high = WriteTone("high.wav", 600, 0.75);
            string bad = Path.Combine(_dir, "bad.wav");
            // Passes the RIFF check but holds no usable chunks, so LoadWavMono returns null for
            // it.
            File.WriteAllText(bad, "RIFF but not really a wave file at all, just text");
            string wav = Capture("voice.wav");
            var player = new VoicePlayer();
            int finished = 0;
            player.Finished += delegate { Interlocked.Increment(ref finished); };
            // Gap 0, volume 100 and no loop, so the queue should end by itself and raise Finished.
            player.Start(new List<string> { low, bad, high }, false, 0, 100, false);

            Assert.True(SpinWait.SpinUntil(() => finished > 0, 6000));
            Assert.False(player.IsPlaying);
            short[] pcm = ReadPcm(wav, 2);
            // The low tone fills the first 0.5 s; the high tone starts at 0.5 s, after the bad
            // file's turn produces no sound.
            Assert.InRange(Frequency(pcm, 2, 0, 0.1, 0.4), 295, 305);
            Assert.InRange(Frequency(pcm, 2, 0, 0.6, 1.1), 595, 605);
            // The last clip is heard to its end (0.5 s, then 0.75 s), and the bad file's turn
            // counts, so nothing plays after it.
            int last = pcm.Length - 2;
            while (last > 0 && Math.Abs((int)pcm[last]) < 50) last -= 2;
            // The last sample above 50 should fall near 1.25 s, where the edge fade has not yet
            // brought the tail under the threshold.
            Assert.InRange(last / 2.0 / Rate, 1.23, 1.26);

            // A preview of an unreadable file ends as well.
            var preview = new VoicePlayer();
            int done = 0;
            preview.Finished += delegate { Interlocked.Increment(ref done); };
            // One bad file that does not loop: its failed turn counts, so the end fade runs and
            // Finished is raised.
            preview.Start(new List<string> { bad }, false, 0, 100, false);
            Assert.True(SpinWait.SpinUntil(() => done > 0, 3000));
        }

        [Fact]
        public void ARecordingIsSavedAsAWaveThatPlaysBackSampleForSample()
        {
            // The fixed seed makes the microphone input the same on every run.
            var rng = new Random(7);
            var heard = new short[Rate * 3];
            for (int i = 0; i < heard.Length; i++) heard[i] = (short)rng.Next(-20000, 20000);
            // The recorder reads its input samples from this file.
            Environment.SetEnvironmentVariable("ZENVETOR_WAVEIN_FILE", WriteWav("mic.wav", heard));
            var rec = new VoiceRecorder();
            string err;
            Assert.True(rec.Start(out err));
            Assert.Equal("", err);
            Assert.True(rec.IsRecording);
            Thread.Sleep(1200);
            string saved = Path.Combine(_dir, "voice", "take.wav");
            double secs;
            Assert.True(rec.Stop(saved, out secs));
            Assert.False(rec.IsRecording);
            // About 1.2 s of recording; the range allows for the 100 ms buffers and for timing.
            Assert.InRange(secs, 1.0, 1.6);

            short[] back = VoicePlayer.LoadWavMono(saved);
            // The saved file holds exactly the reported length at 44.1 kHz.
            Assert.Equal((int)Math.Round(secs * Rate), back.Length);
            // The samples are compared one by one, and Assert runs only on a mismatch, so a
            // failure reports the first wrong sample.
            for (int i = 0; i < back.Length; i++)
                if (back[i] != heard[i]) Assert.Equal(heard[i], back[i]);

            // The same recorder again, stopped at once: too short to keep, nothing written.
            Assert.True(rec.Start(out err));
            string tooShort = Path.Combine(_dir, "short.wav");
            // An immediate stop is under 0.5 s, so Stop returns false and writes no file.
            Assert.False(rec.Stop(tooShort, out secs));
            Assert.False(File.Exists(tooShort));
        }

        [Fact]
        public void RecordingWithoutADeviceSaysWhy()
        {
            // Makes opening the microphone fail, so Start should return false with a message.
            Environment.SetEnvironmentVariable("ZENVETOR_WAVEIN_NODEVICE", "1");
            var rec = new VoiceRecorder();
            string err;
            Assert.False(rec.Start(out err));
            Assert.Contains("microphone", err);
            Assert.False(rec.IsRecording);
        }

        // ---- helpers: WAV files in and out, and what a channel holds ----

        string WriteTone(string name, double hz, double seconds)
        {
            var pcm = new short[(int)(seconds * Rate)];
            // A sine wave with an amplitude of 12000.
            for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(12000 * Math.Sin(2 * Math.PI * hz * i / Rate));
            return WriteWav(name, pcm);
        }

        /// <summary>
        /// Writes a mono 16-bit 44.1 kHz WAV with a 44-byte header.
        /// </summary>
        string WriteWav(string name, short[] mono)
        {
            string path = Path.Combine(_dir, name);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + mono.Length * 2);
                w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
                w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2);
                w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(mono.Length * 2);
                foreach (short v in mono) w.Write(v);
            }
            return path;
        }

        // The interleaved samples of a 16-bit WAV file whose data chunk follows a 16-byte fmt.
        static short[] ReadPcm(string path, int channels)
        {
            // Assumes a 44-byte header; the channel count is the 16-bit value at byte 22.
            byte[] b = File.ReadAllBytes(path);
            Assert.Equal(channels, BitConverter.ToInt16(b, 22));
            var pcm = new short[(b.Length - 44) / 2];
            Buffer.BlockCopy(b, 44, pcm, 0, pcm.Length * 2);
            return pcm;
        }

        /// <summary>
        /// Counts rising zero crossings on one channel between two times and divides by the span,
        /// giving a frequency in Hz.
        /// </summary>
        static double Frequency(short[] pcm, int channels, int ch, double from, double to)
        {
            int a = (int)(from * Rate), z = (int)(to * Rate), rising = 0;
            for (int i = a + 1; i < z; i++)
                if (pcm[(i - 1) * channels + ch] < 0 && pcm[i * channels + ch] >= 0) rising++;
            return rising / (to - from);
        }

        /// <summary>
        /// The root mean square of one channel's samples between two times, in seconds.
        /// </summary>
        static double Rms(short[] pcm, int channels, int ch, double from, double to)
        {
            int a = (int)(from * Rate), z = (int)(to * Rate);
            double sum = 0;
            for (int i = a; i < z; i++) sum += (double)pcm[i * channels + ch] * pcm[i * channels + ch];
            return Math.Sqrt(sum / (z - a));
        }
    }
}
