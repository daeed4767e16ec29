// Stand-in for a Windows ffmpeg.exe, for running VidPull here only: it hands every argument on to
// Debian's ffmpeg and returns its exit code, output passing straight through.
using System.Diagnostics;

var start = new ProcessStartInfo("/usr/bin/ffmpeg") { UseShellExecute = false };
foreach (var a in args) start.ArgumentList.Add(a);
using var p = Process.Start(start)!;
p.WaitForExit();
return p.ExitCode;
