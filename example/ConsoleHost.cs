using System.Diagnostics;

namespace Example;

/// <summary>The host's compile-and-run step: the generated C with the console runtime, through cc.</summary>
public static class ConsoleHost
{
    /// <summary>
    /// Appends the console runtime to the generated C and compiles it with cc -std=c11 in a new
    /// temporary folder. Returns the program's path; throws with the compiler's output when cc fails.
    /// </summary>
    public static string Compile(string generatedC)
    {
        var folder = Directory.CreateTempSubdirectory("tclcore-").FullName;
        var source = Path.Combine(folder, "program.c");
        var program = Path.Combine(folder, "program");
        File.WriteAllText(source, generatedC + "\n" + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rb_console.c")));
        using var cc = Process.Start(new ProcessStartInfo("cc", ["-std=c11", "-o", program, source]) { RedirectStandardError = true })!;
        var messages = cc.StandardError.ReadToEnd();
        cc.WaitForExit();
        if (cc.ExitCode == 0) return program;
        Directory.Delete(folder, true);
        throw new InvalidOperationException(messages);
    }

    /// <summary>Starts the compiled program; with redirect, the caller writes its stdin and reads its stdout.</summary>
    public static Process Start(string program, bool redirect) =>
        Process.Start(new ProcessStartInfo(program) { RedirectStandardInput = redirect, RedirectStandardOutput = redirect })!;

    /// <summary>Deletes the temporary folder that Compile made for the program.</summary>
    public static void Delete(string program) => Directory.Delete(Path.GetDirectoryName(program)!, true);
}
