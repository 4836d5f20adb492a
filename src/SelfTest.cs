/*
 * Runs headless checks and returns 0 on pass or 1 on failure, writing the verdict or the exception
 * text to self-test-result.txt: a settings copy must not share Keys, a zero-filled image must be
 * rejected, and the named image must verify when present.
 */
using System.IO;

namespace SecondSight;

public static class SelfTest
{
    public static int Run()
    {
        // Each run gets its own temp folder, which the finally block deletes whatever the outcome.
        var root = Path.Combine(Path.GetTempPath(), "SecondSight-test-" + Guid.NewGuid());
        try
        {
            var settings = new Settings();
            var copy = settings.Copy();
            copy.Keys["A"] = "Test";
            if (settings.Keys["A"] == "Test") throw new Exception("Settings copy is not isolated");
            Directory.CreateDirectory(root);
            var bad = Path.Combine(root, "bad.iso");
            File.WriteAllBytes(bad, new byte[1088]);
            // Only InvalidDataException counts as rejection; other exception types reach the
            // failure handler, and a successful import throws.
            try { Disc.Import(bad, root, null); throw new Exception("Invalid disc accepted"); }
            catch (InvalidDataException) { }
            var supported = Path.Combine(Environment.CurrentDirectory, "Second Sight (USA).nkit.iso");
            // Without this image in the current directory, the step is skipped and the run can
            // still pass.
            if (File.Exists(supported))
            {
                var result = Disc.Import(supported, root, null);
                if (result.DolSha1 != Disc.ExpectedHash || result.FileCount == 0) throw new Exception("Disc verification failed");
            }
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "self-test-result.txt"), "PASS: settings isolation, invalid disc rejection, supported disc verification when available.");
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "self-test-result.txt"), ex.ToString()); return 1; }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }
}
