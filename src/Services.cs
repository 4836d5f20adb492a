/*
 * Loads and saves launcher settings as indented JSON under a data root. It also imports a disc
 * image by checking its header, executable and file table, then writes the executable and an
 * import record to an output folder. Store.Load falls back to defaults on IO or JSON errors.
 * Disc.Import throws InvalidDataException at the first failed check, and every check runs before
 * any file is written.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecondSight;

/// <summary>Launcher settings.  `Load` discards an unreadable settings file instead of guessing.</summary>
public sealed record Settings {
  public bool Rumble { get; set; } = true;
  public string OutputDevice { get; set; } = "System default";
  public int DisplayNumber { get; set; } = 1;
  public int RefreshRate { get; set; }
  public int PadSlot { get; set; }
  public double StickDeadzone { get; set; } = 0.12;
  public double StickGain { get; set; } = 1;
  public bool PadInvertY { get; set; }

  public Dictionary<string, string> PadButtons { get; set; } = new() {
    ["A"] = "a",
    ["B"] = "x",
    ["X"] = "b",
    ["Y"] = "y",
    ["Z"] = "rightshoulder",
    ["start"] = "start",
    ["L"] = "lefttrigger",
    ["R"] = "righttrigger",
    ["dpad_up"] = "dpup",
    ["dpad_down"] = "dpdown",
    ["dpad_left"] = "dpleft",
    ["dpad_right"] = "dpright",
  };

  public double MouseX { get; set; } = 1;
  public double MouseY { get; set; } = 1;
  public bool InvertX { get; set; }
  public bool InvertY { get; set; }
  public string Filter { get; set; } = "sharp";
  public bool ShowFps { get; set; }
  public string RenderScale { get; set; } = "auto";
  public double MusicVolume { get; set; } = 100;
  public double EffectsVolume { get; set; } = 100;
  public string Resolution { get; set; } = "1280 × 720";
  public string WindowMode { get; set; } = "Windowed";
  public string Scaling { get; set; } = "Keep aspect ratio";
  public bool VSync { get; set; } = true;
  public double LauncherVolume { get; set; } = 50;
  public double GameVolume { get; set; } = 100;
  public string MusicPath { get; set; } = "";
  public string ImagePath { get; set; } = "";

  public Dictionary<string, string> Keys { get; set; } = new() {
    ["A"] = "X",
    ["B"] = "Z",
    ["X"] = "S",
    ["Y"] = "A",
    ["Start"] = "Enter",
    ["L"] = "Q",
    ["R"] = "W",
    ["Z"] = "E",
  };

  /// <summary>
  /// Deep copy by JSON round trip, so the copy gets its own PadButtons and Keys dictionaries.
  /// </summary>
  public Settings Copy() => JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(this))!;
}

public static class Store {
  /// <summary>
  /// Resolved once at type initialization: SECOND_SIGHT_DATA_DIR if set, otherwise
  /// SecondSightRecomp under local application data.
  /// </summary>
  public static readonly string Root = Environment.GetEnvironmentVariable("SECOND_SIGHT_DATA_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecondSightRecomp");
  public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

  public static Settings Load() {
    Directory.CreateDirectory(Root);

    try {
      // A missing file raises FileNotFoundException, an IOException, so a first run gets defaults;
      // a file holding the JSON literal null also yields defaults.
      return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Root, "settings.json"))) ?? new Settings();
    } catch (Exception error) when (error is IOException or JsonException) {
      return new Settings();
    }
  }

  public static void Save(Settings s) {
    Directory.CreateDirectory(Root);
    var file = Path.Combine(Root, "settings.json");
    // Writing settings.json.tmp first and then moving it over the target means a failed write
    // leaves the previous settings.json unchanged.
    File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(s, Json));
    File.Move(file + ".tmp", file, true);
  }
}

public sealed record DiscResult(
  string DiscId,
  int Revision,
  string DolSha1,
  int FileCount,
  string Format,
  string DolPath);

public static class Disc {
  public const string ExpectedHash = "357b8fcf906ac33b43d9206ad8ac4911c91850cd";

  static uint BE(byte[] b, int i) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i, 4));

  public static DiscResult Import(string path, string output, IProgress<string>? progress = null) {
    using var f = File.OpenRead(path);
    byte[] Read(long index, int length) {
      // Comparing against f.Length - length avoids overflowing index + length; for a 0x1000-byte
      // image, Read(0xF00, 0x200) fails since 0xF00 > 0xE00.
      if (index < 0 || length < 0 || index > f.Length - length) {
        throw new InvalidDataException("The image is truncated or has invalid offsets.");
      }

      f.Position = index;
      var value = new byte[length];
      f.ReadExactly(value);
      return value;
    }

    progress?.Report("Checking disc identity…");
    var h = Read(0, 0x440);
    // A fixed magic value at header offset 0x1C must match before any other field is trusted.
    if (BE(h, 0x1C) != 0xC2339F3D) {
      throw new InvalidDataException("Select a GameCube ISO/GCM image of Second Sight.");
    }

    var id = Encoding.ASCII.GetString(h, 0, 6);
    // The six ASCII bytes at offset 0 are the disc ID, and byte 7 is reported as the revision, so
    // only revision 0 passes.
    if (id != "GISE36" || h[7] != 0) {
      throw new InvalidDataException("This development build supports Second Sight USA, GISE36 revision 0 only.");
    }

    var dol = BE(h, 0x420);
    var headers = Read(dol, 0x100);
    long end = 0x100;
    // The executable header holds 18 sections as three tables of 32-bit values: offsets at 0, load
    // addresses at 72, sizes at 144. end becomes the furthest byte any non-empty section reaches;
    // a section at 0x100 with size 0x2000 gives 0x2100.
    for (var i = 0; i < 18; i++) {
      var offset = BE(headers, i * 4);
      var load = BE(headers, 72 + i * 4);
      var size = BE(headers, 144 + i * 4);
      if (size != 0) {
        if (offset < 0x100 || load < 0x80000000 || (ulong)load + size > 0x81800000) {
          throw new InvalidDataException("Invalid executable section in image.");
        }

        end = Math.Max(end, (long)offset + size);
      }
    }

    // This cap bounds the allocation and keeps the (int)end cast below in range.
    if (end > 32L * 1024 * 1024) {
      throw new InvalidDataException("Executable exceeds GameCube memory limits.");
    }

    progress?.Report("Verifying the game executable…");
    var dolData = Read(dol, (int)end);
    var sha1 = Convert.ToHexString(SHA1.HashData(dolData)).ToLowerInvariant();
    if (sha1 != ExpectedHash) {
      throw new InvalidDataException("The game executable does not match the supported USA revision. No files were imported.");
    }

    progress?.Report("Checking the disc file table…");
    var fstOffset = BE(h, 0x424);
    var fstSize = BE(h, 0x428);
    // 12 bytes is the smallest table holding one 12-byte entry.
    if (fstSize < 12 || fstSize > 16L * 1024 * 1024) {
      throw new InvalidDataException("Invalid game file table.");
    }

    var fst = Read(fstOffset, (int)fstSize);
    // The count comes from bytes 8 to 11 of entry 0; the ulong product cannot overflow while
    // checking all entries fit in the table.
    var entries = BE(fst, 8);
    if (entries < 1 || entries * 12UL > fstSize) {
      throw new InvalidDataException("Invalid file table entries.");
    }

    var fileCount = 0;
    // fileCount counts only entries after entry 0 whose first byte is zero, and each counted
    // entry's offset plus size must lie within the image.
    for (var i = 1; i < entries; i++) {
      var e = i * 12;
      if (fst[e] != 0) {
        continue;
      }

      var offset = BE(fst, e + 4);
      var size = BE(fst, e + 8);
      if ((ulong)offset + size > (ulong)f.Length) {
        throw new InvalidDataException("File table extends past the end of the disc image.");
      }

      ++fileCount;
    }

    // NKIT in the four ASCII bytes at offset 512 marks the image as NKit.
    var format = Encoding.ASCII.GetString(h, 512, 4) == "NKIT" ? "GameCube NKit ISO" : "GameCube ISO";
    progress?.Report("Preparing the verified executable…");
    Directory.CreateDirectory(output);
    var dolPath = Path.Combine(output, "main.dol");
    // main.dol goes through a .tmp file and Move like Store.Save, while import.json is written
    // directly.
    File.WriteAllBytes(dolPath + ".tmp", dolData);
    File.Move(dolPath + ".tmp", dolPath, true);
    var result = new DiscResult(id, h[7], sha1, fileCount, format, dolPath);
    File.WriteAllText(Path.Combine(output, "import.json"), JsonSerializer.Serialize(result, Store.Json));
    return result;
  }
}
