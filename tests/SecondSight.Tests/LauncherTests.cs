/*
 * Tests the launcher. A module initializer points the data folder at a fresh temporary directory
 * before Store is used. Image builds a synthetic disc file whose executable fields each test
 * varies. The tests check that the self-test passes, that a rejected image throws
 * InvalidDataException and leaves no output behind, and that settings survive a save and load and
 * fall back to defaults when the file is unreadable.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

namespace SecondSight.Tests;

public class LauncherTests
{
    /// <summary>Store.Root is read once, so the data folder is set before any test touches Store.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("SECOND_SIGHT_DATA_DIR", Directory.CreateTempSubdirectory("SecondSight-data-").FullName);

    /// <summary>
    /// Writes a disc image with a GameCube header that points at dolOffset for the executable. The
    /// executable's headers stand at 0x440 whatever dolOffset says, with one section described by
    /// offset, load and size. The section's bytes are zero, so its hash never matches the
    /// supported release.
    /// </summary>
    static string Image(string id = "GISE36", byte revision = 0, uint offset = 0x100, uint load = 0x80003100, uint size = 0x100, uint dolOffset = 0x440)
    {
        // 0x440 bytes of disc header plus 0x200 more; with the defaults the section spans
        // 0x440+0x100 = 0x540 up to 0x640, exactly the end of the file.
        var image = new byte[0x640];
        Encoding.ASCII.GetBytes(id).CopyTo(image, 0);
        image[7] = revision;
        // Writes the header's fixed magic word at 0x1C, which the import presumably checks before
        // anything else.
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(0x1C), 0xC2339F3D);
        // The word at 0x420 tells the importer where the executable starts.
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(0x420), dolOffset);
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(0x440), offset);
        // Offsets 72 and 144 are the first entries of the executable header's load-address and
        // size tables.
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(0x440 + 72), load);
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(0x440 + 144), size);
        // A fresh GUID name keeps images from different tests apart inside the shared data folder.
        var path = Path.Combine(Store.Root, Guid.NewGuid().ToString("N") + ".iso");
        File.WriteAllBytes(path, image);
        return path;
    }

    [Fact]
    public void SelfTestPasses()
    {
        Assert.Equal(0, SelfTest.Run());
        // Run also writes its verdict to the current directory, and that file must begin with
        // PASS.
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "self-test-result.txt")));
    }

    [Fact]
    public async Task PrepareRejectsAnUnsupportedExecutableAndImportsNothing()
    {
        // The default image is well formed, so only the hash check rejects it; neither imported
        // file may exist afterwards.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => FirstRunCompiler.Prepare(Image(), new Progress<string>()));
        Assert.Contains("executable does not match", error.Message);
        Assert.False(File.Exists(Path.Combine(Store.Root, "game", "main.dol")));
        Assert.False(File.Exists(Path.Combine(Store.Root, "game", "import.json")));
    }

    [Fact]
    public void SettingsRoundTrip()
    {
        var saved = new Settings { Resolution = "1920 × 1080", RefreshRate = 144, MusicVolume = 40 };
        saved.Keys["Start"] = "Space";
        Store.Save(saved);
        var loaded = Store.Load();
        Assert.Equal(saved.Keys, loaded.Keys);
        Assert.Equal(("1920 × 1080", 144, 40.0), (loaded.Resolution, loaded.RefreshRate, loaded.MusicVolume));
    }

    [Fact]
    public void UnreadableSettingsLoadAsDefaults()
    {
        // "null" is valid JSON but deserializes to nothing, so it needs the same fallback as text
        // that fails to parse.
        foreach (var text in new[] { "not json", "null" })
        {
            File.WriteAllText(Path.Combine(Store.Root, "settings.json"), text);
            var loaded = Store.Load();
            Assert.Equal(new Settings().Keys, loaded.Keys);
            Assert.Equal(new Settings().Resolution, loaded.Resolution);
        }
    }

    /// <summary>
    /// Each row changes one field from Image's defaults: 0x80 lands inside the 0x100-byte
    /// executable header, 0x817FFF80+0x100 ends at 0x81800080, and 0x10000000 is far past the
    /// 0x640-byte file.
    /// </summary>
    [Theory]
    [InlineData("GTST01", 0, 0x100u, 0x80003100u, 0x100u, 0x440u, "This development build supports")]
    [InlineData("GISE36", 1, 0x100u, 0x80003100u, 0x100u, 0x440u, "This development build supports")]
    [InlineData("GISE36", 0, 0x80u, 0x80003100u, 0x100u, 0x440u, "Invalid executable section")]
    [InlineData("GISE36", 0, 0x100u, 0x7FFFFF00u, 0x100u, 0x440u, "Invalid executable section")]
    [InlineData("GISE36", 0, 0x100u, 0x817FFF80u, 0x100u, 0x440u, "Invalid executable section")]
    [InlineData("GISE36", 0, 0x2000000u, 0x80003100u, 0x100u, 0x440u, "exceeds GameCube memory")]
    [InlineData("GISE36", 0, 0x100u, 0x80003100u, 0x100u, 0x10000000u, "truncated or has invalid offsets")]
    public void ImportRejects(string id, byte revision, uint offset, uint load, uint size, uint dolOffset, string message)
    {
        var output = Path.Combine(Store.Root, "rejected");
        var error = Assert.Throws<InvalidDataException>(() => Disc.Import(Image(id, revision, offset, load, size, dolOffset), output));
        Assert.Contains(message, error.Message);
        // A failed import must not leave a partly written output folder.
        Assert.False(Directory.Exists(output));
    }
}
