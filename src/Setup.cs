/*
 * Runs a Windows setup flow that either installs the bundled app or runs it portably from a
 * per-user cache. Main rejects anything older than 64-bit Windows 10. It then either performs the
 * elevated Visual C++ runtime install, when relaunched with RuntimeCommand, or hands off to
 * RunApp, which shows a SetupProgress window and does all its work in that window's Shown handler.
 * In install mode it ensures the runtime, extracts the embedded zip into a temporary stage and
 * runs the app with --install. On a fall-back exit code, or in portable mode, it extracts into a
 * hash-named directory under LocalApplicationData, verifies that directory file by file against
 * the zip, and launches from there. Stages come from CreateStage and are deleted only through
 * RemoveStage, which checks their name and parent first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup {
  private const string RuntimeCommand = "--install-visual-cpp-runtime";
  private const string SetupHandoff = "MEHRDESK_SETUP_HANDOFF";
  private const string BundleResource = "MehrDesk.Bundle.zip";
  private const string BundleDirectory = "MehrDesk-Studio";
  private const string RuntimeKey =
    @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
  private const string StagePrefix = "MehrDesk-Setup-";
  /// <summary>
  /// Exit code treated, together with 1641, as meaning a reboot is needed; RunApp also returns it
  /// in that case.
  /// </summary>
  private const int RestartRequired = 3010;
  /// <summary>
  /// Runtimes older than this are treated as absent by IsCompatibleRuntime, so HasRuntime is false
  /// and an install is started.
  /// </summary>
  private static readonly Version MinimumRuntime =
    new Version(14, 40, 33816, 0);
  /// <summary>
  /// Exit code from the app's install launch that makes setup fall through to the portable path
  /// instead of reporting an error.
  /// </summary>
  private const int RunWithoutInstall = 82;
  /// <summary>
  /// Accepted by InstallRuntime as success only if HasRuntime then finds a compatible runtime.
  /// </summary>
  private const int NewerVersionInstalled = -2147023258;
  /// <summary>
  /// Compared case-insensitively with the SHA-256 of the extracted runtime installer in
  /// VerifyRuntime; a mismatch throws before it is run.
  /// </summary>
  internal const string RuntimeHash =
    "CC0FF0EB1DC3F5188AE6300FAEF32BF5BEEBA4BDD6E8E445A9184072096B713B";

  [STAThread]
  private static int Main(string[] args) {
    Application.EnableVisualStyles();
    // Checked before any other path, so neither the elevated runtime install nor the app starts on
    // an unsupported system; the exit code is 1.
    if (Environment.OSVersion.Version.Major < 10 ||
        !Environment.Is64BitOperatingSystem) {
      ShowMessage("این بسته برای ویندوز ۱۰ و ۱۱ نسخهٔ ۶۴ بیتی است.",
                  MessageBoxIcon.Error);
      return 1;
    }
    // The install path relaunches Setup elevated with RuntimeCommand and reads
    // this exit code as InstallRuntime's.
    if (args.Length == 1 && args[0] == RuntimeCommand) {
      try {
        return InstallRuntime();
      } catch (Exception ex) {
        ShowMessage(
          "نصب پیش‌نیاز Visual C++ کامل نشد." + Environment.NewLine +
          Environment.NewLine + ex.Message,
          MessageBoxIcon.Error);
        return 1;
      }
    }
    // --install must be the only argument; every other argument list, including an empty one,
    // selects portable mode and is forwarded to the app.
    if (args.Length == 1 && args[0] == "--install") {
      return RunApp(true, new string[0]);
    }
    return RunApp(false, args);
  }

  /// <summary>
  /// Returns the code held in result when Application.Run ends. It starts at 1 and keeps the last
  /// assigned value when an error message is shown, e.g. the non-zero app exit code that caused the
  /// exception.
  /// </summary>
  private static int RunApp(bool install, string[] applicationArgs) {
    using (SetupFonts fonts = new SetupFonts()) {
      using (SetupProgress window = new SetupProgress(fonts, install)) {
        int result = 1;
        // Work runs in an async Shown handler so the window is visible and pumping messages while
        // blocking calls run under Task.Run; Application.Run returns only after the finally block
        // closes the window.
        window.Shown += async delegate {
          string staging = null;
          string parent = Path.GetTempPath();
          try {
            if (install && !HasRuntime()) {
              window.Status = "در حال نصب پیش‌نیاز Visual C++…";
              // Relaunches this executable elevated through the shell; UseShellExecute is required
              // for the runas verb, and the exit code comes from InstallRuntime or from Main's
              // error handler.
              int runtimeResult = await Task.Run(delegate {
                return RunAndWait(new ProcessStartInfo {
                  FileName = Application.ExecutablePath,
                  Arguments = RuntimeCommand,
                  WorkingDirectory = Environment.SystemDirectory,
                  UseShellExecute = true,
                  Verb = "runas",
                });
              });
              // 1641 is handled like RestartRequired: the user is asked to reboot and rerun, and
              // nothing is staged.
              if (runtimeResult == RestartRequired || runtimeResult == 1641) {
                ShowMessage(
                  "برای تکمیل نصب Visual C++، ویندوز را دوباره راه‌اندازی کنید " +
                  "و سپس همین نصب‌کننده را اجرا کنید.",
                  MessageBoxIcon.Information);
                result = RestartRequired;
                return;
              }
              // Other non-zero codes from the elevated child become the result without another
              // message here.
              if (runtimeResult != 0) {
                result = runtimeResult;
                return;
              }
              // A zero exit code is not enough on its own; the registry must also show a
              // compatible version.
              if (!HasRuntime()) {
                throw new InvalidOperationException(
                  "نسخهٔ موردنیاز Visual C++ پس از نصب پیدا نشد.");
              }
            }
            window.Status = "در حال آماده‌سازی فایل‌های مهر دسک…";
            if (install) {
              // The stage lives in the user's temp folder and is removed in finally once the app
              // exits, succeeds or fails.
              staging = CreateStage(parent);
              string payload = await Task.Run(delegate {
                return ExtractBundle(staging);
              });
              ProcessStartInfo app = StartInfo(payload, "--install");
              // Marks the install launch for the app; the portable launch below removes the
              // variable again.
              app.EnvironmentVariables[SetupHandoff] = "1";
              // Hidden while the app runs and shown again only if setup continues into portable
              // mode.
              window.Hide();
              result = await Task.Run(delegate { return RunAndWait(app); });
              // RunWithoutInstall falls through to the portable path with the still-empty
              // applicationArgs; 0 ends here and any other code is reported as an error.
              if (result == RunWithoutInstall) {
                window.Show();
                window.Status = "در حال آماده‌سازی اجرای بدون نصب…";
              } else {
                if (result != 0) {
                  throw new InvalidOperationException(
                    "MehrDesk installer exit code: " + result);
                }
                return;
              }
            }
            string portablePayload =
              await Task.Run(delegate { return PreparePortable(); });
            // The protocol handler is only registered on a launch with no arguments.
            if (applicationArgs.Length == 0) {
              RegisterPortableProtocol(portablePayload);
            }
            // JoinArguments re-quotes the original arguments so the app's command line splits back
            // into the same values.
            ProcessStartInfo portableApp =
              StartInfo(portablePayload, JoinArguments(applicationArgs));
            // ProcessStartInfo starts from this process's environment, so the marker is removed to
            // keep it off portable launches even if it is set here.
            portableApp.EnvironmentVariables.Remove(SetupHandoff);
            window.Hide();
            result = await Task.Run(delegate { return RunAndWait(portableApp); });
            if (result != 0) {
              throw new InvalidOperationException(
                "MehrDesk exit code: " + result);
            }
          } catch (Win32Exception ex) {
            // Native error 1223 gets its own message; other start failures show ex.Message.
            ShowMessage(
              ex.NativeErrorCode == 1223
                ? "درخواست دسترسی مدیر لغو شد. برای ادامه، " +
                  "نصب‌کننده را دوباره اجرا کنید."
                : "باز کردن مهر دسک ممکن نشد." +
                  Environment.NewLine + Environment.NewLine + ex.Message,
              MessageBoxIcon.Error);
          } catch (Exception ex) {
            ShowMessage(
              "آماده‌سازی مهر دسک کامل نشد." + Environment.NewLine +
              Environment.NewLine + ex.Message,
              MessageBoxIcon.Error);
          } finally {
            // RemoveStage returns at once for a null stage, as in portable mode.
            RemoveStage(staging, parent);
            window.Close();
          }
        };
        Application.Run(window);
        return result;
      }
    }
  }

  /// <summary>
  /// UseShellExecute must be false for callers to set EnvironmentVariables on the result.
  /// </summary>
  private static ProcessStartInfo StartInfo(string payload,
                                            string arguments) {
    return new ProcessStartInfo(
      Path.Combine(payload, "MehrDesk.exe"), arguments) {
      WorkingDirectory = payload,
      UseShellExecute = false,
    };
  }

  /// <summary>
  /// Points the protocol handler in the current user's classes at the portable payload, unless the
  /// merged classes root already has a command outside the portable root.
  /// </summary>
  private static void RegisterPortableProtocol(string payload) {
    string portableRoot = Path.Combine(
      Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData),
      "MehrDesk",
      "Portable");
    using (RegistryKey existing = Registry.ClassesRoot.OpenSubKey(
             @"mehrdesk\shell\open\command")) {
      string command = existing == null ? null :
        existing.GetValue(null) as string;
      // A command under another folder is left alone; one under the Portable folder, such as an
      // older hash folder, is rewritten to this payload. The trailing separator stops a sibling
      // folder whose name only starts with Portable from matching.
      if (!string.IsNullOrEmpty(command) &&
          command.IndexOf(portableRoot + Path.DirectorySeparatorChar,
                          StringComparison.OrdinalIgnoreCase) < 0) {
        return;
      }
    }
    using (RegistryKey scheme = Registry.CurrentUser.CreateSubKey(
             @"Software\Classes\mehrdesk")) {
      scheme.SetValue(null, "URL:MehrDesk");
      // An empty URL Protocol value marks the key as a URL scheme for the shell.
      scheme.SetValue("URL Protocol", "");
      using (RegistryKey icon = scheme.CreateSubKey(@"DefaultIcon")) {
        icon.SetValue(null, "\"" + Path.Combine(payload, "MehrDesk.exe") +
                                "\",0");
      }
      using (RegistryKey command =
               scheme.CreateSubKey(@"shell\open\command")) {
        // %1 is quoted so a URL containing spaces reaches the app as one argument.
        command.SetValue(
          null, "\"" + Path.Combine(payload, "MehrDesk.exe") + "\" \"%1\"");
      }
    }
  }

  /// <summary>
  /// Quotes every argument by the usual Windows command-line rules: backslashes are doubled only
  /// when they come before a quote, either an embedded one or the closing one; an empty argument
  /// becomes "".
  /// </summary>
  private static string JoinArguments(string[] args) {
    StringBuilder joined = new StringBuilder();
    foreach (string arg in args) {
      if (joined.Length > 0) {
        joined.Append(' ');
      }
      joined.Append('"');
      int backslashes = 0;
      foreach (char character in arg) {
        if (character == '\\') {
          backslashes++;
          continue;
        }
        // Example: two backslashes followed by a quote emit 2*2+1 = 5 backslashes, then the quote;
        // two backslashes followed by a letter emit both unchanged.
        joined.Append('\\', character == '"' ? backslashes * 2 + 1
                                             : backslashes);
        joined.Append(character);
        backslashes = 0;
      }
      // Trailing backslashes are doubled so the closing quote is not escaped, e.g. C:\dir\ becomes
      // "C:\dir\\".
      joined.Append('\\', backslashes * 2);
      joined.Append('"');
    }
    return joined.ToString();
  }

  internal static bool IsCompatibleRuntime(object installed,
                                           string versionText) {
    Version version;
    return installed is int && ((int)installed) == 1 &&
      versionText != null &&
      Version.TryParse(versionText.TrimStart('v', 'V'), out version) &&
      version >= MinimumRuntime;
  }

  internal static bool HasRuntime() {
    // Opens the 64-bit view explicitly so the x64 key is read even if this process runs as 32-bit.
    using (RegistryKey view = RegistryKey.OpenBaseKey(
             RegistryHive.LocalMachine, RegistryView.Registry64)) {
      using (RegistryKey key = view.OpenSubKey(RuntimeKey)) {
        return key != null && IsCompatibleRuntime(
          key.GetValue("Installed"),
          key.GetValue("Version") as string);
      }
    }
  }

  /// <summary>
  /// Runs in the elevated child; it returns 0 or a restart code, or throws, and Main turns a throw
  /// into exit code 1.
  /// </summary>
  private static int InstallRuntime() {
    // Returns 0 without staging anything if a compatible runtime is already present.
    if (HasRuntime()) {
      return 0;
    }
    using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
      WindowsPrincipal principal = new WindowsPrincipal(identity);
      // Checked explicitly because the stage is created under Program Files.
      if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) {
        throw new InvalidOperationException(
          "برای نصب پیش‌نیاز، دسترسی مدیر لازم است.");
      }
    }
    string root = Environment.GetFolderPath(
      Environment.SpecialFolder.ProgramFiles);
    string staging = CreateStage(root);
    try {
      string installer = Path.Combine(staging, "vc_redist.x64.exe");
      ExtractRuntime(installer);
      int result = RunAndWait(new ProcessStartInfo {
        FileName = installer,
        Arguments = "/install /passive /norestart",
        WorkingDirectory = staging,
        UseShellExecute = false,
      });
      // Restart codes are returned before the registry check, since the parent responds to them by
      // asking for a reboot.
      if (result == RestartRequired || result == 1641) {
        return result;
      }
      // Accepted codes count only if the registry then shows a compatible runtime; otherwise the
      // code is reported in hex, e.g. 1 becomes 0x00000001.
      if ((result == 0 || result == NewerVersionInstalled ||
           result == 1638) && HasRuntime()) {
        return 0;
      }
      throw new InvalidOperationException(
        "Microsoft installer exit code: 0x" + result.ToString("X8"));
    } finally {
      // Removes the stage whether the installer succeeded, failed or threw.
      RemoveStage(staging, root);
    }
  }

  internal static void ExtractRuntime(string path) {
    using (Stream input = Assembly.GetExecutingAssembly()
             .GetManifestResourceStream("MehrDesk.Runtime.x64.exe")) {
      if (input == null) {
        throw new InvalidDataException(
          "The embedded Visual C++ package is missing.");
      }
      // CreateNew throws if the file already exists; the hash is checked only after the written
      // file is closed.
      using (FileStream output = new FileStream(
               path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        input.CopyTo(output);
      }
    }
    VerifyRuntime(path);
  }

  internal static void VerifyRuntime(string path) {
    using (FileStream file = File.OpenRead(path))
    using (SHA256 hash = SHA256.Create()) {
      string actual = BitConverter.ToString(hash.ComputeHash(file))
        .Replace("-", "");
      if (!string.Equals(actual, RuntimeHash,
                         StringComparison.OrdinalIgnoreCase)) {
        throw new InvalidDataException(
          "Microsoft installer SHA-256 verification failed.");
      }
    }
  }

  private static string CreateStage(string parent) {
    // A blank or relative parent throws. The name is StagePrefix plus a 32-digit GUID, the exact
    // pattern RemoveStage requires before deleting.
    if (string.IsNullOrWhiteSpace(parent) || !Path.IsPathRooted(parent)) {
      throw new IOException(
        "A Windows staging directory could not be found.");
    }
    string stage = Path.Combine(Path.GetFullPath(parent),
                                StagePrefix + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(stage);
    return stage;
  }

  private static Stream OpenBundle() {
    Stream bundle = Assembly.GetExecutingAssembly()
      .GetManifestResourceStream(BundleResource);
    if (bundle == null) {
      throw new InvalidDataException(
        "The MehrDesk application bundle is missing.");
    }
    return bundle;
  }

  /// <summary>
  /// Extracts the whole zip into the stage, so the stage must not already hold any of its files.
  /// The content must sit under BundleDirectory, and three required files must exist there or it
  /// throws.
  /// </summary>
  internal static string ExtractBundle(string staging) {
    using (Stream bundle = OpenBundle())
    using (ZipArchive archive = new ZipArchive(bundle, ZipArchiveMode.Read)) {
      archive.ExtractToDirectory(staging);
    }
    string payload = Path.Combine(staging, BundleDirectory);
    if (!File.Exists(Path.Combine(payload, "MehrDesk.exe")) ||
        !File.Exists(Path.Combine(payload, "librustdesk.dll")) ||
        !File.Exists(Path.Combine(payload, "data", "app.so"))) {
      throw new InvalidDataException(
        "The MehrDesk application bundle is incomplete.");
    }
    return payload;
  }

  /// <summary>
  /// The cache folder name is the SHA-256 of the embedded zip. A new bundle therefore gets a new
  /// folder, and a reused folder is fully re-verified by MatchesBundle before being returned.
  /// </summary>
  private static string PreparePortable() {
    string root = Path.Combine(
      Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData),
      "MehrDesk", "Portable");
    string bundleHash;
    using (Stream bundle = OpenBundle())
    using (SHA256 hash = SHA256.Create()) {
      bundleHash = BitConverter.ToString(hash.ComputeHash(bundle))
        .Replace("-", "");
    }
    string payload = Path.Combine(root, bundleHash);
    if (Directory.Exists(payload)) {
      if (MatchesBundle(payload)) {
        return payload;
      }
      // A concurrent process may be writing this directory. Never publish its
      // partial generation under this hash; use a private directory instead.
      payload = Path.Combine(root, bundleHash + "-" +
                                    Guid.NewGuid().ToString("N"));
    }
    // Extracts into a separate stage under the same root, so the Move is a rename on one volume
    // and the payload appears complete.
    string staging = CreateStage(root);
    try {
      string extracted = ExtractBundle(staging);
      try {
        Directory.Move(extracted, payload);
      } catch (IOException) {
        // If the Move fails because the payload already exists, that copy is used only when it
        // matches the bundle exactly.
        if (!Directory.Exists(payload) || !MatchesBundle(payload)) {
          throw;
        }
      }
      return payload;
    } finally {
      RemoveStage(staging, root);
    }
  }

  /// <summary>
  /// True only when path, and nothing inside it, is a reparse point, each zip file exists there
  /// with the same length and SHA-256, and there are no extra files.
  /// </summary>
  private static bool MatchesBundle(string path) {
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
      return false;
    }
    HashSet<string> expectedFiles =
      new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    using (Stream bundle = OpenBundle())
    using (ZipArchive archive = new ZipArchive(bundle, ZipArchiveMode.Read))
    using (SHA256 hash = SHA256.Create()) {
      foreach (ZipArchiveEntry entry in archive.Entries) {
        // Entries with an empty Name are folder entries with no file to compare.
        if (entry.Name.Length == 0) {
          continue;
        }
        // Strips the BundleDirectory prefix and its slash, so <BundleDirectory>/data/app.so maps
        // to data\app.so under path.
        string relative = entry.FullName.Substring(BundleDirectory.Length + 1);
        string target = Path.Combine(
          path, relative.Replace('/', Path.DirectorySeparatorChar));
        expectedFiles.Add(target);
        FileInfo output = new FileInfo(target);
        // Length is compared first so a mismatched file is rejected without hashing.
        if (!output.Exists || output.Length != entry.Length ||
            (output.Attributes & FileAttributes.ReparsePoint) != 0) {
          return false;
        }
        using (Stream expected = entry.Open())
        using (FileStream actual = output.OpenRead()) {
          if (Convert.ToBase64String(hash.ComputeHash(expected)) !=
              Convert.ToBase64String(hash.ComputeHash(actual))) {
            return false;
          }
        }
      }
      // CheckPortableDirectory removes each file it finds from expectedFiles and fails on any
      // extra one; Count == 0 confirms every expected file was found.
      return CheckPortableDirectory(path, expectedFiles) &&
             expectedFiles.Count == 0;
    }
  }

  private static bool CheckPortableDirectory(
      string path, HashSet<string> expectedFiles) {
    // Recurses into subfolders and fails on any reparse point. Matching needs enumerated paths to
    // take the same form as those built from path, compared case-insensitively.
    foreach (string entry in Directory.EnumerateFileSystemEntries(path)) {
      FileAttributes attributes = File.GetAttributes(entry);
      if ((attributes & FileAttributes.ReparsePoint) != 0) {
        return false;
      }
      if ((attributes & FileAttributes.Directory) != 0) {
        if (!CheckPortableDirectory(entry, expectedFiles)) {
          return false;
        }
      } else if (!expectedFiles.Remove(entry)) {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Deletes a stage only if it sits directly in parent and is named StagePrefix plus an N-format
  /// GUID. IO and access errors are traced, not thrown, so cleanup never replaces the error already
  /// being reported.
  /// </summary>
  private static void RemoveStage(string staging, string parent) {
    if (staging == null) {
      return;
    }
    try {
      DirectoryInfo info = new DirectoryInfo(staging);
      Guid generation;
      // TrimEnd is needed because parent may end in a separator, as GetTempPath does, while
      // Parent.FullName has none.
      if (!string.Equals(info.Parent.FullName,
                         Path.GetFullPath(parent).TrimEnd('\\'),
                         StringComparison.OrdinalIgnoreCase) ||
          !info.Name.StartsWith(StagePrefix, StringComparison.Ordinal) ||
          !Guid.TryParseExact(
            info.Name.Substring(StagePrefix.Length), "N", out generation)) {
        return;
      }
      // A stage that is a reparse point is left in place instead of being deleted recursively.
      if ((info.Attributes & FileAttributes.ReparsePoint) == 0) {
        info.Delete(true);
      }
    } catch (IOException ex) {
      Trace.WriteLine(ex.Message);
    } catch (UnauthorizedAccessException ex) {
      Trace.WriteLine(ex.Message);
    }
  }

  /// <summary>
  /// Blocks until the process exits; RunApp calls it inside Task.Run so the window keeps
  /// responding.
  /// </summary>
  private static int RunAndWait(ProcessStartInfo start) {
    using (Process process = Process.Start(start)) {
      if (process == null) {
        throw new InvalidOperationException("Windows could not start the installer.");
      }
      process.WaitForExit();
      return process.ExitCode;
    }
  }

  private static void ShowMessage(string text, MessageBoxIcon icon) {
    // RightAlign and RtlReading lay out the right-to-left message text.
    MessageBox.Show(
      text, "MehrDesk", MessageBoxButtons.OK, icon,
      MessageBoxDefaultButton.Button1,
      MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
  }
}

/// <summary>
/// Holds an embedded font loaded from memory and the unmanaged buffer behind it. RunApp disposes it
/// only after the window, so Heading and Body outlive the controls that use them.
/// </summary>
internal sealed class SetupFonts : IDisposable {
  private readonly PrivateFontCollection collection =
    new PrivateFontCollection();
  internal readonly Font Heading;
  internal readonly Font Body;
  private readonly List<IntPtr> buffers = new List<IntPtr>();

  internal SetupFonts() {
    try {
      FontFamily family = LoadFamily("MehrDesk.Vazirmatn-Regular.ttf");
      Heading = new Font(family, 16F, FontStyle.Bold);
      Body = new Font(family, 10F, FontStyle.Regular);
    } catch {
      Dispose();
      throw;
    }
  }

  private FontFamily LoadFamily(string resource) {
    using (Stream input = Assembly.GetExecutingAssembly()
             .GetManifestResourceStream(resource))
    using (MemoryStream buffer = new MemoryStream()) {
      if (input == null) {
        throw new InvalidDataException(
          "The MehrDesk interface font is missing.");
      }
      input.CopyTo(buffer);
      byte[] font = buffer.ToArray();
      // The font data stays in unmanaged memory until Dispose frees it, after the fonts and
      // collection using it are released.
      IntPtr pointer = Marshal.AllocCoTaskMem(font.Length);
      buffers.Add(pointer);
      Marshal.Copy(font, 0, pointer, font.Length);
      collection.AddMemoryFont(pointer, font.Length);
      // Families[0] is the loaded family because this collection gets only one font.
      return collection.Families[0];
    }
  }

  public void Dispose() {
    if (Heading != null) {
      Heading.Dispose();
    }
    if (Body != null) {
      Body.Dispose();
    }
    collection.Dispose();
    foreach (IntPtr pointer in buffers) {
      Marshal.FreeCoTaskMem(pointer);
    }
  }
}

/// <summary>
/// Fixed right-to-left dialog with no control box, so the user cannot close it; RunApp closes it
/// when its work ends.
/// </summary>
internal sealed class SetupProgress : Form {
  private readonly Label status;

  internal SetupProgress(SetupFonts fonts, bool install) {
    Text = install ? "نصب مهر دسک" : "مهر دسک پرتابل";
    RightToLeft = RightToLeft.Yes;
    RightToLeftLayout = true;
    AutoScaleMode = AutoScaleMode.Dpi;
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    ControlBox = false;
    ClientSize = new Size(450, 146);
    BackColor = Color.FromArgb(237, 245, 249);
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Label title = new Label {
      Text = install ? "نصب مهر دسک" : "اجرای مهر دسک",
      Font = fonts.Heading,
      UseCompatibleTextRendering = true,
      ForeColor = Color.FromArgb(11, 41, 61),
      TextAlign = ContentAlignment.MiddleLeft,
      Bounds = new Rectangle(22, 15, 406, 38),
    };
    status = new Label {
      Text = install ? "در حال بررسی پیش‌نیازهای ویندوز…"
                     : "در حال آماده‌سازی اجرا…",
      Font = fonts.Body,
      UseCompatibleTextRendering = true,
      TextAlign = ContentAlignment.MiddleLeft,
      Bounds = new Rectangle(22, 58, 406, 39),
    };
    ProgressBar progress = new ProgressBar {
      Style = ProgressBarStyle.Marquee,
      MarqueeAnimationSpeed = 24,
      Bounds = new Rectangle(22, 111, 406, 10),
    };
    Controls.AddRange(new Control[] { title, status, progress });
  }

  /// <summary>
  /// Write-only. It is set from the Shown handler, which resumes on the UI thread after each await,
  /// so the label is updated on its own thread.
  /// </summary>
  internal string Status {
    set { status.Text = value; }
  }
}
