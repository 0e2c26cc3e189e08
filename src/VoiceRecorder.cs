using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenvetor
{
    /// <summary>
    /// Microphone recorder for the member's own affirmations (WinMM waveIn, 4 buffers + feeder
    /// thread). Records 44.1 kHz 16-bit mono PCM, which VoicePlayer plays back unchanged, and
    /// saves it as a plain WAV file. One instance is reused for every recording.
    /// </summary>
    public class VoiceRecorder
    {
        // ===== WinMM wave input P/Invoke (the structs are VoicePlayer's) =====
        [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
        private static extern int waveInOpen(out IntPtr hWaveIn, IntPtr uDeviceID, ref VoicePlayer.WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);

        [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
        private static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);

        [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
        private static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);

        [DllImport("winmm.dll", EntryPoint = "waveInStart")]
        private static extern int waveInStart(IntPtr h);

        [DllImport("winmm.dll", EntryPoint = "waveInReset")]
        private static extern int waveInReset(IntPtr h);

        [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
        private static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);

        [DllImport("winmm.dll", EntryPoint = "waveInClose")]
        private static extern int waveInClose(IntPtr h);

        // ===== Format constants =====
        private const int SampleRate = 44100;
        private const int BufferFrames = 4410; // 100ms
        private const int BufferCount = 4;
        private const double MinSeconds = 0.5; // anything shorter is a slip of the button
        private const int CALLBACK_EVENT = 0x00050000;
        private const int WHDR_DONE = 1;

        // ===== Recorder state =====
        private IntPtr _dev = IntPtr.Zero;
        private readonly object _gate = new object();
        private Thread _feeder;
        private AutoResetEvent _wakeup;
        private MemoryStream _pcm;
        private int _next; // the buffer the device fills next: they are queued and come back in turn

        private byte[][] _bufs;
        private GCHandle[] _pins;
        private IntPtr[] _hdrs;

        /// <summary>True between a successful Start and the next Stop.</summary>
        public bool IsRecording
        {
            get { lock (_gate) return _dev != IntPtr.Zero; }
        }

        /// <summary>Opens the default microphone and starts recording; err is "" on success.</summary>
        public bool Start(out string err)
        {
            err = "";
            lock (_gate)
            {
                if (_dev != IntPtr.Zero) return true; // already recording
                var fmt = new VoicePlayer.WAVEFORMATEX
                {
                    wFormatTag = 1, nChannels = 1, nSamplesPerSec = SampleRate,
                    wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = SampleRate * 2, cbSize = 0
                };
                _wakeup = new AutoResetEvent(false);
                int r = waveInOpen(out _dev, new IntPtr(-1), ref fmt, _wakeup.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
                if (r != 0)
                {
                    _dev = IntPtr.Zero;
                    _wakeup.Close(); _wakeup = null;
                    err = "No microphone could be opened. Check that one is connected and that apps may use it.";
                    return false;
                }
                _pcm = new MemoryStream();
                _next = 0;
                int whdrSz = Marshal.SizeOf(typeof(VoicePlayer.WAVEHDR));
                _bufs = new byte[BufferCount][];
                _pins = new GCHandle[BufferCount];
                _hdrs = new IntPtr[BufferCount];
                for (int k = 0; k < BufferCount; k++)
                {
                    _bufs[k] = new byte[BufferFrames * 2];
                    _pins[k] = GCHandle.Alloc(_bufs[k], GCHandleType.Pinned);
                    var hdr = new VoicePlayer.WAVEHDR { lpData = _pins[k].AddrOfPinnedObject(), dwBufferLength = BufferFrames * 2 };
                    _hdrs[k] = Marshal.AllocHGlobal(whdrSz);
                    Marshal.StructureToPtr(hdr, _hdrs[k], false);
                    waveInPrepareHeader(_dev, _hdrs[k], whdrSz);
                    waveInAddBuffer(_dev, _hdrs[k], whdrSz);
                }
                waveInStart(_dev);
                _feeder = new Thread(FeedLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
                _feeder.Start();
                return true;
            }
        }

        /// <summary>
        /// Stops recording and writes what was heard to path as a WAV file. Returns false, writing
        /// nothing, when nothing is recording or the take is too short to keep.
        /// </summary>
        public bool Stop(string path, out double secs)
        {
            secs = 0;
            byte[] pcm;
            Thread feeder;
            lock (_gate)
            {
                if (_dev == IntPtr.Zero) return false;
                int whdrSz = Marshal.SizeOf(typeof(VoicePlayer.WAVEHDR));
                waveInReset(_dev); // hands every buffer back, marked done
                for (int n = 0; n < BufferCount; n++) Collect((_next + n) % BufferCount);
                for (int k = 0; k < BufferCount; k++)
                {
                    waveInUnprepareHeader(_dev, _hdrs[k], whdrSz);
                    Marshal.FreeHGlobal(_hdrs[k]);
                    _hdrs[k] = IntPtr.Zero;
                    _pins[k].Free();
                }
                waveInClose(_dev);
                _dev = IntPtr.Zero;
                pcm = _pcm.ToArray();
                _pcm = null;
                feeder = _feeder;
                _feeder = null;
            }
            feeder.Join();
            _wakeup.Close();
            _wakeup = null;
            secs = pcm.Length / 2.0 / SampleRate;
            if (secs < MinSeconds) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WriteWav(path, pcm);
            return true;
        }

        private void FeedLoop()
        {
            int whdrSz = Marshal.SizeOf(typeof(VoicePlayer.WAVEHDR));
            // Stop closes the device and then waits for this thread, so a closed device ends it.
            while (true)
            {
                _wakeup.WaitOne(200);
                lock (_gate)
                {
                    if (_dev == IntPtr.Zero) break;
                    for (int n = 0; n < BufferCount && Collect(_next); n++)
                    {
                        waveInAddBuffer(_dev, _hdrs[_next], whdrSz);
                        _next = (_next + 1) % BufferCount;
                    }
                }
            }
        }

        /// <summary>Keeps a finished buffer's samples and clears its done flag.</summary>
        private bool Collect(int k)
        {
            var hdr = (VoicePlayer.WAVEHDR)Marshal.PtrToStructure(_hdrs[k], typeof(VoicePlayer.WAVEHDR));
            if ((hdr.dwFlags & WHDR_DONE) == 0) return false;
            _pcm.Write(_bufs[k], 0, Math.Min(hdr.dwBytesRecorded, _bufs[k].Length));
            hdr.dwFlags &= ~WHDR_DONE;
            hdr.dwBytesRecorded = 0;
            Marshal.StructureToPtr(hdr, _hdrs[k], false);
            return true;
        }

        /// <summary>Writes 44.1 kHz 16-bit mono PCM as a plain RIFF/WAVE file.</summary>
        private static void WriteWav(string path, byte[] pcm)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + pcm.Length);
                w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16);
                w.Write((short)1); w.Write((short)1); w.Write(SampleRate); w.Write(SampleRate * 2);
                w.Write((short)2); w.Write((short)16);
                w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(pcm.Length);
                w.Write(pcm);
            }
        }
    }
}
