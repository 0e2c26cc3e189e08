/*
 * Generates stereo 16-bit PCM at 44.1 kHz and streams it to the winmm output through four rotating
 * 100 ms buffers. Start or StartBilateral sets the oscillator parameters and calls Begin. Begin
 * opens the device, queues every buffer once and starts a feeder thread. As each buffer finishes,
 * winmm signals an event and FeedLoop refills that buffer through Fill. The sample state lives in
 * fields shared by the caller's thread and the feeder; _gate guards them everywhere except where
 * SetVolume writes the target amplitude. Playback ends when the session frame count or a requested
 * stop fade reaches zero and every queued buffer has been played, and Close then takes back and
 * frees every buffer and the event. A player may be started again; Begin first closes the session
 * before it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenvetor
{
    /// <summary>
    /// Plays two continuous sine tones, one per ear, until stopped or until the session ends. The left ear gets
    /// the carrier and the right ear gets carrier + beatHz, so the difference between them is the beat.
    /// </summary>
    public class BinauralPlayer
    {
        /// <summary>
        /// Raised at most once a session, on a thread-pool thread, when the session's frame count runs
        /// out; a stop that ends playback first does not raise it.
        /// </summary>
        public event Action SessionEnded;
        public void Start(double carrierHz, double beatHz, double volume0to100, int sessionSeconds)
        {
            // Clears bilateral mode so Fill takes the two-oscillator branch.
            _bilateral = false;
            _freqL = carrierHz;
            // Example: carrier 200 Hz and beat 10 Hz give 200 Hz on the left and 210 Hz on the
            // right, which is a 10 Hz beat.
            _freqR = carrierHz + beatHz;
            Begin(volume0to100, sessionSeconds);
        }

        /// <summary>
        /// Bilateral (EMDR-style) stimulation. A single source is panned between the ears at panHz;
        /// there is no second oscillator and no beat.
        /// </summary>
        public void StartBilateral(double panHz, bool softNoise, double volume0to100, int sessionSeconds)
        {
            _bilateral = true;
            // Clamped to 0.05–4 Hz, so one left-right-left sweep lasts between 0.25 s and 20 s.
            _panHz = Math.Max(0.05, Math.Min(4.0, panHz));
            _useNoise = softNoise;
            // Only the tone source uses the left frequency; both are set so nothing is left over from a previous session.
            _freqL = 200; _freqR = 200;
            _panPhase = -Math.PI / 2; // starts fully on the left
            Begin(volume0to100, sessionSeconds);
        }

        private void Begin(double volume0to100, int sessionSeconds)
        {
            lock (_gate)
            {
                // A session still playing gives up its device, and nothing of its end carries over.
                Close();
                _closing = false; _endedFired = false; _framesLeft = -1; _stopFadeLeft = -1;
                _targetAmp = VolToAmp(volume0to100);
                // The live amplitude starts at zero and Fill ramps it toward the target, so every
                // start fades in rather than clicking.
                _amp = 0;
                if (sessionSeconds > 0)
                {
                    // With a positive length playback is counted in frames: 600 s gives 26,460,000
                    // frames, and the last 441,000 (10 s) fade out. A 5 s session fades over all 5
                    // s.
                    _framesLeft = sessionSeconds * (long)SampleRate;
                    _fadeFrames = Math.Min(10, sessionSeconds) * (long)SampleRate; // fade out over the final seconds
                }

                // Two channels × 2 bytes give nBlockAlign 4, and 44100 × 4 = 176,400 bytes per
                // second.
                var fmt = new WAVEFORMATEX
                {
                    wFormatTag = 1, nChannels = 2, nSamplesPerSec = SampleRate,
                    wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = SampleRate * 4, cbSize = 0
                };
                _wakeup = new AutoResetEvent(false);
                // Device id -1 selects the wave mapper, and CALLBACK_EVENT makes winmm signal
                // _wakeup whenever a buffer completes; FeedLoop waits on that signal.
                int rc = waveOutOpen(out _dev, (IntPtr)(-1), ref fmt, _wakeup.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
                if (rc != 0) { _wakeup.Close(); throw new InvalidOperationException("waveOutOpen failed: " + rc); }

                _bufs = new byte[BufferCount][];
                _pins = new GCHandle[BufferCount];
                _hdrs = new IntPtr[BufferCount];
                for (int i = 0; i < BufferCount; i++)
                {
                    // 4410 frames × 4 bytes = 17,640 bytes, or 100 ms of audio, so four buffers
                    // hold 400 ms ahead.
                    _bufs[i] = new byte[BufferFrames * 4];
                    // Pinned because winmm reads the array asynchronously from its address; the
                    // pin is held until Close frees it.
                    _pins[i] = GCHandle.Alloc(_bufs[i], GCHandleType.Pinned);
                    var h = new WAVEHDR { lpData = _pins[i].AddrOfPinnedObject(), dwBufferLength = BufferFrames * 4 };
                    // The header lives in unmanaged memory because winmm updates its dwFlags in
                    // place, and FeedLoop reads it back from there.
                    _hdrs[i] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WAVEHDR)));
                    Marshal.StructureToPtr(h, _hdrs[i], false);
                    waveOutPrepareHeader(_dev, _hdrs[i], Marshal.SizeOf(typeof(WAVEHDR)));
                    Fill(_bufs[i]);
                    waveOutWrite(_dev, _hdrs[i], Marshal.SizeOf(typeof(WAVEHDR)));
                }

                // A dedicated thread refills buffers whenever winmm signals the event, its own session's.
                _feeder = new Thread(FeedLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
                _feeder.Start(_wakeup);
            }
        }

        public void SetVolume(double volume0to100)
        {
            // Only the target changes here; Fill moves the live amplitude toward it by one ramp
            // step per frame, so the volume glides instead of jumping.
            _targetAmp = VolToAmp(volume0to100);
        }

        public void Stop(int fadeMs)
        {
            lock (_gate)
            {
                if (_dev == IntPtr.Zero) return;
                // A zero or negative fade closes the device at once, and SessionEnded is not
                // raised.
                if (fadeMs <= 0) { Close(); return; }
                // Convert the fade duration to a frame count up front.
                _stopFadeTotal = fadeMs * (long)SampleRate / 1000;
                // Fill scales each frame by _stopFadeLeft / _stopFadeTotal and counts down (500 ms
                // gives 22,050 frames); at zero, FeedLoop closes the device once the fade is heard.
                _stopFadeLeft = _stopFadeTotal;
            }
        }

        private static double VolToAmp(double v)
        {
            // Gentle power curve from the 0-100 slider to amplitude.
            v = Math.Max(0, Math.Min(100, v)) / 100.0;
            // Example: 50 gives 0.5^1.3 ≈ 0.406, and × MaxAmp 0.5 that is ≈ 0.203; 100 gives 0.5
            // and 0 gives 0.
            return Math.Pow(v, 1.3) * MaxAmp;
        }

        private void FeedLoop(object wakeup)
        {
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            while (!_closing)
            {
                // Waits for winmm's completion signal for at most 200 ms, so the end conditions
                // are rechecked even without a signal. Close disposes the event with its session.
                try { ((AutoResetEvent)wakeup).WaitOne(200); } catch (ObjectDisposedException) { break; }
                lock (_gate)
                {
                    // The device has already been closed, so every call below would fault; a
                    // newer session has a feeder of its own.
                    if (_closing || _dev == IntPtr.Zero || wakeup != _wakeup) break;
                    // A count at zero means Fill has already written silence up to the end; -1
                    // means that limit is not in use.
                    if (_framesLeft == 0 || _stopFadeLeft == 0)
                    {
                        // Closed only once every queued buffer has come back done, so the end is heard.
                        bool queued = false;
                        for (int i = 0; i < BufferCount; i++)
                            queued |= (((WAVEHDR)Marshal.PtrToStructure(_hdrs[i], typeof(WAVEHDR))).dwFlags & WHDR_DONE) == 0;
                        if (queued) continue;
                        // Only running out of session frames counts as a natural end, and
                        // _endedFired keeps it to one event.
                        bool natural = _framesLeft == 0 && !_endedFired;
                        _endedFired = _endedFired || natural;
                        Close();
                        if (natural)
                        {
                            var h = SessionEnded;
                            // Queued to the thread pool so the handler does not run on the feeder
                            // thread while _gate is held.
                            if (h != null) ThreadPool.QueueUserWorkItem(_ => h());
                        }
                        break;
                    }
                    for (int i = 0; i < BufferCount; i++)
                    {
                        // Copies the header out of unmanaged memory to see whether winmm has
                        // marked it done.
                        var h = (WAVEHDR)Marshal.PtrToStructure(_hdrs[i], typeof(WAVEHDR));
                        if ((h.dwFlags & WHDR_DONE) != 0)
                        {
                            Fill(_bufs[i]);
                            // Cleared in the copy and written back before the buffer is queued
                            // again; winmm sets the flag again when the buffer finishes.
                            h.dwFlags &= ~WHDR_DONE;
                            Marshal.StructureToPtr(h, _hdrs[i], false);
                            waveOutWrite(_dev, _hdrs[i], hdrSize);
                        }
                    }
                }
            }
        }

        private void Fill(byte[] buf)
        {
            // Per-frame phase step in radians: 200 Hz gives 2π × 200 / 44100 ≈ 0.0285.
            double wL = 2 * Math.PI * _freqL / SampleRate;
            double wR = 2 * Math.PI * _freqR / SampleRate;
            double panStep = 2 * Math.PI * _panHz / SampleRate;
            // ~80 ms ramp so tone and volume changes never click.
            double rampStep = MaxAmp / (SampleRate * 0.08);
            for (int i = 0; i < BufferFrames; i++)
            {
                // Each step is 0.5 / 3528 ≈ 0.000142, so a full 0 to 0.5 swing takes 3528 frames
                // (80 ms); smaller changes finish sooner.
                if (_amp < _targetAmp) _amp = Math.Min(_targetAmp, _amp + rampStep);
                else if (_amp > _targetAmp) _amp = Math.Max(_targetAmp, _amp - rampStep);

                double env = _amp;
                // The stop fade, the session fade and the volume ramp multiply together; once
                // either count reaches zero, its frames are silent.
                if (_stopFadeLeft > 0) { env *= (double)_stopFadeLeft / _stopFadeTotal; _stopFadeLeft--; }
                else if (_stopFadeLeft == 0) env = 0;
                if (_framesLeft > 0)
                {
                    // The session fade begins when the remaining frames fall to _fadeFrames: 5 s
                    // before the end of a 600 s session, the factor is 220,500 / 441,000 = 0.5.
                    if (_framesLeft <= _fadeFrames) env *= (double)_framesLeft / _fadeFrames;
                    _framesLeft--;
                }
                else if (_framesLeft == 0) env = 0;

                double sL, sR;
                if (_bilateral)
                {
                    // The source feeds both channels; the pan, not the oscillators, decides what each ear hears.
                    // Constant-power pan so the level through the middle is the same as at either side.
                    double src;
                    if (_useNoise)
                    {
                        // Two cascaded one-pole low-passes soften white noise into a gentle rush; the result is
                        // clamped to full scale.
                        double w = _noiseRng.NextDouble() * 2 - 1;
                        // Each pole moves 12% of the way toward its input every frame, and the
                        // second pole smooths the first one further.
                        _nz1 += 0.12 * (w - _nz1);
                        _nz2 += 0.12 * (_nz1 - _nz2);
                        src = Math.Max(-1.0, Math.Min(1.0, _nz2 * 3.2));
                    }
                    else { src = Math.Sin(_phL); _phL += wL; if (_phL > 2 * Math.PI) _phL -= 2 * Math.PI; }
                    // Sine sweep of the pan position between full left (0) and full right (1).
                    double pan = 0.5 + 0.5 * Math.Sin(_panPhase);
                    _panPhase += panStep;
                    if (_panPhase > 2 * Math.PI) _panPhase -= 2 * Math.PI;
                    // Example: pan 0 gives left 1 and right 0; pan 0.5 gives 0.707 on each side,
                    // and the squares still sum to 1.
                    sL = src * Math.Cos(pan * (Math.PI / 2));
                    sR = src * Math.Sin(pan * (Math.PI / 2));
                }
                else
                {
                    // Each ear has its own phase accumulator, and wrapping at 2π keeps the phase
                    // small so precision holds over long sessions.
                    sL = Math.Sin(_phL); sR = Math.Sin(_phR);
                    _phL += wL; if (_phL > 2 * Math.PI) _phL -= 2 * Math.PI;
                    _phR += wR; if (_phR > 2 * Math.PI) _phR -= 2 * Math.PI;
                }

                // env is at most MaxAmp 0.5, so samples peak near ±16,380 of the 16-bit range.
                short l = (short)(sL * env * 32760);
                short r = (short)(sR * env * 32760);
                int o = i * 4;
                // Little-endian 16-bit samples, left then right, 4 bytes per frame.
                buf[o] = (byte)l; buf[o + 1] = (byte)(l >> 8);
                buf[o + 2] = (byte)r; buf[o + 3] = (byte)(r >> 8);
            }
        }

        private void Close()
        {
            // _closing is set first so FeedLoop exits at its next check, even when the device is
            // already gone.
            _closing = true;
            if (_dev == IntPtr.Zero) return;
            // Stop playback and get all buffers back before unpreparing them.
            waveOutReset(_dev);
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            for (int i = 0; i < BufferCount; i++)
            {
                // Zeroing each header after freeing it means a second Close call skips it.
                if (_hdrs[i] != IntPtr.Zero)
                {
                    waveOutUnprepareHeader(_dev, _hdrs[i], hdrSize);
                    Marshal.FreeHGlobal(_hdrs[i]); _hdrs[i] = IntPtr.Zero;
                }
                if (_pins[i].IsAllocated) _pins[i].Free();
            }
            // The device is closed only after every header is unprepared, and zeroing _dev makes
            // Stop and FeedLoop treat the player as stopped.
            waveOutClose(_dev);
            _dev = IntPtr.Zero;
            _wakeup.Close();
        }

        #region winmm interop

        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX { public short wFormatTag, nChannels; public int nSamplesPerSec, nAvgBytesPerSec; public short nBlockAlign, wBitsPerSample, cbSize; }
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR { public IntPtr lpData; public int dwBufferLength, dwBytesRecorded; public IntPtr dwUser; public int dwFlags, dwLoops; public IntPtr lpNext, reserved; }

        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr hWaveOut, IntPtr uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr hWaveOut);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr hWaveOut);

        #endregion

        private const int SampleRate = 44100;
        private const int BufferFrames = 4410;
        private const int BufferCount = 4;
        private const double MaxAmp = 0.5;
        /// <summary>
        /// Flag for waveOutOpen saying the callback argument is an event handle.
        /// </summary>
        private const int CALLBACK_EVENT = 0x50000;
        /// <summary>
        /// Header flag winmm sets when it has finished with a buffer.
        /// </summary>
        private const int WHDR_DONE = 1;

        private IntPtr _dev = IntPtr.Zero;
        private Thread _feeder;
        private AutoResetEvent _wakeup;
        private readonly object _gate = new object();
        private volatile bool _closing;

        // Live parameters, read by the audio thread every buffer.
        private double _freqL, _freqR, _targetAmp, _amp;
        private double _phL, _phR;
        /// <summary>
        /// -1 means no session limit or no stop fade requested; 0 means finished and silent.
        /// </summary>
        private long _framesLeft = -1, _stopFadeLeft = -1;
        private long _fadeFrames, _stopFadeTotal;
        private bool _endedFired;

        // Bilateral FX state
        private bool _bilateral;
        private double _panHz, _panPhase;
        private bool _useNoise;
        private readonly Random _noiseRng = new Random();
        private double _nz1, _nz2;

        private byte[][] _bufs;
        private GCHandle[] _pins;
        private IntPtr[] _hdrs;
    }
}
