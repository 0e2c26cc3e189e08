/*
 * Plays a queue of WAV files through a stereo 16-bit 44.1 kHz waveOut device. Start filters the
 * list, opens the device with an event callback, and queues four pinned buffers, each filled by
 * Fill. A background feeder thread wakes on that event and refills every buffer the device hands
 * back. Fill renders frame by frame: it eases the level toward the target, applies any stop fade,
 * inserts the gap between clips and calls Advance for the next file, which LoadWavMono decodes and
 * resamples. Once a stop fade reaches zero and all buffers are back, the feeder closes the device
 * and raises Finished. All shared state is guarded by _gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenvetor
{
    /// <summary>
    /// Plays WAV files one after another (WinMM waveOut, 4 buffers and a feeder thread).
    /// </summary>
    public class VoicePlayer
    {
        // ===== WinMM wave output P/Invoke =====
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct WAVEFORMATEX
        {
            /// <summary>
            /// Field order and Pack = 1 match the native WAVEFORMATEX that waveOutOpen and
            /// waveInOpen read; cbSize 0 means no extra format bytes follow.
            /// </summary>
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WAVEHDR
        {
            /// <summary>
            /// Mirrors the native WAVEHDR. Each copy lives in unmanaged memory (_hdrs), so the
            /// device and the feeder read and update the same dwFlags.
            /// </summary>
            public IntPtr lpData;
            public int dwBufferLength;
            public int dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags;
            public int dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        [DllImport("winmm.dll", EntryPoint = "waveOutOpen")]
        private static extern int waveOutOpen(out IntPtr hWaveOut, IntPtr uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);

        [DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader")]
        private static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);

        [DllImport("winmm.dll", EntryPoint = "waveOutWrite")]
        private static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);

        [DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader")]
        private static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);

        [DllImport("winmm.dll", EntryPoint = "waveOutReset")]
        private static extern int waveOutReset(IntPtr h);

        [DllImport("winmm.dll", EntryPoint = "waveOutClose")]
        private static extern int waveOutClose(IntPtr h);

        // ===== Format constants =====
        private const int SampleRate = 44100;
        /// <summary>
        /// With four buffers, about 400 ms is queued, so a level or stop change is heard up to that
        /// much later.
        /// </summary>
        private const int BufferFrames = 4410; // 100ms
        private const int BufferCount = 4;
        /// <summary>
        /// The amplitude at volume 100, which leaves headroom below full scale.
        /// </summary>
        private const double MaxAmp = 0.9;
        private const int EdgeFadeFrames = 220; // a 5.0 ms linear fade at each end of a clip
        /// <summary>
        /// With this flag, dwCallback is an event handle that is signalled when the device returns
        /// a buffer.
        /// </summary>
        private const int CALLBACK_EVENT = 0x00050000;
        /// <summary>
        /// The device sets this bit in dwFlags when it has finished with a buffer.
        /// </summary>
        private const int WHDR_DONE = 1;

        // ===== Player state =====
        private IntPtr _dev = IntPtr.Zero;
        /// <summary>
        /// Guards every field below against the caller's threads and the feeder running at the same
        /// time.
        /// </summary>
        private readonly object _gate = new object();
        private Thread _feeder;
        private AutoResetEvent _wakeup;
        /// <summary>
        /// Volatile so that the feeder's loop condition sees Close without taking the lock.
        /// </summary>
        private volatile bool _closing;
        private List<string> _files = new List<string>();
        private bool _loop = true;
        private bool _shuffle;
        private readonly Random _rng = new Random();
        /// <summary>
        /// _idx is the file now playing; _last lets shuffle avoid picking the same file twice in a
        /// row.
        /// </summary>
        private int _idx = -1;
        private int _last = -1;
        /// <summary>
        /// Counts turns, failed loads included, so a non-looping queue knows when every file has
        /// had its turn.
        /// </summary>
        private int _played;
        private bool _endedFired;
        private int _gapFrames;
        /// <summary>
        /// _amp eases toward _targetAmp in Fill, so volume changes and the start glide rather than
        /// jump.
        /// </summary>
        private double _targetAmp;
        private double _amp;
        /// <summary>
        /// -1 means no stop fade, a positive value is the number of frames left to fade, and 0
        /// means the fade is done and the device is waiting to close.
        /// </summary>
        private long _stopFadeLeft = -1;
        private long _stopFadeTotal;
        private short[] _clip;
        private int _clipPos;
        /// <summary>
        /// Frames of silence still owed before the next clip.
        /// </summary>
        private int _gapLeft;
        /// <summary>
        /// Load failures in a row; Advance pauses once it equals the file count.
        /// </summary>
        private int _consecutiveFailures;

        /// <summary>
        /// The buffers, their pins and their header pointers share the index k.
        /// </summary>
        private byte[][] _bufs;
        private GCHandle[] _pins;
        private IntPtr[] _hdrs;

        /// <summary>Raised once when the queue has played out (moving to the UI thread is the handler's job).</summary>
        public event Action Finished;

        /// <summary>Whether it is playing.</summary>
        public bool IsPlaying
        {
            get
            {
                // Stays true during a stop fade and turns false only once Close has run.
                lock (_gate) return _dev != IntPtr.Zero;
            }
        }

        /// <summary>Starts playback (when already playing, keeps the device and replaces the queue).</summary>
        public void Start(IList<string> files, bool shuffle, double gapSeconds, double volume0to100, bool loop)
        {
            lock (_gate)
            {
                _files = new List<string>();
                foreach (var f in files)
                    if (!string.IsNullOrEmpty(f) && File.Exists(f)) _files.Add(f);
                // An empty or unusable list closes any open device, and Finished is not raised.
                if (_files.Count == 0) { Close(); return; }
                _shuffle = shuffle;
                _loop = loop;
                _played = 0;
                _endedFired = false;
                // Clamped to 0–120 s. For example, 1.5 s gives 66150 frames.
                _gapFrames = (int)(Math.Max(0.0, Math.Min(120.0, gapSeconds)) * SampleRate);
                _targetAmp = VolToAmp(volume0to100);
                // With _idx at -1, sequential order starts at file 0.
                _idx = -1; _last = -1;
                _clip = null; _clipPos = 0; _gapLeft = 0;
                _consecutiveFailures = 0;
                _stopFadeLeft = -1;
                // An open device keeps its feeder and its current level. Buffers that are already
                // queued still play the old audio, up to about 400 ms of it.
                if (_dev != IntPtr.Zero) return; // keep playing on the open device
                // A fresh device starts silent and fades in as _amp rises toward the target.
                _amp = 0;
                _closing = false;
                // Format tag 1 is PCM; each stereo 16-bit frame is 4 bytes.
                var fmt = new WAVEFORMATEX
                {
                    wFormatTag = 1, nChannels = 2, nSamplesPerSec = SampleRate,
                    wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = SampleRate * 4, cbSize = 0
                };
                _wakeup = new AutoResetEvent(false);
                // Device -1 is WAVE_MAPPER, which picks the default output. On failure the method
                // returns silently and IsPlaying stays false.
                int r = waveOutOpen(out _dev, new IntPtr(-1), ref fmt, _wakeup.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
                if (r != 0) { _dev = IntPtr.Zero; _wakeup.Close(); _wakeup = null; return; }
                int whdrSz = Marshal.SizeOf(typeof(WAVEHDR));
                _bufs = new byte[BufferCount][];
                _pins = new GCHandle[BufferCount];
                _hdrs = new IntPtr[BufferCount];
                for (int k = 0; k < BufferCount; k++)
                {
                    _bufs[k] = new byte[BufferFrames * 4];
                    // Pinned because the device reads the array asynchronously, so the GC must not
                    // move it.
                    _pins[k] = GCHandle.Alloc(_bufs[k], GCHandleType.Pinned);
                    var hdr = new WAVEHDR { lpData = _pins[k].AddrOfPinnedObject(), dwBufferLength = BufferFrames * 4 };
                    _hdrs[k] = Marshal.AllocHGlobal(whdrSz);
                    Marshal.StructureToPtr(hdr, _hdrs[k], false);
                    waveOutPrepareHeader(_dev, _hdrs[k], whdrSz);
                    // Each buffer is filled before it is written. The first Fill calls Advance,
                    // which loads the first clip.
                    Fill(_bufs[k]);
                    waveOutWrite(_dev, _hdrs[k], whdrSz);
                }
                _feeder = new Thread(FeedLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
                // A feeder that finds a different _wakeup knows that a later Start owns the device
                // and exits.
                _feeder.Start(_wakeup); // the feeder waits on its own session's event
            }
        }

        /// <summary>Sets the volume (0-100) at once; the level follows it smoothly.</summary>
        public void SetVolume(double volume0to100) { _targetAmp = VolToAmp(volume0to100); }

        /// <summary>Stops playback. With fadeMs > 0 the device closes after a linear fade.</summary>
        public void Stop(int fadeMs)
        {
            lock (_gate)
            {
                // Does nothing when the device is not open.
                if (_dev == IntPtr.Zero) return;
                if (fadeMs <= 0) { Close(); return; }
                // For example, 400 ms gives 17640 frames. When the fade ends, the feeder closes
                // the device and raises Finished, unlike the immediate close for fadeMs <= 0.
                _stopFadeTotal = (long)(fadeMs) * SampleRate / 1000;
                _stopFadeLeft = _stopFadeTotal;
            }
        }

        /// <summary>
        /// Maps 0–100 through an exponent of 1.3. For example, 50 gives 0.5^1.3 ≈ 0.406, times 0.9
        /// ≈ 0.366, and 100 gives 0.9.
        /// </summary>
        private static double VolToAmp(double v)
        {
            v = Math.Max(0.0, Math.Min(100.0, v)) / 100.0;
            return Math.Pow(v, 1.3) * MaxAmp;
        }

        private void FeedLoop(object wakeup)
        {
            int whdrSz = Marshal.SizeOf(typeof(WAVEHDR));
            while (!_closing)
            {
                // The 200 ms timeout makes the loop re-check its state even if no event arrives. A
                // disposed event means Close ran.
                try { ((AutoResetEvent)wakeup).WaitOne(200); } catch (ObjectDisposedException) { break; } // closed by Close
                lock (_gate)
                {
                    if (_closing || _dev == IntPtr.Zero || wakeup != _wakeup) break; // a newer session has its own feeder
                    // The stop fade is finished, so every buffer written since then holds silence.
                    if (_stopFadeLeft == 0)
                    {
                        // Closed only once every queued buffer has come back done, so the end is heard.
                        bool queued = false;
                        for (int k = 0; k < BufferCount; k++)
                            queued |= (((WAVEHDR)Marshal.PtrToStructure(_hdrs[k], typeof(WAVEHDR))).dwFlags & WHDR_DONE) == 0;
                        // Waits for the next event, because closing now would cut off audio that
                        // is still queued.
                        if (queued) continue;
                        Close(); FireFinished(); break;
                    }
                    for (int k = 0; k < BufferCount; k++)
                    {
                        var hdr = (WAVEHDR)Marshal.PtrToStructure(_hdrs[k], typeof(WAVEHDR));
                        if ((hdr.dwFlags & WHDR_DONE) != 0)
                        {
                            Fill(_bufs[k]);
                            // The done bit is cleared before requeuing, so this buffer is not
                            // refilled again before the device returns it.
                            hdr.dwFlags &= ~WHDR_DONE;
                            Marshal.StructureToPtr(hdr, _hdrs[k], false);
                            waveOutWrite(_dev, _hdrs[k], whdrSz);
                            // Guards against the device having been closed while this pass was
                            // running.
                            if (_dev == IntPtr.Zero) return;
                        }
                    }
                }
            }
        }

        private void Fill(byte[] buf)
        {
            int frames = buf.Length / 4;
            for (int i = 0; i < frames; i++)
            {
                // A one-pole glide with a time constant of about 1/0.0006 ≈ 1667 frames, roughly
                // 38 ms.
                _amp += (_targetAmp - _amp) * 0.0006;
                double env = 1.0;
                // A linear envelope. For example, with 17640 total and 8820 left, the sample is
                // halved.
                if (_stopFadeLeft > 0) { env = (double)_stopFadeLeft / _stopFadeTotal; _stopFadeLeft--; }
                else if (_stopFadeLeft == 0) env = 0;
                double v = 0;
                if (_gapLeft > 0)
                {
                    _gapLeft--;
                }
                else
                {
                    // A new clip is fetched only when no stop fade is running, so a fade lets the
                    // current clip run out into silence.
                    if (_clip == null || _clipPos >= _clip.Length)
                    {
                        if (_stopFadeLeft < 0) Advance();
                    }
                    if (_clip != null && _clipPos < _clip.Length)
                    {
                        v = _clip[_clipPos] / 32768.0;
                        // For example, at _clipPos 110 the sample is scaled by 0.5. The last
                        // sample of a clip is scaled by 0.
                        if (_clipPos < EdgeFadeFrames) v *= _clipPos / (double)EdgeFadeFrames;
                        int fromEnd = _clip.Length - 1 - _clipPos;
                        if (fromEnd < EdgeFadeFrames) v *= fromEnd / (double)EdgeFadeFrames;
                        _clipPos++;
                        // The gap starts right after the clip's last frame; with a gap of 0, the
                        // next frame advances at once.
                        if (_clipPos >= _clip.Length) { _clip = null; _gapLeft = _gapFrames; }
                    }
                }
                // Scaled to 16-bit range and clamped so that the cast cannot wrap.
                short s = (short)Math.Max(-32768.0, Math.Min(32767.0, v * _amp * env * 32767.0));
                int p = i * 4;
                // Little-endian low byte first, with the same mono sample copied to the left and
                // right channels.
                buf[p] = (byte)(s & 0xFF);
                buf[p + 1] = (byte)((s >> 8) & 0xFF);
                buf[p + 2] = buf[p];
                buf[p + 3] = buf[p + 1];
            }
        }

        private void Advance()
        {
            if (_files.Count == 0) { _clip = null; return; }
            // For a non-looping queue of 3 files, the fourth call lands here and starts a
            // 3675-frame (about 83 ms) fade that leads to Close and Finished.
            if (!_loop && _played >= _files.Count)
            {
                _clip = null;
                if (_stopFadeLeft < 0) { _stopFadeTotal = 3675; _stopFadeLeft = _stopFadeTotal; }
                return;
            }
            // Every file failed in a row, frame after frame, so one second of silence passes
            // before the next attempt.
            if (_consecutiveFailures >= _files.Count)
            {
                _clip = null; _gapLeft = SampleRate; _consecutiveFailures = 0;
                return;
            }
            // With a single file, shuffle falls back to sequential order, because the loop below
            // could never exit.
            if (_shuffle && _files.Count > 1)
            {
                int n;
                do { n = _rng.Next(_files.Count); } while (n == _last);
                _idx = n;
            }
            else _idx = (_idx + 1) % _files.Count;
            _last = _idx;
            var data = LoadWavMono(_files[_idx]);
            // A failed load still uses up a turn, so a bad file cannot keep a non-looping queue
            // from ending.
            if (data == null || data.Length == 0) { _consecutiveFailures++; _clip = null; _played++; return; }
            _consecutiveFailures = 0;
            _clip = data; _clipPos = 0; _played++;
        }

        /// <summary>
        /// Raises the event at most once per Start. It runs on the feeder thread while holding
        /// _gate, and any exception from a handler is swallowed.
        /// </summary>
        private void FireFinished()
        {
            if (_endedFired) return;
            _endedFired = true;
            var h = Finished;
            if (h != null) { try { h(); } catch (Exception) { } }
        }

        /// <summary>
        /// Callers hold _gate. waveOutReset returns the queued buffers before they are unprepared,
        /// and closing _wakeup makes a waiting feeder exit through ObjectDisposedException.
        /// </summary>
        private void Close()
        {
            _closing = true;
            if (_dev == IntPtr.Zero) return;
            int whdrSz = Marshal.SizeOf(typeof(WAVEHDR));
            try { waveOutReset(_dev); } catch (Exception) { }
            for (int k = 0; k < BufferCount; k++)
            {
                try { if (_hdrs[k] != IntPtr.Zero) waveOutUnprepareHeader(_dev, _hdrs[k], whdrSz); } catch (Exception) { }
                try { if (_hdrs[k] != IntPtr.Zero) Marshal.FreeHGlobal(_hdrs[k]); } catch (Exception) { }
                _hdrs[k] = IntPtr.Zero;
                try { if (_pins[k].IsAllocated) _pins[k].Free(); } catch (Exception) { }
            }
            try { waveOutClose(_dev); } catch (Exception) { }
            _dev = IntPtr.Zero;
            _clip = null;
            try { if (_wakeup != null) _wakeup.Close(); } catch (Exception) { }
            _wakeup = null;
        }

        /// <summary>Reads a 16-bit PCM WAV as 44.1 kHz 16-bit mono.</summary>
        public static short[] LoadWavMono(string path)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                // 44 bytes is the size of a minimal RIFF/WAVE header.
                if (b.Length < 44) return null;
                if (b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
                int ch = 0, srcRate = 0, bits = 0, dataPos = -1, dataLen = 0;
                // Chunks start after the 12-byte RIFF preamble: "RIFF", the size and the form
                // type.
                int q = 12;
                while (q + 8 <= b.Length)
                {
                    string id = "" + (char)b[q] + (char)b[q + 1] + (char)b[q + 2] + (char)b[q + 3];
                    int sz = BitConverter.ToInt32(b, q + 4);
                    if (sz < 0) break;
                    // Channels are at q+10, the sample rate at q+12 and the bits per sample at
                    // q+22, inside the fmt body that starts at q+8.
                    if (id == "fmt " && q + 8 + 16 <= b.Length)
                    {
                        ch = BitConverter.ToInt16(b, q + 10);
                        srcRate = BitConverter.ToInt32(b, q + 12);
                        bits = BitConverter.ToInt16(b, q + 22);
                    }
                    else if (id == "data")
                    {
                        dataPos = q + 8;
                        // A data chunk longer than the file is cut to the bytes that are actually
                        // there.
                        dataLen = Math.Min(sz, b.Length - dataPos);
                    }
                    // Chunks are padded to an even length, so an odd size skips one more byte.
                    q += 8 + sz + (sz & 1);
                }
                // Only 16-bit files with at least one channel at 8 kHz or more are accepted;
                // anything else, or any exception, gives null.
                if (dataPos < 0 || bits != 16 || ch < 1 || srcRate < 8000) return null;
                int frames = dataLen / (2 * ch);
                if (frames <= 0) return null;
                var o = new short[frames];
                for (int i = 0; i < frames; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < ch; c++) sum += BitConverter.ToInt16(b, dataPos + (i * ch + c) * 2);
                    // The channels are averaged, and integer division truncates toward zero.
                    o[i] = (short)(sum / ch);
                }
                if (srcRate == SampleRate) return o;
                // For example, 22050 frames at 22050 Hz become 44100 frames.
                int n = (int)((long)o.Length * SampleRate / srcRate);
                if (n <= 0) return null;
                var r = new short[n];
                for (int i = 0; i < n; i++)
                {
                    // Linear interpolation. For example, from 22050 Hz, output i = 3 reads srcPos
                    // 1.5, halfway between o[1] and o[2].
                    double srcPos = i * (double)srcRate / SampleRate;
                    int x0 = (int)srcPos;
                    // Clamped so that the last output frame does not read past the source.
                    int x1 = Math.Min(x0 + 1, o.Length - 1);
                    double fr = srcPos - x0;
                    r[i] = (short)(o[x0] * (1 - fr) + o[x1] * fr);
                }
                return r;
            }
            catch (Exception) { return null; }
        }
    }
}
