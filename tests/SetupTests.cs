/*
 * Each start test runs Setup.exe under mono as a child process, with a preloaded library and with
 * HOME, TMPDIR and the machine registry folder pointed into a per-instance temporary folder. It
 * captures the child's standard output line by line and presses Return on any window titled
 * MehrDesk, noting whether one was answered. Tests seed the machine registry with WriteKey before
 * Run and read the per-user scheme registration with UserValue afterwards. The expected portable
 * folder is named after the SHA-256 of the embedded bundle. SetupRuleTests calls Setup's static
 * checks and builds the progress window in-process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

// Each test runs Setup.exe as a user does: under Mono, with the Windows-version
// stand-in, and with HOME, the machine registry and TMPDIR in a fresh folder.
public sealed class SetupStartTests : IDisposable {
  /// <summary>
  /// Folder path in Mono's file registry, under MONO_REGISTRY_PATH, that WriteKey fills for the x64
  /// runtime key.
  /// </summary>
  private const string RuntimeKey =
    "LocalMachine/software/microsoft/visualstudio/14.0/vc/runtimes/x64";
  /// <summary>
  /// Installed is DWORD 1 and Version sits exactly at the lowest version the rule tests accept,
  /// 14.40.33816.
  /// </summary>
  private const string CompatibleRuntime =
    "<value name='Installed' type='int'>1</value>" +
    "<value name='Version' type='string'>v14.40.33816.00</value>";
  /// <summary>
  /// xUnit builds a new instance per test, so every test gets its own empty home.
  /// </summary>
  private readonly string home = Path.Combine(
    Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
  private readonly string portable;
  /// <summary>
  /// Both fields are reset by each Run and read by the asserts that follow it.
  /// </summary>
  private List<string> output;
  private bool answered;

  public SetupStartTests() {
    // With XDG_DATA_HOME removed in Run, the tests expect the bundle under HOME/.local/share, in a
    // folder named by the bundle hash.
    portable = Path.Combine(home, ".local", "share", "MehrDesk", "Portable",
                            BundleHash());
    Directory.CreateDirectory(home);
  }

  public void Dispose() {
    // Recursive, so the fake registry, staging folders and portable copies all go with it.
    Directory.Delete(home, true);
  }

  [Fact]
  public void PlainStartRunsThePortableCopyAndRegistersTheScheme() {
    // The portable run never carries the handoff marker.
    Assert.Equal(0, Run("", "MEHRDESK_SETUP_HANDOFF=1"));
    // No arg lines means no arguments were passed; "handoff: " with nothing after it shows the
    // stub saw the variable unset, although Run set it to 1.
    Assert.Equal(new[] { "cwd: " + portable, "handoff: " }, output);
    Assert.Equal("URL:MehrDesk", UserValue("", ""));
    Assert.Equal("", UserValue("", "URL Protocol"));
    // The command is the quoted executable path followed by a quoted %1.
    Assert.Equal("\"" + Path.Combine(portable, "MehrDesk.exe") + "\" \"%1\"",
                 UserValue("/shell/open/command", ""));
  }

  [Fact]
  public void SchemeOwnedByAnotherInstallationIsLeftAlone() {
    // A machine-wide command pointing elsewhere counts as another owner, so no per-user value may
    // appear.
    WriteKey("ClassesRoot/mehrdesk/shell/open/command",
             "<value name='' type='string'>C:\\MehrDesk\\MehrDesk.exe</value>");
    Assert.Equal(0, Run(""));
    Assert.Equal("cwd: " + portable, output[0]);
    Assert.Null(UserValue("", ""));
  }

  [Fact]
  public void ArgumentsReachTheAppUnchangedAndRegisterNothing() {
    Assert.Equal(0, Run(@"mehrdesk://42 ""a b"" ""c\""d\\"""));
    Assert.Equal(new[] {
      "arg: mehrdesk://42", "arg: a b", "arg: c\"d\\", "cwd: " + portable,
      "handoff: " }, output);
    Assert.Null(UserValue("", ""));
  }

  [Fact]
  public void MatchingFolderIsReusedAndAChangedOneIsLeftAlone() {
    Run("");
    Assert.Equal(0, Run(""));
    Assert.Equal("cwd: " + portable, output[0]);
    string library = Path.Combine(portable, "librustdesk.dll");
    // Changing one file makes the folder no longer match the bundle. The next run uses the
    // portable path plus a dash and 32 hex digits, and leaves the changed file as it was.
    File.AppendAllText(library, "changed");
    Assert.Equal(0, Run(""));
    Assert.Matches("^cwd: " + portable + "-[0-9a-f]{32}$", output[0]);
    Assert.EndsWith("changed", File.ReadAllText(library));
  }

  [Fact]
  public void ExtraFileOrLinkedFolderIsNotReused() {
    Run("");
    string extra = Path.Combine(portable, "data", "extra");
    File.WriteAllText(extra, "");
    Assert.Equal(0, Run(""));
    Assert.Matches("^cwd: " + portable + "-[0-9a-f]{32}$", output[0]);
    // A link to a folder that matches the bundle is not trusted either.
    File.Delete(extra);
    string copy = Path.Combine(home, "copy");
    Directory.Move(portable, copy);
    // The symlinked copy has matching contents, but Setup must still pick a suffixed folder.
    Process.Start("ln", "-s \"" + copy + "\" \"" + portable + "\"")
      .WaitForExit();
    Assert.Equal(0, Run(""));
    Assert.Matches("^cwd: " + portable + "-[0-9a-f]{32}$", output[0]);
  }

  [Fact]
  public void PlatformCheckRefusesAnythingButWindows10() {
    // An empty LD_PRELOAD drops the preloaded library. Setup must then refuse with a message box
    // and exit 1, before running the app or creating .local.
    Assert.Equal(1, Run("", "LD_PRELOAD="));
    Assert.True(answered);
    Assert.Empty(output);
    Assert.False(Directory.Exists(Path.Combine(home, ".local")));
  }

  [Fact]
  public void FailingAppIsShownAsAnError() {
    // The app's exit code 5 passes through as Setup's own, after a message box.
    Assert.Equal(5, Run("", "MEHRDESK_STUB_EXIT_CODE=5"));
    Assert.True(answered);
    Assert.Equal("cwd: " + portable, output[0]);
  }

  [Fact]
  public void InstallStartRunsTheInstallerFromAStagingFolder() {
    WriteKey(RuntimeKey, CompatibleRuntime);
    Assert.Equal(0, Run("--install"));
    // Exactly three lines: one install run, with no portable start after it.
    Assert.Equal(3, output.Count);
    Assert.Equal("arg: --install", output[0]);
    Assert.Matches("^cwd: " + home +
                   "/MehrDesk-Setup-[0-9a-f]{32}/MehrDesk-Studio$", output[1]);
    Assert.Equal("handoff: 1", output[2]);
    Assert.Null(UserValue("", ""));
  }

  [Fact]
  public void InstallerExit82FallsThroughToThePortableStart() {
    WriteKey(RuntimeKey, CompatibleRuntime);
    // The stub exits 82 here. Lines from index 3 on come from the portable start that follows,
    // which also registers the scheme.
    Assert.Equal(0, Run("--install", "MEHRDESK_STUB_RUN_WITHOUT_INSTALL=1"));
    Assert.Equal("handoff: 1", output[2]);
    Assert.Equal(new[] { "cwd: " + portable, "handoff: " },
                 output.GetRange(3, output.Count - 3));
    Assert.Equal("URL:MehrDesk", UserValue("", ""));
  }

  [Fact]
  public void InstallStartWithoutRuntimeStopsAtTheElevatedChild() {
    // The child finds no Program Files folder on this host, shows its error
    // and returns 1, which the install start returns in turn.
    Assert.Equal(1, Run("--install"));
    Assert.True(answered);
    Assert.Empty(output);
  }

  [Fact]
  public void RuntimeChildSucceedsAtOnceWithACompatibleRuntime() {
    WriteKey(RuntimeKey, CompatibleRuntime);
    // With the runtime already present, this child mode exits 0 without starting the app.
    Assert.Equal(0, Run("--install-visual-cpp-runtime"));
    Assert.Empty(output);
  }

  /// <summary>
  /// Each setting is NAME=value, split at '=', and overrides the inherited environment.
  /// </summary>
  private int Run(string arguments, params string[] settings) {
    // The test host runs a shadow copy of this assembly; Setup.exe and the
    // stand-in library stay in the build's folder.
    string folder = AppDomain.CurrentDomain.BaseDirectory;
    ProcessStartInfo start = new ProcessStartInfo(
      "mono", "\"" + Path.Combine(folder, "Setup.exe") + "\" " + arguments) {
      UseShellExecute = false,
      RedirectStandardOutput = true,
    };
    start.EnvironmentVariables.Remove("XDG_DATA_HOME");
    start.EnvironmentVariables["HOME"] = home;
    start.EnvironmentVariables["MONO_REGISTRY_PATH"] =
      Path.Combine(home, "machine");
    // Setup's staging folder therefore lands in home, as the install test's pattern expects.
    start.EnvironmentVariables["TMPDIR"] = home;
    start.EnvironmentVariables["LD_PRELOAD"] =
      Path.Combine(folder, "uname.so");
    foreach (string setting in settings) {
      string[] pair = setting.Split('=');
      start.EnvironmentVariables[pair[0]] = pair[1];
    }
    output = new List<string>();
    answered = false;
    using (Process setup = Process.Start(start)) {
      // A null Data marks the end of the stream, so it is not recorded.
      setup.OutputDataReceived += delegate(object sender,
                                           DataReceivedEventArgs line) {
        if (line.Data != null) {
          output.Add(line.Data);
        }
      };
      setup.BeginOutputReadLine();
      Stopwatch clock = Stopwatch.StartNew();
      // A message box blocks Setup until it is answered, as a user would.
      while (!setup.WaitForExit(500)) {
        using (Process xdotool = Process.Start(
                 "xdotool",
                 "search --name ^MehrDesk$ windowfocus key Return")) {
          xdotool.WaitForExit();
          answered |= xdotool.ExitCode == 0;
        }
        // Kills a hung Setup after one minute instead of blocking the test run.
        if (clock.Elapsed > TimeSpan.FromMinutes(1)) {
          setup.Kill();
          throw new TimeoutException("Setup did not exit.");
        }
      }
      // The parameterless wait also lets the asynchronous output handlers finish, so output is
      // complete.
      setup.WaitForExit();
      return setup.ExitCode;
    }
  }

  private static string BundleHash() {
    using (Stream bundle = typeof(Setup).Assembly
             .GetManifestResourceStream("MehrDesk.Bundle.zip"))
    using (SHA256 hash = SHA256.Create()) {
      // Gives 64 uppercase hex digits: BitConverter's dashed pairs with the dashes removed.
      return BitConverter.ToString(hash.ComputeHash(bundle)).Replace("-", "");
    }
  }

  // Mono keeps the registry as files: a folder a key, its values.xml the
  // values. The current user's hive is under HOME, the rest under
  // MONO_REGISTRY_PATH.
  private string UserValue(string key, string name) {
    // key is appended to "mehrdesk" before combining, so "" reads the key itself and
    // "/shell/open/command" a subkey.
    string file = Path.Combine(home, ".mono", "registry", "CurrentUser",
                               "software", "classes", "mehrdesk" + key,
                               "values.xml");
    // null, unlike "", means the key or the value is absent.
    if (!File.Exists(file)) {
      return null;
    }
    foreach (XElement value in XDocument.Load(file).Root.Elements()) {
      if ((string)value.Attribute("name") == name) {
        return value.Value;
      }
    }
    return null;
  }

  private void WriteKey(string key, string values) {
    // Uses the same folder Run passes as MONO_REGISTRY_PATH, and overwrites any values.xml already
    // there.
    string folder = Path.Combine(home, "machine", key);
    Directory.CreateDirectory(folder);
    File.WriteAllText(Path.Combine(folder, "values.xml"),
                      "<values>" + values + "</values>");
  }
}

/// <summary>
/// These call Setup's members directly, with no child process.
/// </summary>
public sealed class SetupRuleTests {
  [Fact]
  public void RuntimeNeedsDwordOneAndAtLeast14_40_33816() {
    // The leading v is optional and parts compare numerically. Build 33815 or minor 38 fails.
    // Installed must be a boxed int 1, so "1" and 1L fail, as do a null or unparsable version.
    Assert.True(Setup.IsCompatibleRuntime(1, "v14.40.33816.00"));
    Assert.True(Setup.IsCompatibleRuntime(1, "14.44.35208.0"));
    Assert.False(Setup.IsCompatibleRuntime(1, "v14.40.33815.0"));
    Assert.False(Setup.IsCompatibleRuntime(1, "v14.38.33135.0"));
    Assert.False(Setup.IsCompatibleRuntime(0, "v14.40.33816.00"));
    Assert.False(Setup.IsCompatibleRuntime("1", "v14.40.33816.00"));
    Assert.False(Setup.IsCompatibleRuntime(1L, "v14.40.33816.00"));
    Assert.False(Setup.IsCompatibleRuntime(1, null));
    Assert.False(Setup.IsCompatibleRuntime(1, "latest"));
  }

  [Fact]
  public void ExtractRuntimeRefusesTheStandInAndAnExistingPath() {
    // GetTempFileName creates the file, so the first call meets an existing path. After the delete
    // it must refuse with a message naming SHA-256.
    string path = Path.GetTempFileName();
    try {
      Assert.Throws<IOException>(delegate { Setup.ExtractRuntime(path); });
      File.Delete(path);
      InvalidDataException refused = Assert.Throws<InvalidDataException>(
        delegate { Setup.ExtractRuntime(path); });
      Assert.Contains("SHA-256", refused.Message);
    } finally {
      File.Delete(path);
    }
  }

  [Fact]
  public void ProgressWindowIsPersianRightToLeftInVazirmatn() {
    // The asserts depend on the order Setup adds controls: two Vazirmatn-font controls first, then
    // a marquee ProgressBar at index 2.
    using (SetupFonts fonts = new SetupFonts())
    using (SetupProgress window = new SetupProgress(fonts, true)) {
      Assert.Equal("نصب مهر دسک", window.Text);
      Assert.Equal(RightToLeft.Yes, window.RightToLeft);
      Assert.True(window.RightToLeftLayout);
      Assert.Equal("Vazirmatn", window.Controls[0].Font.Name);
      Assert.Equal("Vazirmatn", window.Controls[1].Font.Name);
      Assert.Equal(ProgressBarStyle.Marquee,
                   ((ProgressBar)window.Controls[2]).Style);
    }
  }
}
