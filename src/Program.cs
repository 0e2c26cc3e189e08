/*
 * Runs a tray application whose parts all follow one in-memory Settings object, _cfg, which is
 * re-saved through Store after each change. Main claims a named mutex, loads settings, packs,
 * account and language, and builds one overlay window per target screen. It then wires the
 * settings window's events to the handlers here and enters the WPF message loop. Each edit from
 * the window arrives in OnState, which replaces _cfg and then re-applies the overlays, wallpaper
 * rotation, background sound and voice playback in that order. Licence checks and key activation
 * run on pool threads and hand their results back through the dispatcher, and every reply to the
 * window is a dictionary keyed by "type".
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    public static class Program
    {
        static System.Windows.Application _app;
        static SettingsWindow _settingsWin;
        static SanctuaryWindow _sanctuary;
        /// <summary>
        /// Records whether the settings window was visible when a sanctuary opened; CloseSanctuary
        /// reads it and clears it to decide whether to bring the window back.
        /// </summary>
        static bool _sanctuaryHadSettings;
        /// <summary>
        /// The ScreenSig value the current overlay set was built for. OnState compares the live
        /// signature against it to decide whether overlays must be rebuilt rather than just
        /// updated.
        /// </summary>
        static string _screenSig;
        static System.Windows.Forms.NotifyIcon _tray;
        static System.Windows.Forms.ToolStripMenuItem _runItem;
        static System.Windows.Forms.ToolStripMenuItem _sanctuaryItem;
        static System.Threading.Mutex _mutex;
        static System.Threading.EventWaitHandle _showEvent;
        static Settings _cfg;
        static string _fontDir;
        /// <summary>
        /// One overlay per target screen, always rebuilt as a whole by BuildOverlays. The first
        /// entry is the only one allowed to play clip sound.
        /// </summary>
        static readonly List<OverlayWindow> _overlays = new List<OverlayWindow>();
        static DispatcherTimer _wallTimer;
        /// <summary>
        /// Index of the last wallpaper item across the combined list, where phrases come first and
        /// photos follow. Starting at -1 makes the first sequential tick land on 0.
        /// </summary>
        static int _wallIdx = -1;
        static readonly Random _wallRng = new Random();
        /// <summary>
        /// Whether desktop rotation counts as on. ConfigureWallRotation uses the change from true
        /// to false to restore the original wallpaper once. It uses the change from false to true
        /// to show the first item straight away.
        /// </summary>
        static bool _wallWasOn;
        static BinauralPlayer _sound;
        /// <summary>
        /// Describes what _sound is playing. A matching signature lets ApplySound just adjust the
        /// volume instead of rebuilding the player; _voiceSig does the same for _voice.
        /// </summary>
        static string _soundSig;
        static VoicePlayer _voice;
        static string _voiceSig;
        /// <summary>
        /// A one-file player kept apart from _voice, so a preview can start and stop without
        /// touching the running sequence. _previewPath holds the file it is playing.
        /// </summary>
        static VoicePlayer _preview;
        static string _previewPath;
        /// <summary>
        /// Created on the first recording request and reused afterwards, so OnStopRecording talks
        /// to the same instance that started.
        /// </summary>
        static VoiceRecorder _recorder;

        // A file a second launch writes when ZENVETOR is already open, holding the pack it was handed.
        // We pick it up when the existing copy is told to come forward.
        static string HandoffPath
        {
            // Lives in Store.Dir so both processes resolve the same path. SetupShowSignal reads it
            // and deletes it after each show signal.
            get { return Path.Combine(Store.Dir, "install-pack.txt"); }
        }

        // Returns the path of a .somotepack handed to this launch, or null if there isn't one.
        static string PackArgFromCommandLine()
        {
            try
            {
                // Index 0 of GetCommandLineArgs is the program itself, so the scan starts at 1.
                // The first argument ending in .somotepack (any letter case) that exists on disk
                // wins and comes back as a full path. Any exception, such as a malformed path,
                // falls through to null.
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i] != null && args[i].EndsWith(".somotepack", StringComparison.OrdinalIgnoreCase) && File.Exists(args[i]))
                        return Path.GetFullPath(args[i]);
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Set in Main from the command line and consumed once by the UiReady handler, which clears
        /// it before queuing the install.
        /// </summary>
        static string _pendingPack;
        // A start-up downgrade found before the page was ready; posted once it is.
        static System.Collections.Generic.Dictionary<string, object> _pendingDowngrade;

        /// <summary>
        /// The STA attribute is needed because WPF windows, the clipboard and the file dialogs used
        /// here require it. Startup order matters: the mutex decides first whether this process
        /// continues, and settings are loaded and re-saved before anything reads _cfg. The settings
        /// window also exists before the tray, hotkey and show signal are hooked up to it.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // A pack file passed on the command line, if any.
            _pendingPack = PackArgFromCommandLine();

            // Single instance: a second launch steps out - unless it was handed a pack file, in which case
            // it passes the path across, asks the copy that's open to come forward, and then steps out.
            bool firstInstance;
            // The mutex is requested as initially owned. The first process gets it and
            // firstInstance comes back true, while any later launch gets false for as long as the
            // first one lives.
            _mutex = new System.Threading.Mutex(true, "ZENVETOR_APP_SINGLETON", out firstInstance);
            if (!firstInstance)
            {
                try
                {
                    // The handoff file is written before the event is set, so the first instance
                    // finds the path already on disk when it wakes.
                    if (_pendingPack != null)
                    {
                        Directory.CreateDirectory(Store.Dir);
                        File.WriteAllText(HandoffPath, _pendingPack);
                    }
                }
                catch (Exception) { }
                try
                {
                    // If the first instance has no event yet, opening it throws and nothing is
                    // shown. A handoff file already written stays on disk and is read at the next
                    // show signal.
                    EventWaitHandle.OpenExisting("ZENVETOR_SHOW_WINDOW").Set();
                }
                catch (Exception) { }
                return;
            }

            // The ui folder and its fonts folder are found beneath the folder the program runs
            // from. _fontDir is handed to every overlay, the sanctuary and the wallpaper renderer.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string uiDir = Path.Combine(baseDir, "ui");
            _fontDir = Path.Combine(uiDir, "fonts");

            CleanLegacyFiles(); // remove anything left behind by earlier builds
            string raw = Store.LoadRaw();
            _cfg = Store.Parse(raw);
            Store.SaveRaw(Store.Serialize(_cfg)); // re-save so any new default fields exist on disk

            PackStore.Load();
            Account.Load(); // the saved account session, before the first licence check
            Lang.Load(uiDir, _cfg.language); // the interface language; a change takes effect at the next start

            _app = new System.Windows.Application();
            // With explicit shutdown, closing or hiding windows never ends the process. Only the
            // two quit handlers that call Shutdown do, so the tray and overlays stay alive with no
            // window open.
            _app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            // Any crash in an event handler re-raises straight back into the thread that
            // raised it - the render loop, for example. Log it, mark it handled, and let
            // the overlay keep running rather than tearing the whole app down.
            _app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                Log(e.Exception.ToString());
                e.Handled = true;
            };

            // Overlays are built before the settings window exists, and each is told to Restart
            // once here. Later rebuilds in OnState go through Apply(true) instead.
            BuildOverlays();
            foreach (OverlayWindow o in _overlays) o.Restart();

            _settingsWin = new SettingsWindow(uiDir);
            // The delegate reads _cfg at call time, so the window gets whatever Settings object is
            // current when it asks, not the one present when this line ran.
            _settingsWin.InitSettingsProvider = delegate { return Store.SerializeForUi(_cfg); };
            _settingsWin.StateReceived += OnState;
            _settingsWin.WallpaperRequested += delegate
            {
                try
                {
                    // Index 0 renders the first phrase as a one-off wallpaper. The window is told
                    // wallDone only if Apply returns without throwing.
                    WallpaperRenderer.Apply(_cfg, _fontDir, 0);
                    var done = new System.Collections.Generic.Dictionary<string, object>();
                    done["type"] = "wallDone";
                    _settingsWin.PostMessageObj(done);
                }
                catch (Exception ex) { Log(ex.ToString()); }
            };
            _settingsWin.WallpaperPhotoRequested += delegate(string path)
            {
                try
                {
                    // A wallpaper photo is Plus too, so the free build can't put one on the desktop.
                    if (!_cfg.IsPlus) return;
                    // Only ever a photo that's in the library being rotated - never
                    // an arbitrary path, so this can't be steered at another file.
                    if (string.IsNullOrEmpty(path) || _cfg.wallPhotos == null) return;
                    // The comparison ignores case, so a path that differs from a library entry
                    // only in letter case still counts as listed.
                    bool listed = false;
                    foreach (string p in _cfg.wallPhotos)
                        if (string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) { listed = true; break; }
                    if (!listed || !File.Exists(path)) return;
                    WallpaperRenderer.ApplyPhoto(path);
                    var done = new System.Collections.Generic.Dictionary<string, object>();
                    done["type"] = "wallDone";
                    done["photo"] = true;
                    _settingsWin.PostMessageObj(done);
                }
                catch (Exception ex) { Log(ex.ToString()); }
            };
            _settingsWin.WallpaperRemoveRequested += delegate
            {
                try { WallpaperRenderer.RestoreOriginal(); }
                catch (Exception ex) { Log(ex.ToString()); }
            };
            _settingsWin.PhotosRequested += OnPickPhotos;
            _settingsWin.ExportRequested += OnExportPlaylists;
            _settingsWin.InitPacksProvider = delegate { return PackStore.UiList(_cfg); };
            // Gives the window the screen count, which is the bound BuildOverlays checks
            // screenIndex against.
            _settingsWin.InitScreensProvider = delegate { return System.Windows.Forms.Screen.AllScreens.Length; };
            _settingsWin.InitThumbsProvider = delegate
            {
                // Phrase photos and wallpaper photos go into one list so a single Thumbs.Map call
                // covers both; a null list simply contributes nothing.
                List<string> all = new List<string>();
                if (_cfg.photos != null) all.AddRange(_cfg.photos);
                if (_cfg.wallPhotos != null) all.AddRange(_cfg.wallPhotos);
                return Thumbs.Map(all);
            };
            _settingsWin.InstallPackRequested += OnInstallPack;
            _settingsWin.RemovePackRequested += OnRemovePack;
            _settingsWin.ActivateKeyRequested += OnActivateKey;
            _settingsWin.CopyTextRequested += OnCopyText;
            _settingsWin.RemoveKeyRequested += OnRemoveKey;
            _settingsWin.PlusOffRequested += OnSetPlusOff;
            _settingsWin.OpenPackFolderRequested += OnOpenPackFolder;
            _settingsWin.ReadClipboardRequested += OnReadClipboard;
            _settingsWin.StartRecordingRequested += OnStartRecording;
            _settingsWin.StopRecordingRequested += OnStopRecording;
            _settingsWin.PreviewVoiceRequested += OnPreviewVoice;
            _settingsWin.StopPreviewRequested += delegate { StopPreview(); };
            _settingsWin.DeleteVoiceFileRequested += OnDeleteVoiceFile;
            _settingsWin.RecheckLicenseRequested += delegate { RunLicenseCheck(true); };
            _settingsWin.UiReady += delegate
            {
                // A downgrade notice found before the page could take messages is delivered here
                // once, then cleared.
                if (_pendingDowngrade != null) { _settingsWin.PostMessageObj(_pendingDowngrade); _pendingDowngrade = null; }
                if (_pendingPack == null) return;
                string p = _pendingPack;
                _pendingPack = null;
                // The install is queued with BeginInvoke rather than run inline, so it starts
                // after this ready handler has returned. Clearing _pendingPack first means a
                // second ready event won't install the same pack again.
                _app.Dispatcher.BeginInvoke(new Action(delegate { InstallPackFile(p); }));
            };
            _settingsWin.OpenUrlRequested += OnOpenUrl;
            _settingsWin.QuitRequested += delegate
            {
                // AllowClose is raised before Shutdown, and the tray icon is hidden so it doesn't
                // linger in the notification area; the tray's quit item repeats the same three
                // steps.
                _settingsWin.AllowClose = true;
                if (_tray != null) _tray.Visible = false;
                _app.Shutdown();
            };

            // The window is shown before SetupHotkey because the hotkey needs the window's handle
            // through HwndSource. SetupLicenseCheck comes last, so its result reaches a window
            // that already has its handlers wired.
            _settingsWin.Show();
            SetupTray();
            SetupHotkey();
            SetupShowSignal();
            SetupLicenseCheck();

            // _wallWasOn is set from the saved settings before ConfigureWallRotation runs. If
            // rotation was left on, it counts as already on, so the timer resumes without an
            // immediate repaint. If it was off, nothing is restored.
            _wallWasOn = _cfg.IsPlus && _cfg.wallRotate;
            ConfigureWallRotation();
            if (_wallWasOn) _wallTimer.Start(); // only if left on - day one changes nothing

            ApplySound(); // only plays if sound was left on
            ApplyVoice(); // and the same for a spoken sequence
            // On exit the tray icon is hidden and the sound, voice and preview players are all
            // stopped with no fade.
            _app.Exit += delegate { if (_tray != null) _tray.Visible = false; StopSound(0); StopVoice(0); StopPreview(); };

            _app.Run();
            // Keeps the mutex referenced until Run returns, so the single-instance claim lasts for
            // the whole session.
            GC.KeepAlive(_mutex);
        }

        /// <summary>
        /// Handles every settings edit from the window. The json is parsed into a new Settings
        /// object that replaces _cfg outright. After saving, the steps run in a fixed order:
        /// overlays, the tray tick, wallpaper rotation, sound, then voice, each reading the new
        /// _cfg.
        /// </summary>
        static void OnState(string json, bool restart)
        {
            Settings incoming = Store.Parse(json);
            // These fields belong to the app, not the settings window, and the window
            // never sends them. Keep what we have so an edit can't undo a Plus or pack unlock.
            if (_cfg != null)
            {
                incoming.plan = _cfg.plan;
                incoming.addons = _cfg.addons;
                incoming.licenseKey = _cfg.licenseKey;
                incoming.licenseEmail = _cfg.licenseEmail;
                incoming.licenseChecked = _cfg.licenseChecked;
                // The sanctuary borrows the overlay. holdActive marks the borrowing, so
                // an edit can't forget it and leave the overlay stranded mid-session.
                incoming.holdActive = _cfg.holdActive;
                // Example: with a sanctuary open, the window sends running=false. holdRunning
                // becomes false and running stays true, so ReleaseOverlay later restores false.
                // Without a session, the stored holdRunning carries over unchanged.
                if (_cfg.holdActive)
                {
                    // A Sanctuary is open: the edited value is what gets put back when it closes,
                    // while the overlay keeps running for now.
                    incoming.holdRunning = incoming.running;
                    incoming.running = true;
                }
                else
                    incoming.holdRunning = _cfg.holdRunning;
            }
            // _cfg is swapped for a new object rather than updated field by field. A licence check
            // still holding the old object detects the swap by reference in RunLicenseCheck.
            _cfg = incoming;
            Store.SaveRaw(Store.Serialize(_cfg));
            if (Store.LastSaveFailed)
            {
                // Say so. The in-memory settings are still right, so everything that
                // follows carries on from them - they'll just not survive a restart.
                var fail = new System.Collections.Generic.Dictionary<string, object>();
                fail["type"] = "saveFailed";
                _settingsWin.PostMessageObj(fail);
            }

            // Screen mode changed the set of overlays - rebuild first
            if (ScreenSig() != _screenSig)
            {
                // A rebuild makes fresh overlay windows, so they are applied with restart=true
                // whatever the window asked for.
                BuildOverlays();
                OverlaysApply(true);
            }
            else
                OverlaysApply(restart);

            // Keeps the tray's Running tick in line with the edit.
            if (_runItem != null) _runItem.Checked = _cfg.running;
            ConfigureWallRotation();
            ApplySound();
            ApplyVoice();
        }

        /// <summary>
        /// Example: screenMode "one" with screenIndex 2 gives "one|2". A null mode reads as
        /// "primary", matching BuildOverlays' own default.
        /// </summary>
        static string ScreenSig()
        {
            // Everything that decides which screens get an overlay, so a change to any of it rebuilds.
            return (_cfg.screenMode ?? "primary") + "|" + _cfg.screenIndex;
        }

        /// <summary>
        /// Closes and discards every existing overlay, then makes one per target screen. "all"
        /// covers every screen, and "one" uses screenIndex only when it is in range. Anything else,
        /// including an out-of-range index, falls back to the primary screen.
        /// </summary>
        static void BuildOverlays()
        {
            foreach (OverlayWindow o in _overlays)
                { try { o.Close(); } catch (Exception) { } }
            _overlays.Clear();

            // WPF works in device-independent pixels; WorkingArea is in physical pixels
            double dpiScale = 1.0;
            // The scale comes from the screen device context's horizontal DPI and stays 1 if that
            // call fails. Example: at 144 DPI the scale is 1.5, so a working area 2880 physical
            // pixels wide becomes 1920 device-independent units.
            try { using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero)) dpiScale = g.DpiX / 96.0; }
            catch (Exception) { }

            List<System.Windows.Forms.Screen> targets = new List<System.Windows.Forms.Screen>();
            string mode = _cfg.screenMode ?? "primary";
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            if (mode == "all")
                targets.AddRange(screens);
            else if (mode == "one" && _cfg.screenIndex >= 0 && _cfg.screenIndex < screens.Length)
                targets.Add(screens[_cfg.screenIndex]);
            else
                targets.Add(System.Windows.Forms.Screen.PrimaryScreen);

            foreach (System.Windows.Forms.Screen s in targets)
            {
                System.Drawing.Rectangle wa = s.WorkingArea;
                Rect target = new Rect(wa.X / dpiScale, wa.Y / dpiScale, wa.Width / dpiScale, wa.Height / dpiScale);

                OverlayWindow ow = new OverlayWindow(_cfg, _fontDir, target);
                ow.PlaysSound = _overlays.Count == 0; // clip sound from the first overlay only, so it is heard once
                ow.Show();
                _overlays.Add(ow);
            }
            // Records the signature this set was built for, so OnState rebuilds again only when
            // the mode or index changes.
            _screenSig = ScreenSig();
        }

        static void OverlaysApply(bool restart)
        {
            // The same Settings object reference is handed to every overlay along with the restart
            // flag.
            foreach (OverlayWindow o in _overlays)
                o.Apply(_cfg, restart);
        }

        // --- background sound ---------------------------------------------------

        static void ApplySound()
        {
            // Sound needs both soundOn and healthAck; if either is off, any player is stopped with
            // a 400 ms fade.
            if (!_cfg.soundOn || !_cfg.healthAck) { StopSound(400); return; }
            // Bilateral is a different sound from the binaural tone, with a different signature,
            // so switching between them restarts the player.
            bool bilateral = _cfg.BilateralActive;
            double beat = 0, carrier = 0, pulseHz = 0; bool mono = true;
            string sig;
            if (bilateral)
            {
                _cfg.ResolveBilateral(out pulseHz, out mono);
                // Example: a 1.5-hour timer with a beat of 4 on a carrier of 200 gives
                // "bin|4|200|1.5". Changing any of these, or switching between bilateral and
                // binaural, forces a new player. Volume is not in the signature, so a volume
                // change only calls SetVolume.
                sig = "bi|" + pulseHz + "|" + mono + "|" + _cfg.soundTimer;
            }
            else
            {
                _cfg.ResolveSound(out beat, out carrier);
                sig = "bin|" + beat + "|" + carrier + "|" + _cfg.soundTimer;
            }
            if (_sound != null && sig == _soundSig)
                { _sound.SetVolume(_cfg.soundVolume); return; }

            // The old player fades over 200 ms before the new one starts.
            StopSound(200);
            try
            {
                // The handler captures this local player, so OnSoundSessionEnded can tell whether
                // the player that ended is still the current one.
                var player = _sound = new BinauralPlayer();
                _sound.SessionEnded += delegate { OnSoundSessionEnded(player); };
                // The cast truncates toward zero, so 1.26 hours becomes 75 minutes rather than
                // 75.6.
                int minutes = (int)(_cfg.soundTimer * 60); // soundTimer reads in hours, the engine in minutes
                if (bilateral) _sound.StartBilateral(pulseHz, mono, _cfg.soundVolume, minutes);
                else _sound.Start(beat, carrier, _cfg.soundVolume, minutes);
                _soundSig = sig;
            }
            catch (Exception ex) { Log(ex.ToString()); _sound = null; _soundSig = null; }
        }

        static void StopSound(int fadeMs)
        {
            // Does nothing when no player exists. Otherwise the fields are cleared even if Stop
            // throws, so a failed stop still lets the next ApplySound start fresh.
            if (_sound == null) return;
            try { _sound.Stop(fadeMs); } catch (Exception) { }
            _sound = null;
            _soundSig = null;
        }

        public static string VoiceDir
        {
            // Recordings are saved under this folder, and IsInVoiceDir holds playback and deletion
            // to it.
            get { return Path.Combine(Store.LocalDir, "voice"); }
        }

        static void ApplyVoice()
        {
            // When voice is inactive the preview is not stopped, only brought to the current
            // volume, so a preview can still be heard while the sequence itself is off.
            if (!_cfg.VoiceActive) { StopVoice(400); if (_preview != null) _preview.SetVolume(_cfg.voiceVolume); return; }

            var files = _cfg.OrderedVoiceFiles;

            bool random = _cfg.voiceOrder == "random";

            // Example: two files played in random order with a gap of 5 give "a.wav|b.wav|True|5".
            // Reordering the files, switching the order mode or changing the gap changes the
            // signature and restarts playback.
            string sig = string.Join("|", files.ToArray()) + "|" + random + "|" + _cfg.voiceGap;
            if (_voice != null && sig == _voiceSig)
                { _voice.SetVolume(_cfg.voiceVolume); if (_preview != null) _preview.SetVolume(_cfg.voiceVolume); return; }

            StopVoice(200);
            // The preview is stopped only on this restart path; when the signature matches it
            // keeps playing.
            StopPreview(); // a preview of the old set is no use to the new one

            try
            {
                _voice = new VoicePlayer();
                // Passes true as the final flag, whereas the one-file preview in OnPreviewVoice
                // passes false.
                _voice.Start(files, random, _cfg.voiceGap, _cfg.voiceVolume, true);
                _voiceSig = sig;
            }
            catch (Exception ex) { Log(ex.ToString()); _voice = null; _voiceSig = null; }
        }

        static void StopVoice(int fadeMs)
        {
            if (_voice == null) return;
            try { _voice.Stop(fadeMs); } catch (Exception) { }
            _voice = null;
            _voiceSig = null;
        }

        static void OnPreviewVoice(string path)
        {
            try
            {
                // The current preview is stopped first, so at most one preview plays. A missing
                // path, or one outside the voice folder, then leaves nothing playing. If a preview
                // had been running, StopPreview has already told the window it stopped.
                StopPreview();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                // Only ever a file the library holds - the window can't make this play something else.
                if (!IsInVoiceDir(path)) return;

                _previewPath = path;
                _preview = new VoicePlayer();
                _preview.Finished += OnPreviewFinished;
                var one = new System.Collections.Generic.List<string>();
                one.Add(path);
                // One file, in fixed order, with a gap of 0, at the sequence's volume.
                _preview.Start(one, false, 0, _cfg.voiceVolume, false);
                PostPreviewState(true, path);
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        // Runs on the audio thread, which the settings window can't touch - hand it back. The
        // player calls this under its lock, which StopPreview's Stop waits for, so _preview is
        // still the one that finished.
        static void OnPreviewFinished()
        {
            try
            {
                // The finishing player is captured now. By the time the queued delegate runs, a
                // new preview may have replaced it, and the identity check then leaves the newer
                // one alone.
                var done = _preview;
                _app.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (_preview != done) return;
                    _preview = null;
                    _previewPath = null;
                    PostPreviewState(false, null);
                }));
            }
            catch (Exception) { }
        }

        static void StopPreview()
        {
            // The handler is removed before stopping, so a finish raised during Stop can't queue a
            // second state message. The fields are cleared and the window told playback stopped
            // even if either call throws.
            if (_preview == null) return;
            try { _preview.Finished -= OnPreviewFinished; } catch (Exception) { }
            try { _preview.Stop(0); } catch (Exception) { }
            _preview = null;
            _previewPath = null;
            PostPreviewState(false, null);
        }

        static void PostPreviewState(bool playing, string path)
        {
            try
            {
                if (_settingsWin == null) return;
                var m = new System.Collections.Generic.Dictionary<string, object>();
                m["type"] = "voicePreview";
                m["playing"] = playing;
                // A null path is sent as an empty string, so the window always receives a string.
                m["path"] = path ?? "";
                _settingsWin.PostMessageObj(m);
            }
            catch (Exception) { }
        }

        // Only ever a file the library holds - playback and deletion both refuse anything else,
        // so the window can't be pointed at a file of its own choosing.
        static bool IsInVoiceDir(string path)
        {
            try
            {
                // Trimming and then adding one backslash leaves the folder with exactly one
                // trailing separator. Example: with the voice folder at C:\data\voice,
                // C:\data\voice\a.wav passes but C:\data\voice2\a.wav fails, as does any file not
                // ending in .wav. GetFullPath resolves .. segments first, so a path that climbs
                // out is compared in its resolved form.
                string dir = Path.GetFullPath(VoiceDir).TrimEnd('\\') + "\\";
                string full = Path.GetFullPath(path);
                return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                    && full.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        static void OnStartRecording()
        {
            var msg = new System.Collections.Generic.Dictionary<string, object>();
            msg["type"] = "recordStarted";
            // The reply is always a recordStarted message. If the plan isn't Plus it carries
            // ok=false and the recorder is never touched; otherwise any running preview is stopped
            // before recording begins.
            if (!_cfg.IsPlus)
            {
                msg["ok"] = false;
                msg["error"] = "Recording your own affirmations is part of Plus.";
                _settingsWin.PostMessageObj(msg);
                return;
            }
            StopPreview();
            try
            {
                if (_recorder == null) _recorder = new VoiceRecorder();
                string err;
                bool ok = _recorder.Start(out err);
                msg["ok"] = ok;
                msg["error"] = err;
            }
            catch (Exception ex) { Log(ex.ToString()); msg["ok"] = false; msg["error"] = "Couldn’t start recording."; }
            _settingsWin.PostMessageObj(msg);
        }

        static void OnStopRecording()
        {
            var msg = new System.Collections.Generic.Dictionary<string, object>();
            msg["type"] = "recordStopped";
            try
            {
                // Stopping when nothing is recording gives ok=false with an empty error, so the
                // window has no message to show.
                if (_recorder == null || !_recorder.IsRecording)
                {
                    msg["ok"] = false; msg["error"] = ""; _settingsWin.PostMessageObj(msg);
                    return;
                }
                // The file is named voice- plus a local timestamp to the second, inside VoiceDir,
                // so it passes IsInVoiceDir later. Two stops within the same second would produce
                // the same name.
                string path = Path.Combine(VoiceDir, "voice-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".wav");
                double secs;
                bool ok = _recorder.Stop(path, out secs);
                msg["ok"] = ok;
                msg["file"] = ok ? path : "";
                // Seconds are rounded to one decimal place, and a false return from Stop is
                // reported as a recording that was too short.
                msg["seconds"] = Math.Round(secs, 1);
                msg["error"] = ok ? "" : "That recording was too short - hold on a moment longer.";
            }
            catch (Exception ex) { Log(ex.ToString()); msg["ok"] = false; msg["error"] = "Couldn’t save that recording."; }
            _settingsWin.PostMessageObj(msg);
        }

        static void OnDeleteVoiceFile(string path)
        {
            try
            {
                // Anything outside the voice folder is refused before anything is stopped. The
                // preview and the running sequence are both stopped with no fade, since either may
                // be playing the file; the sequence starts again only at a later ApplyVoice.
                if (!IsInVoiceDir(path)) return;
                StopPreview();
                StopVoice(0);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        // A session reaching its own time limit. The player has already faded itself out and
        // released its device - this is the app catching up with that, so the next edit
        // doesn't hand it a timer that's already fired. Brought onto the UI thread, since
        // _cfg and the window are only ever touched there.
        static void OnSoundSessionEnded(BinauralPlayer player)
        {
            _app.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (_sound != player) return;   // a player that settings have since replaced
                _sound = null;
                _soundSig = null;
                // Turning soundOn off and saving means the next ApplySound stops rather than
                // replaying the finished session, and the change survives a restart.
                _cfg.soundOn = false;
                Store.SaveRaw(Store.Serialize(_cfg));
                try
                {
                    var m = new System.Collections.Generic.Dictionary<string, object>();
                    m["type"] = "soundEnded";
                    _settingsWin.PostMessageObj(m);
                }
                catch (Exception) { }
            }));
        }

        // Lets a second launch (e.g. from Start menu) bring the existing window back
        static void SetupShowSignal()
        {
            // The event is auto-reset, so each wake of the waiting thread re-arms it for the next
            // second launch.
            _showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "ZENVETOR_SHOW_WINDOW");
            System.Threading.Thread t = new System.Threading.Thread(delegate()
            {
                // The loop ends only if WaitOne throws. The thread is a background thread, so it
                // never keeps the process alive at exit.
                while (true)
                {
                    try { _showEvent.WaitOne(); }
                    catch (Exception) { break; }
                    string pack = null;
                    try
                    {
                        if (File.Exists(HandoffPath))
                        {
                            pack = File.ReadAllText(HandoffPath).Trim();
                            // The file is deleted after reading so the same pack isn't installed
                            // again at the next show signal.
                            File.Delete(HandoffPath);
                        }
                    }
                    catch (Exception) { pack = null; }
                    try
                    {
                        string captured = pack;
                        // The queued delegate brings the window forward first, then installs only
                        // if the handed path still exists at that moment.
                        _app.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            _settingsWin.ShowAndFocus();
                            if (!string.IsNullOrEmpty(captured) && File.Exists(captured)) InstallPackFile(captured);
                        }));
                    }
                    catch (Exception) { }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        static void OnPickPhotos(string target)
        {
            // target: "flash" (phrase photos) or "wall" (wallpaper photos)
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Multiselect = true;
                // Any target other than "wall" is treated as a request for flash photos.
                dlg.Title = (target == "wall") ? "Add wallpaper photos" : "Add photos to flash";
                dlg.Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                // Parent it to the settings window so the dialog can't open behind it when the
                // window is frameless and always-on-top - with no chrome it's easy to lose.
                bool? r = _settingsWin.IsVisible ? dlg.ShowDialog(_settingsWin) : dlg.ShowDialog();
                // Cancelling or picking nothing sends no message.
                if (r == true && dlg.FileNames.Length > 0)
                {
                    var msg = new System.Collections.Generic.Dictionary<string, object>();
                    msg["type"] = "photosPicked";
                    msg["paths"] = dlg.FileNames;
                    msg["target"] = target;
                    // Thumbnails ride along so the add is one hop, not this plus a request per file.
                    msg["thumbs"] = Thumbs.Map(dlg.FileNames);
                    _settingsWin.PostMessageObj(msg);
                }
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        // Exports the playlist bank as a plain-text file. Never overwrites a library - it
        // is a copy, for editing elsewhere or printing.
        static void OnExportPlaylists()
        {
            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Title = "Export playlists";
                dlg.Filter = "Text file|*.txt";
                dlg.DefaultExt = "txt";
                dlg.FileName = "ZENVETOR-playlists.txt";
                dlg.InitialDirectory = Native.DownloadsFolder();
                bool? r = _settingsWin.IsVisible ? dlg.ShowDialog(_settingsWin) : dlg.ShowDialog();
                if (r != true) return;

                // Example: a playlist named "Morning" with two phrases writes MORNING, then "1."
                // and "2." lines for the phrases, then a blank line. An unnamed playlist prints as
                // UNTITLED.
                var sb = new StringBuilder();
                sb.AppendLine("ZENVETOR - Playlists");
                sb.AppendLine("Exported " + DateTime.Now.ToString("yyyy-MM-dd"));
                sb.AppendLine();
                if (_cfg.playlists != null)
                {
                    foreach (Playlist p in _cfg.playlists)
                    {
                        sb.AppendLine((p.name ?? "Untitled").ToUpperInvariant());
                        if (p.phrases != null)
                            for (int i = 0; i < p.phrases.Count; i++)
                                sb.AppendLine((i + 1) + ". " + p.phrases[i]);
                        sb.AppendLine();
                    }
                }
                // A write failure has its own catch so the user sees a message box. Failures while
                // setting up the dialog are only logged.
                try { File.WriteAllText(dlg.FileName, sb.ToString()); }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                    System.Windows.MessageBox.Show("ZENVETOR couldn't save your playlists there.\n\nTry saving to your Downloads or Documents folder instead.", "ZENVETOR", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        static void OnCopyText(string text)
        {
            // Null or empty text is ignored, leaving the clipboard as it was.
            try { if (!string.IsNullOrEmpty(text)) System.Windows.Clipboard.SetText(text); }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        static void OnSetPlusOff(bool off)
        {
            // Turning Plus off forces the plan to free at once. Turning it back on sets the plan
            // from whether a key is stored, then lets License.Enforce adjust it, and its reason
            // text is not used here. Everything that depends on the plan is re-applied, and the
            // window gets a full init with the new settings.
            _cfg.plusOff = off;
            // Off means back to basics, immediately. On restores whatever the license
            // check decides. The preferences themselves are never touched either way.
            if (off) _cfg.plan = "free";
            else
            {
                _cfg.plan = string.IsNullOrEmpty(_cfg.licenseKey) ? "free" : "plus";
                string why;
                License.Enforce(_cfg, out why);
            }
            Store.SaveRaw(Store.Serialize(_cfg));
            OverlaysApply(true);
            ConfigureWallRotation();
            ApplySound();
            ApplyVoice();
            var msg = new System.Collections.Generic.Dictionary<string, object>();
            msg["type"] = "init"; msg["settings"] = Store.SerializeForUi(_cfg);
            _settingsWin.PostMessageObj(msg);
        }

        static void OnRemoveKey()
        {
            // Clears the plan and every stored licence field, then re-applies everything that
            // depends on the plan. Wallpaper rotation, which requires IsPlus, therefore stops and
            // restores the original wallpaper if it was on.
            _cfg.plan = "free";
            _cfg.licenseKey = "";
            _cfg.licenseEmail = "";
            _cfg.licenseChecked = "";
            Store.SaveRaw(Store.Serialize(_cfg));
            OverlaysApply(true);
            ConfigureWallRotation();
            ApplySound();
            ApplyVoice();
            var msg = new System.Collections.Generic.Dictionary<string, object>();
            msg["type"] = "keyRemoved";
            _settingsWin.PostMessageObj(msg);
        }

        static void OnOpenPackFolder(string id)
        {
            // Opens the folder through the shell only when PackStore returns a non-empty path for
            // the id.
            try { string d = PackStore.FolderFor(id); if (!string.IsNullOrEmpty(d)) Process.Start(d); }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        // Tidy files from older builds that nothing reads any more.
        static void CleanLegacyFiles()
        {
            string[] stale = { "bridge.log", "wallpaper.bmp" };
            foreach (string name in stale)
            {
                try
                {
                    string p = Path.Combine(Store.Dir, name);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch (Exception) { }
            }
        }

        static void OnOpenUrl(string url)
        {
            try
            {
                // Only https links are opened; anything else is dropped without a message.
                if (!string.IsNullOrEmpty(url) && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    Process.Start(url);
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        // The window's list of what's installed and what it's showing for each one.
        static void PostPacks()
        {
            // Sent after installs, removals and pack key unlocks so the window's list reflects
            // what is installed and owned.
            var m = new System.Collections.Generic.Dictionary<string, object>();
            m["type"] = "packs";
            m["list"] = PackStore.UiList(_cfg);
            _settingsWin.PostMessageObj(m);
        }

        static void OnInstallPack()
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Title = "Install a ZENVETOR pack";
                dlg.Filter = "ZENVETOR pack|*.somotepack";
                dlg.InitialDirectory = Native.DownloadsFolder();
                bool? r = _settingsWin.IsVisible ? dlg.ShowDialog(_settingsWin) : dlg.ShowDialog();
                if (r != true) return;
                InstallPackFile(dlg.FileName);
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        /// <summary>
        /// Shared by the file dialog, command-line packs and packs handed over by a second launch.
        /// On failure the window gets packError with PackStore's reason and is brought forward. On
        /// success it gets the refreshed list, then packInstalled with two flags: needsKey when the
        /// pack is paid and not owned, and needsPlus when the plan lacks Plus.
        /// </summary>
        static void InstallPackFile(string path)
        {
            try
            {
                string why;
                PackManifest m = PackStore.Install(path, out why);
                if (m == null)
                {
                    var fail = new System.Collections.Generic.Dictionary<string, object>();
                    fail["type"] = "packError"; fail["msg"] = why;
                    _settingsWin.PostMessageObj(fail);
                    _settingsWin.ShowAndFocus();
                    return;
                }
                PostPacks();
                var ok = new System.Collections.Generic.Dictionary<string, object>();
                ok["type"] = "packInstalled";
                // A manifest's artist may be null and is sent as an empty string.
                ok["id"] = m.id; ok["name"] = m.name; ok["artist"] = m.artist ?? "";
                ok["needsKey"] = !m.free && !PackStore.IsOwned(_cfg, m);
                ok["needsPlus"] = !_cfg.IsPlus;
                _settingsWin.PostMessageObj(ok);
                _settingsWin.ShowAndFocus();
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        // Reads the clipboard once on request, so a licence key can be pasted in.
        // The clipboard is never written here.
        static void OnReadClipboard()
        {
            string text = "";
            // Any clipboard failure leaves the text empty, and surrounding whitespace is trimmed
            // before it is sent.
            try { text = System.Windows.Clipboard.GetText(); } catch (Exception) { }
            var m = new System.Collections.Generic.Dictionary<string, object>();
            m["type"] = "clipboardText"; m["text"] = text == null ? "" : text.Trim();
            _settingsWin.PostMessageObj(m);
        }

        static void OnRemovePack(string id)
        {
            // A selected pack is first removed from the selection, along with its phrase-off
            // entries keyed as id|..., and the overlays restart. Example: removing pack "calm"
            // drops "calm|3" but keeps "calmer|3", because the separator is part of the prefix.
            // PackStore.Remove then runs whether or not the pack was selected.
            if (_cfg.selectedPacks != null && _cfg.selectedPacks.Contains(id))
            {
                _cfg.selectedPacks.Remove(id);
                if (_cfg.packPhrasesOff != null)
                    _cfg.packPhrasesOff.RemoveAll(delegate (string k) { return k != null && k.StartsWith(id + "|", StringComparison.Ordinal); });
                Store.SaveRaw(Store.Serialize(_cfg));
                OverlaysApply(true);
            }
            PackStore.Remove(id);
            PostPacks();
        }

        static void OnActivateKey(string key)
        {
            // The License calls run on a pool thread. All changes to _cfg and the window happen
            // afterwards in the dispatcher delegate.
            System.Threading.Tasks.Task.Run(delegate
            {
                string status, email = "", source = "";
                // An exception from activation is treated as status "offline".
                try { status = License.Activate(key, out email, out source); }
                catch (Exception ex) { Log(ex.ToString()); status = "offline"; }

                // Not Plus - but it may be a pack's own key.
                var unlocked = new System.Collections.Generic.List<PackManifest>();
                // Packs are tried only when the result is "invalid". Each paid pack is tried by
                // its own productId first. If that is empty or not valid, its bundle ids are tried
                // in order, and the first valid one unlocks every pack listing that id, then
                // stops. Example: packs A and B both list bundle X and the key is valid for X:
                // checking A unlocks A and B, and checking B adds nothing new.
                if (status == "invalid")
                {
                    try
                    {
                        string unusedEmail;
                        foreach (PackManifest m in PackStore.All)
                        {
                            if (m.free) continue;
                            if (!string.IsNullOrEmpty(m.productId)
                                && License.ActivateForProduct(key, m.productId, out unusedEmail) == "valid")
                                unlocked.Add(m);
                            else if (m.bundleProductIds != null)
                            {
                                // A bundle key unlocks every pack that belongs to the bundle.
                                foreach (string bid in m.bundleProductIds)
                                {
                                    if (string.IsNullOrEmpty(bid)) continue;
                                    if (License.ActivateForProduct(key, bid, out unusedEmail) != "valid") continue;
                                    foreach (PackManifest bm in PackStore.All)
                                        if (bm.bundleProductIds != null && bm.bundleProductIds.Contains(bid)
                                            && !unlocked.Contains(bm)) unlocked.Add(bm);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log(ex.ToString()); }
                }

                _app.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // A pack unlock takes precedence. Ids are added to addons without duplicates,
                    // and the delegate returns before any Plus handling, so no keyResult is sent.
                    if (unlocked.Count > 0)
                    {
                        if (_cfg.addons == null) _cfg.addons = new System.Collections.Generic.List<string>();
                        var names = new System.Collections.Generic.List<string>();
                        foreach (PackManifest m in unlocked)
                        {
                            if (!_cfg.addons.Contains(m.id)) _cfg.addons.Add(m.id);
                            names.Add(m.name);
                        }
                        Store.SaveRaw(Store.Serialize(_cfg));
                        var ok = new System.Collections.Generic.Dictionary<string, object>();
                        ok["type"] = "packKeyResult";
                        ok["ok"] = true;
                        ok["names"] = names;
                        _settingsWin.PostMessageObj(ok);
                        PostPacks();
                        return;
                    }
                    // A round-trip UTC timestamp. It is stored as licenseChecked on success and
                    // sent back either way.
                    string stamp = DateTime.UtcNow.ToString("o");
                    if (status == "valid")
                    {
                        _cfg.plan = "plus";
                        // The key is stored trimmed, together with the email and source that
                        // Activate reported.
                        _cfg.licenseKey = key.Trim();
                        _cfg.licenseEmail = email;
                        _cfg.licenseChecked = stamp;
                        _cfg.plusSource = source;
                        Store.SaveRaw(Store.Serialize(_cfg));
                        OverlaysApply(true);
                        ConfigureWallRotation();
                    }
                    // Any status other than "valid" leaves _cfg untouched. The raw status string,
                    // such as "invalid" or "offline", goes to the window.
                    var msg = new System.Collections.Generic.Dictionary<string, object>();
                    msg["type"] = "keyResult";
                    msg["ok"] = status == "valid"; msg["status"] = status; msg["checked"] = stamp;
                    msg["email"] = email == null ? "" : email;
                    _settingsWin.PostMessageObj(msg);
                }));
            });
        }

        // --- wallpaper rotation -------------------------------------------------
        // Separate from the in-app rotation: this repaints the actual desktop
        // wallpaper with each phrase or photo in turn.

        static void ConfigureWallRotation()
        {
            // The timer and its tick handler are created once, so repeated calls don't stack
            // handlers.
            if (_wallTimer == null)
            {
                _wallTimer = new DispatcherTimer();
                _wallTimer.Tick += delegate { WallTick(); };
            }
            bool want = _cfg.IsPlus && _cfg.wallRotate;
            // The interval is refreshed on every call and never drops below 2 seconds; a setting
            // of 0 or 1 gives 2.
            _wallTimer.Interval = TimeSpan.FromSeconds(Math.Max(2, _cfg.wallEverySec));

            if (!want)
            {
                _wallTimer.Stop();
                if (_wallWasOn)
                {
                    _wallWasOn = false;
                    WallpaperRenderer.RestoreOriginal();
                }
                return;
            }

            // Switching on starts the timer and shows the first item immediately rather than after
            // a whole interval.
            if (!_wallWasOn)
            {
                _wallWasOn = true;
                _wallTimer.Start();
                WallTick();
            }
            else if (!_wallTimer.IsEnabled)
            {
                // Already on but stopped, as at startup: rotation resumes without an immediate
                // repaint.
                _wallTimer.Start();
            }
        }

        static void WallTick()
        {
            try
            {
                // Rotate over the chosen mix - phrases, photos, or both.
                string src = _cfg.wallSource ?? "both";
                // wallSource "photos" skips phrases and "phrases" skips photos; anything else,
                // null included, uses both. Photos that are switched off, empty or no longer on
                // disk are left out on every tick.
                List<string> phrases = (src == "photos") ? new List<string>() : _cfg.ActivePhrases;
                List<string> photos = new List<string>();
                if (src != "phrases" && _cfg.wallPhotos != null)
                    foreach (string p in _cfg.wallPhotos)
                    {
                        if (_cfg.wallPhotosOff != null && _cfg.wallPhotosOff.Contains(p)) continue;
                        try { if (!string.IsNullOrEmpty(p) && File.Exists(p)) photos.Add(p); }
                        catch (Exception) { }
                    }
                int n = phrases.Count + photos.Count;
                // With nothing to show, the tick does nothing and the current wallpaper stays.
                if (n == 0) return;

                int next;
                if (_cfg.wallOrder == "random")
                {
                    next = _wallRng.Next(n);
                    // Random order avoids showing the same item twice in a row: a repeated draw
                    // moves one step on, wrapping at the end. Example: with n=5 and a last index
                    // of 4, drawing 4 gives 0.
                    if (n > 1 && next == _wallIdx) next = (next + 1) % n;
                    _wallIdx = next;
                }
                else _wallIdx = (_wallIdx + 1) % n;

                // Phrases occupy indexes 0 to phrases.Count-1 and photos follow. Example: with 3
                // phrases and 2 photos, sequential ticks from -1 give 0, 1, 2 (phrases), then 3
                // and 4, which map to photos[0] and photos[1], then wrap to 0. If the list
                // shrinks, the modulo brings the index back into range.
                if (_wallIdx < phrases.Count)
                    WallpaperRenderer.Apply(_cfg, _fontDir, _wallIdx);
                else
                    WallpaperRenderer.ApplyPhoto(photos[_wallIdx - phrases.Count]);
            }
            catch (Exception ex) { Log(ex.ToString()); }
        }

        // --- licence check ------------------------------------------------------

        static void SetupLicenseCheck()
        {
            RunLicenseCheck();

            // Long-running app, so the offline grace window would otherwise run out
            // while this is still sitting open. Re-check every 24h as well.
            // DispatcherTimer ticks on the UI thread, where the window and the settings live.
            var t = new DispatcherTimer();
            t.Interval = TimeSpan.FromHours(24);
            t.Tick += delegate { RunLicenseCheck(); };
            t.Start();
        }

        /// <summary>
        /// Startup and timer checks are not user-requested, so a passing result stays silent.
        /// </summary>
        static void RunLicenseCheck() { RunLicenseCheck(false); }

        static void RunLicenseCheck(bool userRequested)
        {
            // The check runs against whatever Settings object is current now. If OnState swaps
            // _cfg while it runs, only plan and licenseChecked are copied from the checked object
            // onto the new one, and the other edits are kept.
            Settings snapshot = _cfg;
            System.Threading.Tasks.Task.Run(delegate
            {
                bool downgraded;
                string reason;
                // A check that throws is logged, and nothing is saved or posted.
                try { downgraded = License.Enforce(snapshot, out reason); }
                catch (Exception ex) { Log(ex.ToString()); return; }

                _app.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // If a setting changed in the meantime, carry the licence result
                    // over onto the live config.
                    if (!object.ReferenceEquals(snapshot, _cfg))
                    {
                        _cfg.plan = snapshot.plan;
                        _cfg.licenseChecked = snapshot.licenseChecked;
                    }
                    // Settings are saved each time a check completes, whether or not the plan
                    // changed.
                    Store.SaveRaw(Store.Serialize(_cfg));

                    // A downgrade re-applies everything that depends on the plan, resends the full
                    // settings and brings the window forward. The downgraded notice waits in
                    // _pendingDowngrade while the page isn't ready, and the UiReady handler
                    // delivers it.
                    if (downgraded)
                    {
                        OverlaysApply(true);
                        ConfigureWallRotation();
                        ApplySound();
                        ApplyVoice();

                        var m = new System.Collections.Generic.Dictionary<string, object>();
                        m["type"] = "init"; m["settings"] = Store.SerializeForUi(_cfg);
                        _settingsWin.PostMessageObj(m);

                        var n = new System.Collections.Generic.Dictionary<string, object>();
                        n["type"] = "downgraded"; n["reason"] = reason;
                        if (_settingsWin.WebReady) _settingsWin.PostMessageObj(n); else _pendingDowngrade = n;
                        _settingsWin.ShowAndFocus();
                    }
                    else if (userRequested)
                    {
                        // Only a user-requested check reports a pass, along with whether the plan
                        // now counts as Plus.
                        var n = new System.Collections.Generic.Dictionary<string, object>();
                        n["type"] = "licenseOk"; n["plus"] = _cfg.IsPlus;
                        _settingsWin.PostMessageObj(n);
                    }
                }));
            });
        }

        // --- tray ---------------------------------------------------------------

        static void SetupTray()
        {
            _tray = new System.Windows.Forms.NotifyIcon();
            _tray.Icon = MakeIcon();
            _tray.Text = "ZENVETOR - ambient affirmations";
            _tray.Visible = true;

            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();

            System.Windows.Forms.ToolStripMenuItem miOpen = new System.Windows.Forms.ToolStripMenuItem("Open ZENVETOR");
            miOpen.Font = new System.Drawing.Font(miOpen.Font, System.Drawing.FontStyle.Bold);
            miOpen.Click += delegate { _settingsWin.ShowAndFocus(); };

            _runItem = new System.Windows.Forms.ToolStripMenuItem("Running (Ctrl+Alt+O)");
            // _runItem is kept in a field so OnState, the hotkey and the hold and release paths
            // can update its tick.
            _runItem.Checked = _cfg.running;
            _runItem.Click += delegate { ToggleRunning(); };

            _sanctuaryItem = new System.Windows.Forms.ToolStripMenuItem("Enter Sanctuary");
            _sanctuaryItem.Click += delegate { OpenSanctuary(); };
            // The sanctuary item's enabled state is refreshed each time the menu opens, so it
            // follows plan changes with no other bookkeeping.
            menu.Opening += delegate { _sanctuaryItem.Enabled = _cfg.IsPlus; };

            System.Windows.Forms.ToolStripMenuItem miQuit = new System.Windows.Forms.ToolStripMenuItem("Quit ZENVETOR");
            // The same shutdown steps as the settings window's quit request.
            miQuit.Click += delegate
            {
                _settingsWin.AllowClose = true;
                _tray.Visible = false;
                _app.Shutdown();
            };

            menu.Items.Add(miOpen);
            menu.Items.Add(_runItem);
            menu.Items.Add(_sanctuaryItem);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add(miQuit);
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { _settingsWin.ShowAndFocus(); };
        }

        // The full-screen session. Plus only, one at a time.
        public static void OpenSanctuary()
        {
            // A second request only activates the existing window. The plan must be exactly
            // "plus". The settings window is hidden for the session if it was showing, the overlay
            // is held running, and the sanctuary covers the whole of the overlay's screen.
            if (_sanctuary != null) { try { _sanctuary.Activate(); } catch (Exception) { } return; }
            if (_cfg.plan != "plus") return;

            _sanctuaryHadSettings = _settingsWin != null && _settingsWin.IsVisible;
            if (_sanctuaryHadSettings) { try { _settingsWin.Hide(); } catch (Exception) { } }

            // The static flag is set before HoldOverlay applies the overlays, so that apply
            // already runs with it on.
            OverlayWindow.InSanctuary = true;
            HoldOverlay();
            _sanctuary = new SanctuaryWindow(_cfg, _fontDir, SanctuaryBounds());
            _sanctuary.Closed += delegate { CloseSanctuary(); };
            _sanctuary.Show();
            // Dropping and re-setting Topmost on each overlay raises it back above the sanctuary
            // window that was just shown.
            foreach (OverlayWindow o in _overlays)
                { try { o.Topmost = false; o.Topmost = true; } catch (Exception) { } }
        }

        static void CloseSanctuary()
        {
            // Runs from the sanctuary's Closed event. _sanctuary is cleared first so a later
            // OpenSanctuary can open a new one. The settings window reappears only if it was
            // visible before, and then the overlay's earlier running state is restored.
            if (_sanctuary == null) return;
            _sanctuary = null;
            OverlayWindow.InSanctuary = false;
            if (_sanctuaryHadSettings)
            {
                _sanctuaryHadSettings = false;
                if (_settingsWin != null) { try { _settingsWin.ShowAndFocus(); } catch (Exception) { } }
            }
            ReleaseOverlay();
        }

        // --- the desktop overlay, held for a session ---
        //
        // A session keeps the overlay running for its length and puts back whatever
        // was set before once it ends.

        public static void HoldOverlay()
        {
            // A second hold while one is active keeps the first saved value. Example: running was
            // false, so holdRunning becomes false and running true; ReleaseOverlay then puts false
            // back.
            if (_cfg.holdActive) return;
            _cfg.holdRunning = _cfg.running;
            _cfg.holdActive = true;
            _cfg.running = true;
            Store.SaveRaw(Store.Serialize(_cfg));
            if (_runItem != null) _runItem.Checked = _cfg.running;
            OverlaysApply(true);
            PostRunning();
        }

        public static void ReleaseOverlay()
        {
            // Does nothing unless a hold is active. holdRunning is reset to false once it has been
            // used.
            if (!_cfg.holdActive) return;
            _cfg.running = _cfg.holdRunning;
            _cfg.holdActive = false;
            _cfg.holdRunning = false;
            Store.SaveRaw(Store.Serialize(_cfg));
            if (_runItem != null) _runItem.Checked = _cfg.running;
            OverlaysApply(true);
            PostRunning();
        }

        static void PostRunning()
        {
            // Skipped while the settings window doesn't exist yet.
            if (_settingsWin == null) return;
            var m = new System.Collections.Generic.Dictionary<string, object>();
            m["type"] = "running"; m["value"] = _cfg.running;
            _settingsWin.PostMessageObj(m);
        }

        // The same screen the overlay is using, in the same units it lays out its own.
        static Rect SanctuaryBounds()
        {
            // Uses the screen's full Bounds rather than the working area the overlays use, and in
            // "all" mode picks the primary screen. The same horizontal-DPI scale converts physical
            // pixels to WPF units.
            double dpiScale = 1.0;
            try { using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero)) dpiScale = g.DpiX / 96.0; }
            catch (Exception) { }
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            string mode = _cfg.screenMode ?? "primary";
            System.Windows.Forms.Screen screen = (mode == "one"
                && _cfg.screenIndex >= 0 && _cfg.screenIndex < screens.Length)
                ? screens[_cfg.screenIndex]
                : System.Windows.Forms.Screen.PrimaryScreen;
            System.Drawing.Rectangle b = screen.Bounds;
            return new Rect(b.X / dpiScale, b.Y / dpiScale, b.Width / dpiScale, b.Height / dpiScale);
        }

        static void ToggleRunning()
        {
            // Called by the tray item and by the hotkey. It flips running, saves, restarts the
            // overlays, and sends the window the new value.
            _cfg.running = !_cfg.running;
            if (_runItem != null) _runItem.Checked = _cfg.running;
            Store.SaveRaw(Store.Serialize(_cfg));
            OverlaysApply(true);
            var msg = new System.Collections.Generic.Dictionary<string, object>();
            msg["type"] = "running"; msg["value"] = _cfg.running;
            _settingsWin.PostMessageObj(msg);
        }

        static void SetupHotkey()
        {
            // Needs the settings window's handle, which exists once the window has been shown; if
            // no HwndSource is found, the hotkey is skipped. The registration id 1 is the id
            // WndProc checks for.
            WindowInteropHelper h = new WindowInteropHelper(_settingsWin);
            HwndSource src = HwndSource.FromHwnd(h.Handle);
            if (src == null) return;
            src.AddHook(WndProc);
            Native.RegisterHotKey(h.Handle, 1, Native.MOD_ALT | Native.MOD_CONTROL, 0x4F); // VK_O
        }

        // A small hand-drawn tray icon: dark square with a light "S"
        static System.Drawing.Icon MakeIcon()
        {
            // Prefer the proper icon file, copied next to the exe
            try
            {
                // Loads the 16x16 image from the icon file when the file is present.
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zenvetor.ico");
                if (File.Exists(p)) return new System.Drawing.Icon(p, 16, 16);
            }
            catch (Exception) { }

            // Fallback: a small drawn "S" in Georgia, if the icon file wasn't copied through.
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(32, 32);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // The fallback fills a 32x32 bitmap with near-black, centres a light S one pixel
                // lower, and turns the bitmap into an icon handle.
                g.Clear(System.Drawing.Color.FromArgb(20, 20, 20));
                using (System.Drawing.Font f = new System.Drawing.Font("Georgia", 18, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
                using (System.Drawing.SolidBrush b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(244, 241, 234)))
                using (System.Drawing.StringFormat sf = new System.Drawing.StringFormat())
                {
                    sf.Alignment = System.Drawing.StringAlignment.Center;
                    sf.LineAlignment = System.Drawing.StringAlignment.Center;
                    g.DrawString("S", f, b, new System.Drawing.RectangleF(0, 1, 32, 32), sf);
                }
            }
            return System.Drawing.Icon.FromHandle(bmp.GetHicon());
        }

        static void Log(string msg)
        {
            try
            {
                // Appends one line per entry with a local timestamp and two spaces. Any failure to
                // write is swallowed, so logging never throws into its caller.
                Directory.CreateDirectory(Store.Dir);
                File.AppendAllText(Path.Combine(Store.Dir, "error.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
            catch (Exception) { }
        }

        static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returns zero for every message and marks only this hotkey as handled, so all other
            // messages carry on to normal processing.
            const int WM_HOTKEY = 0x0312;
            if (msg == WM_HOTKEY && wParam.ToInt32() == 1)
            {
                ToggleRunning();
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
