using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Match;
using HarmonyLib;
using Obtalor.RefereeKits;
using UnityEngine;
using Xunit;

namespace Tests;

/// The plug-in keeps static state, so the loader's part is played once for the whole run: a load
/// with Enabled = false, then the real one, with the kit folder at ~/kits.
public class Game
{
    public readonly string Bep, Kits;
    public readonly int PatchedWhileDisabled;

    public Game()
    {
        string root = Path.Combine(Path.GetTempPath(), "velbevel-" + Guid.NewGuid().ToString("N"));
        Bep = Path.Combine(root, "BepInEx");
        Kits = Path.Combine(root, "home", "kits");
        Directory.CreateDirectory(Path.Combine(Bep, "config"));
        Directory.CreateDirectory(Kits);
        Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
        Paths.BepInExRootPath = Bep;
        string config = Path.Combine(Bep, "config", Plugin.Guid + ".cfg");
        File.WriteAllText(config, "[General]\nEnabled = false\n");
        new Plugin().Load();
        PatchedWhileDisabled = Harmony.GetAllPatchedMethods().Count();
        File.WriteAllText(config, "[General]\n# kits live here\nFolder = ~/kits\n\n[Testing]\nVerbose = false\n");
        new Plugin().Load();
    }

    public string Log => File.ReadAllText(Path.Combine(Bep, "VelbeVel.log"));

    /// A competition's folder holding flat PNGs, each given as (name, RRGGBB).
    public string Dir(string name, params (string File, string Hex)[] files)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Kits, name)).FullName;
        foreach (var (file, hex) in files) File.WriteAllBytes(Path.Combine(dir, file), TestPng.Flat(hex, hex));
        return dir;
    }

    public static MatchCharacterFactory Factory(long competition, string referee, string home, string homeKeeper,
        string away = "FFFFFF", string awayKeeper = "888888", Texture2D licensed = null)
    {
        PlayerKitSetup Kit(string hex, Texture2D lic = null) => new PlayerKitSetup { shirtBackgroundColor = C(hex), licensedKit = lic };
        return new MatchCharacterFactory
        {
            m_competitionId = competition,
            m_environmentSetup = new MatchEnvironmentSetup
            {
                refereeKit = Kit(referee),
                homeTeamKit = new TeamKitSetup { playerKit = Kit(home, licensed), goalKeeperKit = Kit(homeKeeper, licensed) },
                awayTeamKit = new TeamKitSetup { playerKit = Kit(away), goalKeeperKit = Kit(awayKeeper) },
            },
        };
    }

    /// A match set up and drawn by the game, the plug-in's hooks running.
    public static MatchCharacterFactory Match(long competition, string referee = "111111", string home = "CC0000",
        string homeKeeper = "00AA00", Texture2D licensed = null)
    {
        var f = Factory(competition, referee, home, homeKeeper, licensed: licensed);
        f.CreateMatchCharacters();
        f.DrawKits();
        return f;
    }

    public static Color C(string hex)
    {
        uint v = Convert.ToUInt32(hex, 16);
        return new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
    }

    /// The colour of one pixel of a slice as RRGGBB: the bottom-left one unless another is named.
    public static string Hex(MatchCharacterFactory f, int slice, int mip = 0, int pixel = 0)
    {
        Color c = f.Kits.GetPixels(slice, mip)[pixel];
        return $"{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}";
    }

    /// A flat texture of the given size and colour, such as the game draws over a slice.
    public static Texture2D Flat(int size, string hex, string name = "")
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false, false) { name = name };
        byte[] px = TestPng.Rgb(hex).Append((byte)255).ToArray();
        t.LoadRawTextureData(new(Enumerable.Repeat(px, size * size).SelectMany(p => p).ToArray()));
        return t;
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<Game> { }

/// Writes test PNGs; the decoder checks no CRC, so every CRC is left zero.
public static class TestPng
{
    public static byte[] Rgb(string hex) => Convert.FromHexString(hex);

    /// A 2x2 RGB image: the top row in one colour, the bottom row in another.
    public static byte[] Flat(string top, string bottom)
        => Encode(2, 2, 2, new byte[] { 0 }.Concat(Rgb(top)).Concat(Rgb(top)).Append((byte)0).Concat(Rgb(bottom)).Concat(Rgb(bottom)).ToArray());

    /// rows: the filtered image data, each row its filter byte first.
    public static byte[] Encode(int w, int h, int colourType, byte[] rows, byte[] plte = null, byte[] trns = null, int depth = 8)
    {
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(rows);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] data)
        {
            png.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
            png.Write(System.Text.Encoding.ASCII.GetBytes(type));
            png.Write(data);
            png.Write(new byte[4]);
        }
        Chunk("IHDR", new byte[] { 0, 0, 0, (byte)w, 0, 0, 0, (byte)h, (byte)depth, (byte)colourType, 0, 0, 0 });
        if (plte != null) Chunk("PLTE", plte);
        if (trns != null) Chunk("tRNS", trns);
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }
}
