/*
 * Generates stereo samples in managed code and streams them to the winmm waveOut device. Start or
 * StartBilateral sets the mode fields and calls Begin. Under _gate, Begin closes any earlier
 * device, opens a new one, queues four filled blocks and starts a feeder thread for that session.
 * The feeder wakes on the session's event and, under the same lock, refills each block the driver
 * has marked done by calling Fill. Fill also advances the volume ramp, the fades and the
 * countdown. Close releases the device, headers, pins and event, and is reached from Begin, from
 * Stop or from the feeder at session end.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenvetor {
    /// <summary>
    /// Continuous stereo sound through waveOut at 44.1kHz, 2ch 16-bit. Binaural mode: L = carrier,
    /// R = carrier + beat. Bilateral mode: a soft noise or a tone panned slowly from side to side.
    /// Four 0.1s blocks are refilled whenever waveOut signals a finished block. A session timer fades
    /// the sound out and raises SessionEnded. Starting again first closes the session before.
    /// </summary>
    public class BinauralPlayer {
        /// <summary>
        /// Declared in the native field order so Marshal can copy them to and from unmanaged memory
        /// for winmm.
        /// </summary>
        struct WAVEFORMATEX { public short wFormatTag, nChannels; public int nSamplesPerSec, nAvgBytesPerSec; public short nBlockAlign, wBitsPerSample, cbSize; }
        struct WAVEHDR { public IntPtr lpData; public int dwBufferLength, dwBytesRecorded; public IntPtr dwUser; public int dwFlags, dwLoops; public IntPtr lpNext, reserved; }

        [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr hWaveOut, IntPtr uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr hWaveOut);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr hWaveOut);

        const int SampleRate = 44100, BufferFrames = 4410, BufferCount = 4; // four blocks of 0.1s
        const double MaxAmp = 0.50; // peak amplitude
        /// <summary>
        /// CALLBACK_EVENT makes waveOutOpen treat dwCallback as an event handle to signal;
        /// WHDR_DONE is the bit the driver sets in dwFlags once a block has played.
        /// </summary>
        const int CALLBACK_EVENT = 0x00050000, WHDR_DONE = 0x00000001;

        IntPtr _dev = IntPtr.Zero;
        readonly object _gate = new object();
        readonly Random _noiseRng = new Random();
        Thread _feeder;
        AutoResetEvent _wakeup;
        /// <summary>
        /// Volatile because FeedLoop reads it outside the lock at the top of each pass.
        /// </summary>
        volatile bool _closing;
        /// <summary>
        /// _amp moves toward _targetAmp by one step per frame in Fill; _phL and _phR are oscillator
        /// phases in radians kept between 0 and 2π.
        /// </summary>
        double _freqL, _freqR, _targetAmp, _amp, _phL, _phR;
        bool _bilateral, _useNoise;
        /// <summary>
        /// _nz1 and _nz2 hold the two noise filter stages across blocks, so the noise stays
        /// continuous at block edges.
        /// </summary>
        double _panHz, _panPhase, _nz1, _nz2;
        long _framesLeft = -1; // <0 = unlimited
        long _fadeFrames;
        /// <summary>
        /// Frames left in a Stop fade: -1 means no fade, and 0 means the fade has finished and
        /// output is silent.
        /// </summary>
        long _stopFadeLeft = -1;
        long _stopFadeTotal;
        /// <summary>
        /// Ensures a natural end raises SessionEnded at most once per session.
        /// </summary>
        bool _endedFired;
        /// <summary>
        /// _bufs, _pins and _hdrs are parallel arrays indexed by block number.
        /// </summary>
        byte[][] _bufs;
        GCHandle[] _pins;
        IntPtr[] _hdrs;

        public event Action SessionEnded; // natural end only (not an active Stop)

        public void Start(double carrierHz, double beatHz, double volume0to100, int sessionSeconds) {
            _bilateral = false;
            // A 200 Hz carrier with a beat of 10 gives 200 Hz on the left and 210 Hz on the right.
            _freqL = carrierHz; _freqR = carrierHz + beatHz;
            Begin(volume0to100, sessionSeconds);
        }

        public void StartBilateral(double panHz, bool softNoise, double volume0to100, int sessionSeconds) {
            _bilateral = true;
            // The pan rate is clamped to 0.05 to 4 Hz, so a request of 10 plays at 4.
            _panHz = Math.Max(0.05, Math.Min(4.0, panHz));
            _useNoise = softNoise;
            // In tone mode the bilateral source runs from the left oscillator only, so it sounds
            // at 200 Hz.
            _freqL = 200; _freqR = 200;
            _panPhase = -Math.PI / 2; // start on the left
            Begin(volume0to100, sessionSeconds);
        }

        void Begin(double volume0to100, int sessionSeconds) {
            lock (_gate) {
                Close(); // a session still playing gives up its device; nothing of its end carries over
                // Reset after Close, which set _closing; the old feeder then exits through its
                // event check under the lock instead of this flag.
                _closing = false; _endedFired = false; _framesLeft = -1; _stopFadeLeft = -1;
                _targetAmp = VolToAmp(volume0to100);
                _amp = 0;
                if (sessionSeconds > 0) {
                    // A 60s session gives 2,646,000 frames with a fade over the last 441,000; a 5s
                    // session fades across all 220,500 frames.
                    _framesLeft = (long)sessionSeconds * SampleRate;
                    _fadeFrames = (long)Math.Min(10, sessionSeconds) * SampleRate; // fade over the last 10s at most
                }
                // PCM tag 1 with 4-byte frames (two 16-bit channels) gives 176,400 bytes per
                // second.
                var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 2, nSamplesPerSec = SampleRate, wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = SampleRate * 4 };
                _wakeup = new AutoResetEvent(false);
                // Device -1 is the wave mapper; the driver signals _wakeup each time a queued
                // block finishes.
                int mr = waveOutOpen(out _dev, new IntPtr(-1), ref fmt, _wakeup.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
                // On failure no block is queued and no feeder starts.
                if (mr != 0) { _wakeup.Close(); throw new InvalidOperationException("waveOutOpen failed: " + mr); }
                int sz = Marshal.SizeOf(typeof(WAVEHDR));
                _bufs = new byte[BufferCount][]; _pins = new GCHandle[BufferCount]; _hdrs = new IntPtr[BufferCount];
                // 4410 frames of 4 bytes make 17,640-byte blocks.
                int bytes = BufferFrames * 4;
                for (int i = 0; i < BufferCount; i++) {
                    _bufs[i] = new byte[bytes];
                    // Pinning keeps each array at a fixed address while the driver reads it; the
                    // header lives in unmanaged memory for the same reason, since the driver
                    // writes its flags there.
                    _pins[i] = GCHandle.Alloc(_bufs[i], GCHandleType.Pinned);
                    var h = new WAVEHDR { lpData = _pins[i].AddrOfPinnedObject(), dwBufferLength = bytes };
                    _hdrs[i] = Marshal.AllocHGlobal(sz);
                    Marshal.StructureToPtr(h, _hdrs[i], false);
                    waveOutPrepareHeader(_dev, _hdrs[i], sz);
                    // The first four blocks are filled and written here, so the feeder only ever
                    // refills.
                    Fill(_bufs[i]);
                    waveOutWrite(_dev, _hdrs[i], sz);
                }
                _feeder = new Thread(FeedLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
                _feeder.Start(_wakeup); // the feeder waits on its own session's event
            }
        }

        /// <summary>
        /// Written without the lock; Fill glides _amp to the new target over at most 80ms instead
        /// of jumping.
        /// </summary>
        public void SetVolume(double volume0to100) { _targetAmp = VolToAmp(volume0to100); }

        public void Stop(int fadeMs) {
            lock (_gate) {
                if (_dev == IntPtr.Zero) { return; }
                if (fadeMs <= 0) { Close(); return; }
                // A fadeMs of 500 gives 22,050 frames; once it reaches zero and every block has
                // played, the feeder closes the device without raising SessionEnded.
                _stopFadeTotal = (long)fadeMs * SampleRate / 1000;
                _stopFadeLeft = _stopFadeTotal;
            }
        }
        /// <summary>
        /// Curve v^1.3 scaled to MaxAmp: volume 50 gives 0.5^1.3 ≈ 0.406 × 0.5 ≈ 0.203, and 100
        /// gives 0.5; values outside 0 to 100 are clamped.
        /// </summary>
        static double VolToAmp(double v) { v = Math.Max(0, Math.Min(100, v)) / 100.0; return Math.Pow(v, 1.3) * MaxAmp; }

        void FeedLoop(object wakeup) {
            int sz = Marshal.SizeOf(typeof(WAVEHDR));
            while (!_closing) {
                // event fires on each buffer completion (+ periodic for the timer); Close disposes it
                try { ((AutoResetEvent)wakeup).WaitOne(200); } catch (ObjectDisposedException) { break; }
                lock (_gate) {
                    if (_closing || _dev == IntPtr.Zero || wakeup != _wakeup) { break; } // a newer session has its own feeder
                    // Either countdown at zero means Fill now writes only silence, so the loop
                    // just waits for playback to drain.
                    if (_framesLeft == 0 || _stopFadeLeft == 0) {
                        bool queued = false; // close only once every queued block is heard
                        for (int i = 0; i < BufferCount; i++) { queued |= (((WAVEHDR)Marshal.PtrToStructure(_hdrs[i], typeof(WAVEHDR))).dwFlags & WHDR_DONE) == 0; }
                        // Continue releases the lock and waits again, so the check repeats on the
                        // next completion or timeout.
                        if (queued) { continue; }
                        // A finished Stop fade is not counted as natural.
                        bool natural = (_framesLeft == 0) && !_endedFired;
                        if (natural) { _endedFired = true; }
                        Close();
                        // Queued to the thread pool, so the handler runs after Close, off the
                        // feeder thread and outside this lock.
                        if (natural) { var cb = SessionEnded; if (cb != null) { ThreadPool.QueueUserWorkItem(_ => cb()); } }
                        break;
                    }
                    for (int i = 0; i < BufferCount; i++) {
                        var h = (WAVEHDR)Marshal.PtrToStructure(_hdrs[i], typeof(WAVEHDR));
                        // One wake may refill several blocks, because the auto-reset event can
                        // merge completions that arrive close together.
                        if ((h.dwFlags & WHDR_DONE) != 0) {
                            Fill(_bufs[i]);
                            // Clearing the done bit stops the block from being refilled again
                            // before the driver finishes it; other flags are kept as the driver
                            // left them.
                            h.dwFlags &= ~WHDR_DONE;
                            Marshal.StructureToPtr(h, _hdrs[i], false);
                            waveOutWrite(_dev, _hdrs[i], sz);
                        }
                    }
                }
            }
        }

        void Fill(byte[] buf) {
            // Phase step per frame: 200 Hz gives 2π·200/44100 ≈ 0.0285 rad.
            double dl = 2.0 * Math.PI * _freqL / SampleRate, dr = 2.0 * Math.PI * _freqR / SampleRate;
            double ramp = MaxAmp / 3528.0; // 80ms (3528 frames) from silence to full
            for (int i = 0; i < BufferFrames; i++) {
                // The ramp works both ways, so a volume drop also glides.
                if (_amp < _targetAmp) { _amp = Math.Min(_targetAmp, _amp + ramp); } else if (_amp > _targetAmp) { _amp = Math.Max(_targetAmp, _amp - ramp); }
                double env = _amp;
                // The Stop fade is linear; halfway through a 22,050-frame fade, env is half of
                // _amp.
                if (_stopFadeLeft > 0) { env *= (double)_stopFadeLeft / _stopFadeTotal; _stopFadeLeft--; } else if (_stopFadeLeft == 0) { env = 0; }
                // The session fade multiplies with any Stop fade: with 441,000 fade frames and
                // 220,500 left the gain is 0.5, and from 0 onward every frame is silent.
                if (_framesLeft > 0) { if (_framesLeft <= _fadeFrames) { env *= (double)_framesLeft / _fadeFrames; } _framesLeft--; } else if (_framesLeft == 0) { env = 0; }
                double vl, vr;
                if (_bilateral) {
                    double src;
                    if (_useNoise) {
                        double white = _noiseRng.NextDouble() * 2.0 - 1.0;
                        // Two one-pole low-pass stages at coefficient 0.12 soften white noise; the
                        // 3.2 gain restores the level lost in filtering and the clamp keeps it
                        // within ±1.
                        _nz1 += 0.12 * (white - _nz1);
                        _nz2 += 0.12 * (_nz1 - _nz2);
                        src = _nz2 * 3.2;
                        if (src > 1.0) { src = 1.0; } else if (src < -1.0) { src = -1.0; }
                    } else {
                        src = Math.Sin(_phL);
                        _phL += dl; if (_phL > 2 * Math.PI) { _phL -= 2 * Math.PI; }
                    }
                    // The phase starts at -π/2, where sin is -1 and pan is 0, all left; at π/2 it
                    // is fully right.
                    double pan = 0.5 + 0.5 * Math.Sin(_panPhase); // 0 = left, 1 = right
                    // At 1 Hz the sound moves left to right and back once per second.
                    _panPhase += 2 * Math.PI * _panHz / SampleRate;
                    if (_panPhase > 2 * Math.PI) { _panPhase -= 2 * Math.PI; }
                    // Equal-power law: cos² + sin² = 1, so at center each channel gets about 0.707
                    // of src.
                    vl = src * Math.Cos(pan * Math.PI / 2);
                    vr = src * Math.Sin(pan * Math.PI / 2);
                } else {
                    vl = Math.Sin(_phL); vr = Math.Sin(_phR);
                    _phL += dl; if (_phL > 2 * Math.PI) { _phL -= 2 * Math.PI; }
                    _phR += dr; if (_phR > 2 * Math.PI) { _phR -= 2 * Math.PI; }
                }
                // With env at most 0.5 the peak sample is about 16,380, well inside the short
                // range.
                short sl = (short)(vl * env * 32760), sr = (short)(vr * env * 32760);
                // Little-endian, left then right, four bytes per frame.
                int o = i * 4; buf[o] = (byte)sl; buf[o + 1] = (byte)(sl >> 8); buf[o + 2] = (byte)sr; buf[o + 3] = (byte)(sr >> 8);
            }
        }

        void Close() {
            // Set first, so even with no device open a waiting feeder sees the session closing.
            _closing = true;
            if (_dev == IntPtr.Zero) { return; }
            // Reset stops playback and returns every queued block, so the headers can be
            // unprepared and freed.
            waveOutReset(_dev);
            int sz = Marshal.SizeOf(typeof(WAVEHDR));
            for (int i = 0; i < BufferCount; i++) {
                if (_hdrs[i] != IntPtr.Zero) { waveOutUnprepareHeader(_dev, _hdrs[i], sz); Marshal.FreeHGlobal(_hdrs[i]); _hdrs[i] = IntPtr.Zero; }
                if (_pins[i].IsAllocated) { _pins[i].Free(); }
            }
            waveOutClose(_dev);
            _dev = IntPtr.Zero;
            // After this, a WaitOne on the closed event throws ObjectDisposedException, which the
            // feeder treats as its exit.
            _wakeup.Close();
        }
    }
}
