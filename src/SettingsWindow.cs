using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Zenvetor
{
    /// <summary>
    /// A floating, borderless panel that hosts the ZENVETOR settings UI (WebView2 over the bundled
    /// ui/ folder) and talks to the host over a small JSON message bus. The page draws the whole
    /// panel; this window only supplies the WebView, window chrome/dragging and hiding, and raises
    /// events for the host to act on (the page sends back its settings on every change).
    ///
    /// Message protocol (JSON objects with a "type" string):
    ///   page -&gt; host:  ready | state {settings, restart} | drag | minimize | hide | sanctuary | quit
    ///                     readClipboard | recheckLicense | activateKey {key} | removeKey | setPlusOff {off}
    ///                     setWallpaper | setWallpaperPhoto {path} | removeWallpaper | pickPhotos {target}
    ///                     exportPlaylists | installPack | removePack {id} | openPackFolder {id} | openUrl {url}
    ///                     copyText {text} | startRecording | stopRecording | previewVoice {path}
    ///                     stopPreview | deleteVoiceFile {path}
    ///   host -&gt; page:  init {settings, packs, screenCount, thumbs, appVersion}, plus whatever the host posts
    /// </summary>
    public class SettingsWindow : Window
    {
        private readonly WebView2 _web;
        private readonly string _uiDir;
        private readonly JavaScriptSerializer _ser = new JavaScriptSerializer();
        private bool _webReady;
        /// <summary>The page has posted "ready"; PostJson drops messages until then.</summary>
        public bool WebReady { get { return _webReady; } }

        /// <summary>Set when the app really exits so OnClosing doesn't veto it.</summary>
        public bool AllowClose;

        // ---------------- events raised on the UI thread ----------------
        public event Action<string, bool> StateReceived;          // settings JSON, restart
        public event Action WallpaperRequested;                   // paint the phrases onto the wallpaper
        public event Action<string> WallpaperPhotoRequested;     // desktop photo path
        public event Action WallpaperRemoveRequested;             // clear the wallpaper
        public event Action<string> PhotosRequested;              // target; host opens the photo picker
        public event Action ExportRequested;                      // host exports the current library
        public event Action<string> ActivateKeyRequested;
        public event Action<string> CopyTextRequested;            // put arbitrary text on the clipboard
        public event Action RemoveKeyRequested;
        public event Action<bool> PlusOffRequested;
        public event Action<string> OpenPackFolderRequested;
        public event Action ReadClipboardRequested;
        public event Action RecheckLicenseRequested;
        public event Action UiReady;
        public event Action<string> OpenUrlRequested;
        public event Action QuitRequested;
        public event Action InstallPackRequested;
        public event Action<string> RemovePackRequested;
        public event Action StartRecordingRequested;
        public event Action StopRecordingRequested;
        public event Action<string> PreviewVoiceRequested;
        public event Action StopPreviewRequested;
        public event Action<string> DeleteVoiceFileRequested;

        /// <summary>Snapshot of persisted settings (JSON text) for the init message.</summary>
        public Func<string> InitSettingsProvider;
        /// <summary>Snapshot of installed packs for the init message.</summary>
        public Func<object> InitPacksProvider;
        /// <summary>Displays currently attached, sent as "screenCount" in the init message.</summary>
        public Func<object> InitScreensProvider;
        /// <summary>Thumbnail data for the init message.</summary>
        public Func<object> InitThumbsProvider;
        public SettingsWindow(string uiDir)
        {
            _uiDir = uiDir;
            Title = "ZENVETOR";
            try
            {
                string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zenvetor.ico");
                if (File.Exists(ico)) Icon = BitmapFrame.Create(new Uri(ico));
            }
            catch (Exception) { }
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize;
            ShowInTaskbar = true;

            Width = 430;
            var wa = SystemParameters.WorkArea;
            Height = Math.Max(600, Math.Min(920, wa.Height - 48));
            Left = wa.Right - Width - 24;
            Top = wa.Top + (wa.Height - Height) / 2;

            _web = new WebView2();
            try { _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFD, 0xFC, 0xFA); } catch (Exception) { }
            Content = _web;

            SourceInitialized += delegate
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                int cornerPreference = Native.DWMWCP_DONOTROUND;
                Native.DwmSetWindowAttribute(h, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, sizeof(int));
            };

            Loaded += OnLoaded;
            Closing += delegate(object s, CancelEventArgs e)
            {
                if (!AllowClose) { e.Cancel = true; Hide(); }
            };
        }

        static System.Threading.Tasks.Task<CoreWebView2Environment> _env;

        /// <summary>
        /// The one WebView2 environment of the process, made on first use; the settings page and
        /// the Sanctuary share it (and its user-data folder).
        /// </summary>
        public static System.Threading.Tasks.Task<CoreWebView2Environment> SharedEnvironment()
        {
            if (_env == null)
            {
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVETOR", "WebView2");
                // No background reports, no sync, no Shopping/Collections chrome.
                var envOptions = new CoreWebView2EnvironmentOptions(null, null, null);
                envOptions.AdditionalBrowserArguments = string.Join(" ", new[] {
                    "--disable-background-networking", "--disable-component-update", "--disable-sync",
                    "--disable-domain-reliability", "--no-pings", "--dns-prefetch-disable",
                    "--disable-features=OptimizationHints,Translate,MediaRouter,InterestFeedContentSuggestions,msSmartScreenProtection,DnsOverHttps,EdgeCollections,MsEdgeShoppingAssistant,EdgeDiscoverPage,CalculateNativeWinOcclusion",
                    // Keep DNS on the Windows/router setup.
                    "--dns-over-https-mode=off"});
                envOptions.EnableTrackingPrevention = true;
                envOptions.AllowSingleSignOnUsingOSPrimaryAccount = false;
                envOptions.AreBrowserExtensionsEnabled = false;
                _env = CoreWebView2Environment.CreateAsync(null, userData, envOptions);
            }
            return _env;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                CoreWebView2Environment env = await SharedEnvironment();
                await _web.EnsureCoreWebView2Async(env);
                CoreWebView2 core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.SetVirtualHostNameToFolderMapping("zenvetor.invalid", _uiDir, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += OnWebMessage;
                // The translation script, as the Sanctuary gets it, runs as the page's document is created.
                string translationScript = Lang.PageScript(_uiDir);
                if (translationScript != null)
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(translationScript);
                _web.Source = new Uri("https://zenvetor.invalid/settings.html");
            }
            catch (Exception ex)
            {
                MessageBox.Show("ZENVETOR could not start its interface (WebView2).\n\n" + ex.Message, "ZENVETOR", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> msg;
            try { msg = _ser.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); } catch (Exception) { return; }
            if (msg == null || !msg.ContainsKey("type")) return;
            string type = Convert.ToString(msg["type"]);

            switch (type)
            {
                case "ready":
                    _webReady = true;
                    PostInit();
                    if (UiReady != null) UiReady();
                    break;
                case "readClipboard":
                    if (ReadClipboardRequested != null) ReadClipboardRequested();
                    break;
                case "recheckLicense":
                    if (RecheckLicenseRequested != null) RecheckLicenseRequested();
                    break;
                case "state":
                    if (StateReceived != null)
                    {
                        string settingsJson = Convert.ToString(msg["settings"]);
                        bool restart = msg.ContainsKey("restart") ? Convert.ToBoolean(msg["restart"]) : false;
                        StateReceived(settingsJson, restart);
                    }
                    break;
                case "drag":
                    IntPtr h = new WindowInteropHelper(this).Handle;
                    // Release the capture our mouse-down click took first
                    // (DragMove does this internally) -- otherwise the child
                    // WebView2 windows keep receiving WM_MOUSEMOVE.
                    Native.ReleaseCapture();
                    Native.SendMessage(h, Native.WM_NCLBUTTONDOWN, new IntPtr(Native.HTCAPTION), IntPtr.Zero);
                    break;
                case "sanctuary":
                    Program.OpenSanctuary();
                    break;
                case "minimize":
                    WindowState = WindowState.Minimized;
                    break;
                case "hide":
                    Hide();
                    break;
                case "setWallpaper":
                    if (WallpaperRequested != null) WallpaperRequested();
                    break;
                case "setWallpaperPhoto":
                    if (WallpaperPhotoRequested != null && msg.ContainsKey("path"))
                        WallpaperPhotoRequested(Convert.ToString(msg["path"]));
                    break;
                case "removeWallpaper":
                    if (WallpaperRemoveRequested != null) WallpaperRemoveRequested();
                    break;
                case "pickPhotos":
                    if (PhotosRequested != null) PhotosRequested(msg.ContainsKey("target") ? Convert.ToString(msg["target"]) : "");
                    break;
                case "exportPlaylists":
                    if (ExportRequested != null) ExportRequested();
                    break;
                case "previewVoice":
                    if (PreviewVoiceRequested != null && msg.ContainsKey("path")) PreviewVoiceRequested(Convert.ToString(msg["path"]));
                    break;
                case "stopPreview":
                    if (StopPreviewRequested != null) StopPreviewRequested();
                    break;
                case "deleteVoiceFile":
                    if (DeleteVoiceFileRequested != null && msg.ContainsKey("path")) DeleteVoiceFileRequested(Convert.ToString(msg["path"]));
                    break;
                case "activateKey":
                    if (ActivateKeyRequested != null && msg.ContainsKey("key")) ActivateKeyRequested(Convert.ToString(msg["key"]));
                    break;
                case "copyText":
                    if (CopyTextRequested != null && msg.ContainsKey("text")) CopyTextRequested(Convert.ToString(msg["text"]));
                    break;
                case "removeKey":
                    if (RemoveKeyRequested != null) RemoveKeyRequested();
                    break;
                case "setPlusOff":
                    if (PlusOffRequested != null && msg.ContainsKey("off")) PlusOffRequested(Convert.ToBoolean(msg["off"]));
                    break;
                case "openPackFolder":
                    if (OpenPackFolderRequested != null && msg.ContainsKey("id")) OpenPackFolderRequested(Convert.ToString(msg["id"]));
                    break;
                case "openUrl":
                    if (OpenUrlRequested != null && msg.ContainsKey("url")) OpenUrlRequested(Convert.ToString(msg["url"]));
                    break;
                case "quit":
                    if (QuitRequested != null) QuitRequested();
                    break;
                case "installPack":
                    if (InstallPackRequested != null) InstallPackRequested();
                    break;
                case "removePack":
                    if (RemovePackRequested != null && msg.ContainsKey("id")) RemovePackRequested(Convert.ToString(msg["id"]));
                    break;
                case "startRecording":
                    if (StartRecordingRequested != null) StartRecordingRequested();
                    break;
                case "stopRecording":
                    if (StopRecordingRequested != null) StopRecordingRequested();
                    break;
            }
        }

        private void PostInit()
        {
            if (InitSettingsProvider == null) return;
            var obj = new Dictionary<string, object>();
            obj["type"] = "init";
            obj["settings"] = InitSettingsProvider(); // JSON string
            if (InitPacksProvider != null) obj["packs"] = InitPacksProvider();
            if (InitScreensProvider != null) obj["screenCount"] = InitScreensProvider();
            if (InitThumbsProvider != null) obj["thumbs"] = InitThumbsProvider();
            obj["appVersion"] = Store.AppVersion;
            PostJson(_ser.Serialize(obj));
        }
        public void PostJson(string json)
        {
            try { if (_webReady && _web.CoreWebView2 != null) _web.CoreWebView2.PostWebMessageAsJson(json); }
            catch (Exception) { }
        }

        public void PostMessageObj(Dictionary<string, object> obj) { PostJson(_ser.Serialize(obj)); }

        /// <summary>Show the panel near its current position and bring it forward.</summary>
        public void ShowAndFocus()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
    }
}
