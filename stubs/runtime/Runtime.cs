// Stand-in for the game runtime, the two executables that LaunchGame starts from .runtime (the
// recompiled game, a host program and renderer, which is not rebuilt here). Both names are copies
// of this one program: it appends the arguments it received, as one line, to
// logs/<its own file name>.log under its working directory and exits 0.
using System;
using System.IO;

internal static class Runtime
{
    private static int Main(string[] args)
    {
        string name = Path.GetFileNameWithoutExtension(typeof(Runtime).Assembly.Location);
        Directory.CreateDirectory("logs");
        File.AppendAllText(Path.Combine("logs", name + ".log"), string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
