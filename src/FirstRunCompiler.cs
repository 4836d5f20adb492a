/*
 * Reports host hardware and, on first run, turns the imported disc into a native Windows
 * executable. Devices reads memory through Win32 and lists audio outputs, displays with their
 * modes, and gamepads through the bundled SDL2, opening each SDL subsystem only for the duration
 * of one query. FirstRunCompiler imports the ISO and keys a cache folder on the disc hash and the
 * recompiler archive hash. On a cache miss it runs the Python translator, compiles every generated
 * C unit in parallel, links them with host objects and libraries, and moves the finished folder
 * into the cache.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SecondSight;

internal static class Devices
{
    [DllImport("kernel32")] static extern bool GlobalMemoryStatusEx(ref MemoryInfo info);

    const string SDL = "runtime/SDL2.dll";
    [DllImport(SDL)] static extern int SDL_InitSubSystem(uint flags);
    [DllImport(SDL)] static extern void SDL_QuitSubSystem(uint flags);
    [DllImport(SDL)] static extern int SDL_NumJoysticks();
    [DllImport(SDL)] static extern int SDL_IsGameController(int device);
    [DllImport(SDL)] static extern nint SDL_JoystickNameForIndex(int device);
    [DllImport(SDL)] static extern int SDL_GetNumAudioDevices(int recording);
    [DllImport(SDL)] static extern nint SDL_GetAudioDeviceName(int index, int recording);
    [DllImport(SDL)] static extern int SDL_GetNumVideoDisplays();
    [DllImport(SDL)] static extern nint SDL_GetDisplayName(int index);
    [DllImport(SDL)] static extern int SDL_GetNumDisplayModes(int index);
    [DllImport(SDL)] static extern int SDL_GetDisplayMode(int index, int mode, out Mode info);

    public static string Memory()
    {
        // Length must hold the struct size before the call, or the call fails.
        MemoryInfo info = new() { Length = (uint)Marshal.SizeOf<MemoryInfo>() };
        if (!GlobalMemoryStatusEx(ref info)) return "Unavailable";
        // Dividing by 2^30 turns bytes into GiB, so 17179869184 total bytes prints as 16.0.
        return $"{info.Total / 1073741824.0:F1} GiB total, {info.Available / 1073741824.0:F1} GiB available ({info.Load}% used)";
    }

    public static List<string> Audio()
    {
        // The default entry is added first, so the list is never empty even when SDL fails to
        // start.
        List<string> names = ["System default"];
        // Each query starts one subsystem and the finally block quits the same flag, so no
        // subsystem stays open between calls.
        if (SDL_InitSubSystem(0x10) != 0) return names;
        try
        {
            // The device count is read again on every pass, with recording set to 0.
            for (int i = 0; i < SDL_GetNumAudioDevices(0); i++)
            {
                string? name = Marshal.PtrToStringUTF8(SDL_GetAudioDeviceName(i, 0));
                if (name is not null) names.Add(name);
            }
        }
        finally { SDL_QuitSubSystem(0x10); }
        return names;
    }

    public static List<(string Name, List<(string Name, int Refresh)> Modes)> Displays()
    {
        List<(string, List<(string, int)>)> displays = [];
        if (SDL_InitSubSystem(0x20) != 0) return displays;
        try
        {
            for (int display = 0; display < SDL_GetNumVideoDisplays(); display++)
            {
                List<(string, int)> modes = [];
                for (int mode = 0; mode < SDL_GetNumDisplayModes(display); mode++)
                {
                    // Modes that fail to load are skipped rather than aborting the display.
                    if (SDL_GetDisplayMode(display, mode, out Mode value) == 0) modes.Add(($"{value.Width} × {value.Height}", value.Rate));
                }
                // Distinct collapses modes with the same size and rate, such as ones differing
                // only in pixel format; an unnamed display at index 0 becomes "Display 1".
                displays.Add((Marshal.PtrToStringUTF8(SDL_GetDisplayName(display)) ?? $"Display {display + 1}", modes.Distinct().ToList()));
            }
        }
        finally { SDL_QuitSubSystem(0x20); }
        return displays;
    }

    public static List<string> Controllers()
    {
        List<string> names = [];
        if (SDL_InitSubSystem(0x2000) != 0) return names;
        try
        {
            for (int i = 0; i < SDL_NumJoysticks(); i++)
                if (SDL_IsGameController(i) != 0) names.Add(Marshal.PtrToStringUTF8(SDL_JoystickNameForIndex(i)) ?? "Gamepad");
        }
        finally { SDL_QuitSubSystem(0x2000); }
        return names;
    }

    /// <summary>
    /// Field order must match the native structure, which sequential layout keeps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MemoryInfo
    {
        public uint Length, Load;
        public ulong Total, Available, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Mode { public uint Format; public int Width, Height, Rate; public nint Driver; }
}

internal static class FirstRunCompiler
{
    public static async Task<string> Prepare(string iso, IProgress<string> progress)
    {
        string game = Path.Combine(Store.Root, "game");
        Directory.CreateDirectory(game);
        using FileStream buildLock = new(Path.Combine(game, "compile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        DiscResult disc = Disc.Import(iso, game, progress);
        string archivePath = Path.Combine(AppContext.BaseDirectory, "recompiler.zip");
        if (!File.Exists(archivePath)) throw new FileNotFoundException("The ISO recompiler is missing. Extract the complete Windows ZIP and try again.");
        using FileStream archive = File.OpenRead(archivePath);
        // The archive hash is shortened to 20 hex characters, so a changed recompiler bundle
        // yields a new cache folder and forces a rebuild.
        string toolsHash = Convert.ToHexString(await SHA256.HashDataAsync(archive)).Substring(0, 20);
        string cache = Path.Combine(game, "native-" + disc.DolSha1[..12] + "-" + toolsHash);
        string executable = Path.Combine(cache, "secondsight.exe");
        // The cache folder only appears through the final move, so an existing executable means a
        // completed build.
        if (File.Exists(executable)) return executable;

        // A random build folder keeps a failed or abandoned build from mixing with a new one.
        string work = Path.Combine(game, "build-" + Guid.NewGuid().ToString("N")[..10]);
        string tools = Path.Combine(work, "kit");
        string generated = Path.Combine(work, "gen");
        string result = Path.Combine(work, "result");
        string log = Path.Combine(game, "recompile.log");
        Directory.CreateDirectory(generated);
        Directory.CreateDirectory(result);
        try
        {
            progress.Report("Unpacking the bundled Windows compiler…");
            // Hashing read the stream to its end, so it is rewound before extraction.
            archive.Position = 0;
            ZipFile.ExtractToDirectory(archive, tools);
            string bin = Path.Combine(tools, "bin");
            File.WriteAllText(log, "Second Sight first-run compilation\n");
            object sync = new();
            async Task Run(string program, IEnumerable<string> args)
            {
                ProcessStartInfo start = new(Path.Combine(bin, program)) { WorkingDirectory = generated, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                // PATH is limited to the bundled bin folder and the system directory, and the
                // removed variables stop host settings from steering the bundled gcc and Python.
                start.Environment["PATH"] = bin + ";" + Environment.SystemDirectory;
                foreach (string name in new[] { "PYTHONPATH", "GCC_EXEC_PREFIX", "COMPILER_PATH", "LIBRARY_PATH", "CPATH", "C_INCLUDE_PATH" }) start.Environment.Remove(name);
                // PYTHONNOUSERSITE keeps user site-packages out of the bundled interpreter.
                start.Environment["PYTHONHOME"] = tools; start.Environment["PYTHONNOUSERSITE"] = "1";
                foreach (string arg in args) start.ArgumentList.Add(arg);
                using Process child = Process.Start(start) ?? throw new IOException("Could not start " + program);
                // Both pipes are drained before waiting, so a child that fills one pipe cannot
                // block its own exit.
                Task<string> stdout = child.StandardOutput.ReadToEndAsync();
                Task<string> stderr = child.StandardError.ReadToEndAsync();
                await child.WaitForExitAsync();
                string text = await stdout + await stderr;
                // The shared lock serialises log appends from parallel compiles.
                lock (sync) File.AppendAllText(log, program + "\n" + text + "\n");
                // On failure, up to 450 characters of output go into the message and the full text
                // stays in the log.
                if (child.ExitCode != 0) throw new IOException($"{program} failed ({child.ExitCode}). See {log}\n{text[..Math.Min(text.Length, 450)]}");
            }
            progress.Report("Recompiling PowerPC instructions from your verified ISO…");
            await Run("python.exe", new[] { Path.Combine(tools, "translator", "recomp.py"), disc.DolPath, Path.Combine(tools, "symbols.txt"), generated, Path.Combine(tools, "tables") });
            string[] units = Directory.GetFiles(generated, "recomp_*.c");
            // An empty unit list stops the build before compiling or linking.
            if (units.Length == 0) throw new InvalidDataException("The recompiler produced no functions.");
            int completed = 0;
            void ReportUnit() => progress.Report($"Building your native game · {completed} of {units.Length} files compiled");
            ReportUnit();
            // Parallelism is half the processor count clamped to 1–6: 16 cores give 6, 2 cores
            // give 1, 1 core gives 0, raised to 1.
            await Parallel.ForEachAsync(units, new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 6) }, async (unit, token) =>
            {
                await Run("gcc.exe", new[] { "-std=gnu11", "-O2", "-frounding-math", "-fno-strict-aliasing", "-fwrapv", "-ffp-contract=off",
                    "-idirafter", Path.Combine(tools, "include"), "-I" + Path.Combine(tools, "headers"), "-c", unit, "-o", unit + ".o" });
                // The counter and its progress message are updated under the same lock that
                // serialises log writes.
                lock (sync) { completed++; ReportUnit(); }
            });
            progress.Report("Linking your Windows executable…");
            List<string> link = ["-L" + Path.Combine(tools, "lib"), "-o", Path.Combine(result, "secondsight.exe")];
            link.AddRange(Directory.GetFiles(Path.Combine(tools, "host"), "*.o"));
            // Object files come before the libraries so the linker can resolve their references as
            // it reads left to right.
            link.AddRange(units.Select(u => u + ".o"));
            link.AddRange(["-lstdc++", "-lSDL2", "-lopengl32", "-ldbghelp", "-lws2_32", "-lcomdlg32", "-lkernel32", "-luser32", "-lgdi32",
                "-lwinspool", "-lshell32", "-lole32", "-loleaut32", "-luuid", "-ladvapi32", "-shared-libgcc"]);
            // Arguments are quoted with forward slashes because gcc reads backslashes in a
            // response file as escapes; the file sits in the working directory, where "@link.rsp"
            // finds it.
            File.WriteAllLines(Path.Combine(generated, "link.rsp"), link.Select(v => "\"" + v.Replace('\\', '/') + "\""));
            await Run("gcc.exe", new[] { "@link.rsp" });
            // Runtime DLLs are copied beside the executable so it finds them at launch.
            foreach (string dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "runtime"), "*.dll"))
                File.Copy(dll, Path.Combine(result, Path.GetFileName(dll)));
            // Moving the finished folder last publishes the build all at once.
            Directory.Move(result, cache);
            progress.Report("Your native game is ready.");
            return executable;
        }
        finally
        {
            // The build folder is removed on success and failure alike; only IO errors from the
            // delete are ignored.
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }
}
