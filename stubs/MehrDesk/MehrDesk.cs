// Stand-in for MehrDesk.exe, the real app that can't be had here. It prints
// what Setup handed it and exits 0, so each branch of Setup.RunApp can be
// tried: MEHRDESK_STUB_RUN_WITHOUT_INSTALL makes an --install start exit 82,
// as the real app does when the user runs it without installing, and
// MEHRDESK_STUB_EXIT_CODE makes every start exit with that code.
using System;

internal static class MehrDesk {
  private static int Main(string[] args) {
    // One argument a line, so a space or a quote inside one stays visible.
    foreach (string arg in args) {
      Console.WriteLine("arg: " + arg);
    }
    Console.WriteLine("cwd: " + Environment.CurrentDirectory);
    Console.WriteLine("handoff: " +
      Environment.GetEnvironmentVariable("MEHRDESK_SETUP_HANDOFF"));
    if (args.Length > 0 && args[0] == "--install" &&
        Environment.GetEnvironmentVariable(
          "MEHRDESK_STUB_RUN_WITHOUT_INSTALL") != null) {
      return 82;
    }
    string exitCode =
      Environment.GetEnvironmentVariable("MEHRDESK_STUB_EXIT_CODE");
    return exitCode == null ? 0 : int.Parse(exitCode);
  }
}
