/*
 * Keeps the application folder in step with a remote manifest, then hands off to the menu window
 * or a license prompt. On load, StartLogicAsync downloads the manifest and walks its file list.
 * Each file is either trusted from local_version.json (matching hash, size and last-write time),
 * hashed with SHA-256, or downloaded through a temp file and hashed again. Verified files are
 * recorded in a LocalVersion, and that file is saved only when the loop completes, so a failed or
 * cancelled run leaves the previous cache file as it was. Status and progress reach the UI through
 * Dispatcher.Invoke, and closing the window cancels the token that stops the run.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One client is shared by the manifest request and every file download, and each request
        /// gives up after five minutes.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Loaded from the base directory in the constructor. Its license flag decides between the
        /// menu and the license overlay, and AcceptBtn_Click sets and saves it.
        /// </summary>
        private ObrorioConfig _cfg;

        // Ustaw na swój folder z manifest.json i plikami (tylko https: manifest podaje hashe plików)
        private const string ManifestUrl = "https://203.0.113.10/api/files/manifest.json";

        // Nazwa pliku .exe, który chcesz uruchomić po sukcesie
        private const string ClientExeName = "MirevanClient.exe";

        /// <summary>
        /// Every manifest path is resolved under this folder, and ResolveLocalPath rejects any path
        /// that escapes it.
        /// </summary>
        private readonly string _baseDir;
        /// <summary>
        /// Downloads are written here under random names and moved into place only once they are
        /// complete.
        /// </summary>
        private readonly string _tmpDir;
        private readonly string _localVersionPath;

        /// <summary>
        /// Created for each run by StartLogicAsync and cancelled from the window's Closing handler.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Polled only at the start of each file, so a pause takes effect after the current
        /// download finishes.
        /// </summary>
        private bool _isPaused = false;
        /// <summary>
        /// Blocks a second concurrent run and is reset in StartLogicAsync's finally block.
        /// </summary>
        private bool _isRunning = false;

        public MainWindow()
        {
            InitializeComponent();
            // A failure here is reported in a message box but does not stop the launcher, and the
            // update still runs.
            try
            {
                // Automatyczna instalacja embedded client_defaults (ścieżki doinstalacji: %AppData%\Mirevan\otclientv8)
                updater.ClientDefaultsInstaller.InstallIfNeeded();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się przygotować plików klienta:\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            _baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _cfg = ObrorioConfig.Load(_baseDir);
            _tmpDir = Path.Combine(_baseDir, "_tmp");
            _localVersionPath = Path.Combine(_baseDir, "local_version.json");

            Loaded += MainWindow_Loaded;

            Closing += (s, e) =>
            {
                // Makes the next ThrowIfCancellationRequested, Task.Delay or download read throw
                // OperationCanceledException, which StartLogicAsync swallows without showing an
                // error.
                _cts?.Cancel();
            };
        }

        // ===========================
        //  UI / Drag / Buttons
        // ===========================

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void PauseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only flips the flag. The update loop sees it before the next file and then waits in
            // 250 ms steps until it is cleared or the run is cancelled.
            _isPaused = !_isPaused;
            SetStatus(_isPaused ? "Paused..." : "Resuming...", (int)Bar.Value);
        }

        /// <summary>
        /// Close raises the Closing handler, which cancels any running update.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // jak zamykasz okno w trakcie pobierania, to ucinamy pobieranie
            Close();
        }

        private void LicenseLink_Click(object sender, RoutedEventArgs e)
        {
            // Otwieramy okno z regulaminem
            var licenseWin = new LicenseWindow { Owner = this };
            licenseWin.ShowDialog();
        }

        /// <summary>
        /// Saving the flag means ContinueAfterUpdate goes straight to the menu on later launches.
        /// </summary>
        private void AcceptBtn_Click(object sender, RoutedEventArgs e)
        {
            // 1. Zaznaczamy akceptację w konfiguracji
            _cfg.LicenseAgreement = true;
            _cfg.Save(_baseDir);

            // 2. Chowamy napis i przyciski
            LicenseOverlay.Visibility = Visibility.Collapsed;

            // 3. Otwieramy menu od razu
            OpenMenu();
        }

        // ===========================
        //  Update flow
        // ===========================

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Warstwa licencji zawsze domyślnie chowana
            Dispatcher.Invoke(() =>
            {
                LicenseOverlay.Visibility = Visibility.Collapsed;
                UpdateControls.Visibility = Visibility.Visible;
            });

            // Wypełnienie idzie od lewej, a procent widać po prawej
            Bar.SizeChanged += (_, __) => UpdateProgressFill();
            // Keeps the custom fill in step with both resizing and every change of Bar.Value.
            Bar.ValueChanged += (_, __) => UpdateProgressFill();

            await StartLogicAsync();
        }

        private async Task StartLogicAsync()
        {
            if (_isRunning) return;
            _isRunning = true;

            _cts = new CancellationTokenSource();

            try
            {
                if (!Directory.Exists(_tmpDir)) Directory.CreateDirectory(_tmpDir);

                SetStatus("Checking for updates...", 0);
                SetFilePercent(null);

                var manifest = await DownloadManifestAsync();
                // A missing file list counts as zero and ends the run without reaching the menu.
                var totalFiles = manifest.files?.Count ?? 0;

                if (totalFiles <= 0)
                {
                    SetStatus("No files in manifest.", 0);
                    return;
                }

                var localVersion = LoadLocalVersion();
                // When a cache exists this is the same object, so entries are updated in place and
                // entries not touched in this run carry over into the saved file.
                var newLocalVersion = localVersion ?? new LocalVersion();
                newLocalVersion.version = manifest.version;
                if (newLocalVersion.files == null) newLocalVersion.files = new Dictionary<string, LocalFileInfo>();

                // Entries skipped for a null or blank path still count in totalFiles, so the
                // overall percent keeps advancing.
                for (int i = 0; i < totalFiles; i++)
                {
                    _cts.Token.ThrowIfCancellationRequested();

                    // jeśli pauza - chwilę czekamy
                    while (_isPaused) await Task.Delay(250, _cts.Token);

                    var f = manifest.files[i];
                    if (f == null || string.IsNullOrWhiteSpace(f.path)) continue;

                    // Normalizing here makes the path match the dictionary keys written by
                    // UpdateLocalFileCache.
                    f.path = NormalizeRelPath(f.path);

                    // Procent ładowania: od 0 do 100 przypisany do każdego pliku
                    var overallPct = (int)((i + 1) * 100.0 / totalFiles);
                    // overallPct counts files, not bytes: with 3 files it reads 33, 66 and then
                    // 100 after the last one.
                    var shortName = Path.GetFileName(f.path);
                    // Names longer than 48 characters are cut to their first 48 characters
                    // followed by "...".
                    if (shortName.Length > 48) shortName = shortName.Substring(0, 48) + "...";

                    // 1) Najpierw tani check cache (mtime+size+sha)
                    if (IsFileTrustedByCache(f.path, f.sha256, localVersion))
                    {
                        // Cache hit: the hash, size and write time all match, so the file is
                        // accepted without being read.
                        SetFilePercent(100);
                        SetStatus($"Checking: {shortName}", overallPct);
                        continue;
                    }

                    // 2) Sprawdzanie SHA (jeśli nie ma w cache, nie pasuje do lastWrite/size/sha -> sprawdź ponownie)
                    if (NeedsUpdate(f.path, f.sha256))
                    {
                        // The file is missing or its hash differs, so it is downloaded and hashed
                        // again. A second mismatch throws, which ends the run in the generic catch
                        // before local_version.json is saved.
                        SetFilePercent(0);
                        SetStatus($"Downloading: {shortName}", overallPct);

                        await DownloadAndMoveFile(manifest.baseUrl, f, _cts.Token);

                        // po pobraniu jeszcze raz sprawdź hash żeby mieć pewność
                        if (NeedsUpdate(f.path, f.sha256))
                            throw new Exception("Downloaded file is invalid: " + f.path);

                        SetFilePercent(100);
                    }
                    else
                    {
                        // The hash already matches, so only the cache entry is refreshed below.
                        SetFilePercent(100);
                        SetStatus($"Verified: {shortName}", overallPct);
                    }

                    // 3) Zapisz do lokalnego cache (jako że plik istnieje już prawidłowy)
                    UpdateLocalFileCache(newLocalVersion, f.path, f.sha256);
                }

                // Reached only when every entry has been handled; cancellation or any exception
                // skips it.
                SaveLocalVersion(newLocalVersion);

                SetFilePercent(100);
                SetStatus("Game is up to date! (100%)", 100);

                // Po 100% od razu przechodzimy dalej (menu albo akceptacja licencji)
                ContinueAfterUpdate();
            }
            catch (OperationCanceledException)
            {
                // user closed
            }
            catch (Exception ex)
            {
                // Any other failure, such as a network error, a hash mismatch, a path outside the
                // folder or a bad manifest, ends the run here with its message in the status line.
                SetStatus("Error: " + ex.Message, 0);
            }
            finally
            {
                // Lets StartLogicAsync run again after a failure or cancellation.
                _isRunning = false;
            }
        }

        private void OpenMenu()
        {
            // Lets OpenMenu be called from any thread by re-entering itself on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(OpenMenu);
                return;
            }

            // Hands the settings, the base folder and the executable name to the menu window.
            var menuWindow = new MenuWindow(_cfg, _baseDir, ClientExeName);
            menuWindow.Show();

            // zamykamy launcher po otwarciu menu
            Close();
        }

        private void ContinueAfterUpdate()
        {
            // Uses the same UI-thread re-entry as OpenMenu.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ContinueAfterUpdate);
                return;
            }

            if (_cfg.LicenseAgreement)
            {
                // Od razu otwieramy MenuWindow
                OpenMenu();
            }
            else
            {
                // Pokaż dolną belkę akceptacji
                UpdateControls.Visibility = Visibility.Collapsed;
                LicenseOverlay.Visibility = Visibility.Visible;
            }
        }

        // ===========================
        //  Download
        // ===========================

        private async Task DownloadAndMoveFile(string baseUrl, ManifestFile f, CancellationToken token)
        {
            // Resolving the path first means a path that escapes the client folder throws before
            // any network request.
            var localPath = ResolveLocalPath(f.path);
            var url = CombineUrl(baseUrl, f.path);
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Download address is not https: " + url);

            // A unique temp name keeps a partial download from ever overwriting the live file.
            var tmpFile = Path.Combine(_tmpDir, $"{Guid.NewGuid():N}.tmp");

            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // 8192-byte chunks instead of being buffered whole.
                using (var resp = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    resp.EnsureSuccessStatusCode();

                    // A value of -1 marks an unknown length.
                    var totalBytes = resp.Content.Headers.ContentLength ?? -1L;
                    var received = 0L;

                    using (var stream = await resp.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var buffer = new byte[8192];
                        int read;

                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await fs.WriteAsync(buffer, 0, read, token);
                            received += read;

                            if (totalBytes > 0)
                            {
                                // For example, a 20000-byte file reports 40% after the first 8192
                                // bytes, 81% after 16384 bytes and 100% at the end.
                                int filePct = (int)(received * 100.0 / totalBytes);
                                SetFilePercent(filePct);
                            }
                            else
                            {
                                // With no usable length, including zero, the per-file percent is
                                // blanked instead of shown.
                                SetFilePercent(null);
                            }
                        }
                    }
                }
            }
            catch
            {
                // nieudane lub przerwane pobieranie - usuń niepełny plik tymczasowy
                File.Delete(tmpFile);
                // Rethrowing passes cancellation and errors on to StartLogicAsync.
                throw;
            }

            // nadpisz / zastąp plik
            var dir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // File.Move throws when the target exists, so the old file is deleted first.
            if (File.Exists(localPath))
                File.Delete(localPath);

            File.Move(tmpFile, localPath);
        }

        /// <summary>
        /// Returns true when the file is missing or its hash differs. The SHA-256 is formatted as
        /// lowercase hex without dashes and compared with the lowercased manifest value, so a null
        /// or empty expected hash always reports that an update is needed.
        /// </summary>
        private bool NeedsUpdate(string relPath, string expectedHash)
        {
            relPath = NormalizeRelPath(relPath);
            var local = ResolveLocalPath(relPath);
            if (!File.Exists(local)) return true;

            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(local))
            {
                var hash = sha.ComputeHash(fs);
                var computed = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                return computed != (expectedHash ?? "").ToLowerInvariant();
            }
        }

        // ===========================
        //  Local version json
        // ===========================

        private bool IsFileTrustedByCache(string relPath, string expectedHash, LocalVersion local)
        {
            // Returns true only when the cache has an entry for the path, the file exists, the
            // cached hash equals the manifest hash, and both size and last-write ticks match. Any
            // difference sends the file to a full hash check.
            relPath = NormalizeRelPath(relPath);
            if (string.IsNullOrWhiteSpace(relPath)) return false;
            if (local?.files == null) return false;

            if (!local.files.TryGetValue(relPath, out var info)) return false;

            var localPath = ResolveLocalPath(relPath);
            if (!File.Exists(localPath)) return false;

            var fi = new FileInfo(localPath);
            var expected = (expectedHash ?? "").ToLowerInvariant();

            if (!string.Equals((info.sha256 ?? "").ToLowerInvariant(), expected, StringComparison.OrdinalIgnoreCase))
                return false;

            if (info.size != fi.Length) return false;
            // Any change to the file's write time is enough to force it to be hashed again.
            if (info.lastWriteUtcTicks != fi.LastWriteTimeUtc.Ticks) return false;

            return true;
        }

        /// <summary>
        /// Records the file's current size and write time next to the manifest hash. The caller
        /// invokes it only after the hash has been confirmed, so each entry describes a verified
        /// file. A missing file gets no entry.
        /// </summary>
        private void UpdateLocalFileCache(LocalVersion local, string relPath, string sha256)
        {
            relPath = NormalizeRelPath(relPath);
            if (string.IsNullOrWhiteSpace(relPath)) return;

            if (local.files == null)
                local.files = new Dictionary<string, LocalFileInfo>();

            var localPath = ResolveLocalPath(relPath);
            if (!File.Exists(localPath)) return;

            var fi = new FileInfo(localPath);
            local.files[relPath] = new LocalFileInfo
            {
                sha256 = (sha256 ?? "").ToLowerInvariant(),
                size = fi.Length,
                lastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks
            };
        }

        // ===========================
        //  UI helpers
        // ===========================

        private void SetStatus(string text, int? pct = null)
        {
            // Invoke runs synchronously on the UI thread. A null pct changes only the text and
            // leaves the bar where it is.
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = text;
                if (pct.HasValue)
                {
                    Bar.Value = pct.Value;
                    PercentText.Text = $"{pct.Value}%";
                    UpdateProgressFill();
                }
            });
        }

        /// <summary>
        /// A null value clears the per-file percent text.
        /// </summary>
        private void SetFilePercent(int? pct)
        {
            Dispatcher.Invoke(() =>
            {
                if (pct.HasValue)
                {
                    FilePercentText.Text = $"({pct.Value}%)";
                }
                else
                {
                    FilePercentText.Text = "";
                }
            });
        }

        private void UpdateProgressFill()
        {
            // The template may not be applied yet, in which case nothing is drawn until the next
            // size or value change.
            var fill = Bar.Template?.FindName("Fill", Bar) as FrameworkElement;
            if (fill == null) return;

            // Full track width without border and padding (2px per side)
            var trackWidth = Math.Max(0, Bar.ActualWidth - 4);

            // For example, an ActualWidth of 304 and a Value of 50 give a track of 300 and a fill
            // of 150.
            fill.Width = trackWidth * (Bar.Value / 100.0);
        }

        private async Task<Manifest> DownloadManifestAsync()
        {
            var json = await _httpClient.GetStringAsync(ManifestUrl);
            return JsonConvert.DeserializeObject<Manifest>(json);
        }

        private void SaveLocalVersion(LocalVersion v)
        {
            var json = JsonConvert.SerializeObject(v, Formatting.Indented);
            File.WriteAllText(_localVersionPath, json);
        }

        /// <summary>
        /// Any read or parse error yields null, which makes every file miss the cache and be
        /// hashed.
        /// </summary>
        private LocalVersion LoadLocalVersion()
        {
            try
            {
                if (!File.Exists(_localVersionPath)) return null;
                var json = File.ReadAllText(_localVersionPath);
                var local = JsonConvert.DeserializeObject<LocalVersion>(json);
                if (local != null && local.files == null)
                    local.files = new Dictionary<string, LocalFileInfo>();
                return local;
            }
            catch { return null; }
        }

        /// <summary>
        /// For example, "\\data\\a.png" becomes "data/a.png"; this form is used as the cache key.
        /// </summary>
        private static string NormalizeRelPath(string path) =>
            (path ?? "").Replace("\\", "/").TrimStart('/');

        private string ResolveLocalPath(string relPath)
        {
            // The root gets a trailing separator so that a sibling folder sharing its prefix, such
            // as app2 next to app, fails the StartsWith test.
            var root = Path.GetFullPath(_baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            // GetFullPath collapses ".." segments, so a path such as "../x.dll" lands outside the
            // root and throws.
            var full = Path.GetFullPath(Path.Combine(root, (relPath ?? "").Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("File path outside of client folder: " + relPath);

            return full;
        }

        /// <summary>
        /// Adds exactly one slash between the base and the path when the base lacks one, and turns
        /// backslashes into slashes.
        /// </summary>
        private static string CombineUrl(string baseUrl, string relPath) =>
            (baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/") + relPath.Replace("\\", "/");

        /// <summary>
        /// The JSON shape of the manifest: a version, the download base address and the file list.
        /// </summary>
        public class Manifest
        {
            public int version { get; set; }
            public string baseUrl { get; set; }
            public List<ManifestFile> files { get; set; }
        }
        public class ManifestFile
        {
            public string path { get; set; }   // używamy tylko path jako względną ścieżkę w client
            public string sha256 { get; set; } // hash
        }

        /// <summary>
        /// The JSON shape of local_version.json, with files keyed by normalized relative path.
        /// </summary>
        public class LocalVersion
        {
            public int version { get; set; }
            public Dictionary<string, LocalFileInfo> files { get; set; } = new Dictionary<string, LocalFileInfo>();
        }

        /// <summary>
        /// A snapshot that IsFileTrustedByCache uses to skip hashing.
        /// </summary>
        public class LocalFileInfo
        {
            public string sha256 { get; set; }
            public long size { get; set; }
            public long lastWriteUtcTicks { get; set; }
        }
    }
}
