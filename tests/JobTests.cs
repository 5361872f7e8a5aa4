using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Obtalor.RefereeKits;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests;

/// One test a job, through the plug-in as the loader joins it, then the rules
/// each job rests on. Every test uses competition folders of its own.
[Collection("game")]
public class JobTests
{
    readonly Game g;
    public JobTests(Game game) => g = game;

    // Start in the game

    [Fact]
    public void Load_keeps_the_previous_log_hooks_the_game_and_says_ready_with_the_folder()
    {
        Assert.Equal(0, g.PatchedWhileDisabled);
        Assert.Contains("Disabled in config.", File.ReadAllText(Path.Combine(g.Bep, "VelbeVel.prev.log")));
        Assert.Equal(3, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("VelbeVel 1.0.0 ready. Folder: " + g.Kits, g.Log);
    }

    // Dress the officials

    [Fact]
    public void Officials_wear_the_competitions_png_in_every_level_and_players_keep_their_kits()
    {
        g.Dir("1001_league", ("referee_black.png", "FFFF00"));
        var f = Match(1001);
        foreach (int slice in new[] { 4, 5, 6 })
        {
            Assert.Equal("FFFF00", Hex(f, slice));
            Assert.Equal("FFFF00", Hex(f, slice, mip: 5));
        }
        Assert.Equal(new[] { "CC0000", "00AA00", "FFFFFF", "888888" }, Enumerable.Range(0, 4).Select(s => Hex(f, s)));
        // A keeper a shade off the referee's kit is no official; no one is when a team wears that kit.
        Assert.Equal("141414", Hex(Match(1001, homeKeeper: "141414"), 1));
        Assert.Equal("111111", Hex(Match(1001, home: "121212"), 4));
    }

    [Fact]
    public void The_first_official_is_the_referee_and_a_new_factory_starts_a_new_match()
    {
        g.Dir("1002_x", ("referee_black.png", "FFFF00"), ("assistant_black.png", "0000FF"));
        var first = Match(1002);
        Assert.Equal(new[] { "FFFF00", "0000FF", "0000FF" }, new[] { 4, 5, 6 }.Select(s => Hex(first, s)));
        // In the next match the home keeper, drawn before the officials, wears their colour.
        var next = Match(1002, homeKeeper: "111111");
        Assert.Equal(new[] { "FFFF00", "0000FF" }, new[] { 1, 4 }.Select(s => Hex(next, s)));
    }

    [Fact]
    public void Dressed_slices_are_written_again_at_30_120_and_600_frames_and_a_destroyed_array_is_dropped()
    {
        g.Dir("1003_x", ("referee_black.png", "FFFF00"));
        var f = Match(1003);
        var over = Flat(32, "00FF00");
        int frames = 0;
        foreach (int due in new[] { 30, 120, 600, 2000 })
        {
            Graphics.CopyTexture(over, 0, 0, f.Kits, 4, 0);     // the game draws over the slice
            FrameLoop.Run(due - 1 - frames);
            Assert.Equal("00FF00", Hex(f, 4));
            FrameLoop.Run(1);
            frames = due;
            Assert.Equal(due < 2000 ? "FFFF00" : "00FF00", Hex(f, 4));
        }

        UnityEngine.Object.Destroy(Match(1003).Kits);
        FrameLoop.Run(600);
        Assert.DoesNotContain("rewrite failed", g.Log);
    }

    // Find the competition's folder

    [Fact]
    public void The_folder_is_found_by_an_id_in_the_list_before_the_underscore_else_the_game_kit_stays()
    {
        g.Dir("52264+41,42_cup", ("referee_default.png", "FFFF00"));
        Assert.Equal("FFFF00", Hex(Match(42), 4));
        Assert.Equal("FFFF00", Hex(Match(52264), 4));
        Assert.Equal("111111", Hex(Match(4), 4));
    }

    // Pick the file

    [Fact]
    public void Rules_go_by_role_and_colour_then_slice_and_colour_then_role_then_slice()
    {
        string dir = g.Dir("1004_x", ("r.png", "FF0000"), ("s4.png", "00FF00"), ("s5.png", "0000FF"), ("a.png", "FFFF00"), ("s6.png", "00FFFF"));
        File.WriteAllText(Path.Combine(dir, "refkits_layers.txt"),
            "# officials\nreferee.noir = r.png  # role and colour\n4.black = s4.png\n5.black = s5.png\nassistant = a.png\n6 = s6.png\n");
        var f = Match(1004);
        Assert.Equal(new[] { "FF0000", "0000FF", "FFFF00" }, new[] { 4, 5, 6 }.Select(s => Hex(f, s)));
    }

    [Fact]
    public void Files_go_by_colour_alias_then_any_alias_suffix_then_the_defaults()
    {
        g.Dir("1005_x", ("referee_noir.png", "010101"), ("away_rouge.png", "020202"),
            ("assistant_default.png", "030303"), ("arbitre_default.png", "040404"));
        Assert.Equal(new[] { "010101", "010101" }, new[] { 4, 5 }.Select(s => Hex(Match(1005), s)));
        Assert.Equal(new[] { "020202", "020202" }, new[] { 4, 5 }.Select(s => Hex(Match(1005, referee: "EE1111"), s)));
        Assert.Equal(new[] { "040404", "030303" }, new[] { 4, 5 }.Select(s => Hex(Match(1005, referee: "8000FF"), s)));
    }

    // Pick the colour

    [Fact]
    public void Shirts_are_named_by_brightness_then_saturation_then_hue()
    {
        var named = new[] { ("0A0A30", "black"), ("777777", "grey"), ("F0F0F0", "white"), ("E01010", "red"), ("FF8800", "orange"),
            ("EEDD00", "yellow"), ("00AA00", "green"), ("0033CC", "blue"), ("8800CC", "purple"), ("FF66BB", "pink") };
        foreach (var (hex, name) in named) Assert.Equal(name, Colours.Classify(C(hex)));
    }

    [Fact]
    public void The_palette_gives_the_first_colour_clear_of_both_teams_and_keepers()
    {
        string dir = g.Dir("1006_x", ("referee_black.png", "010101"), ("referee_grey.png", "020202"), ("referee_red.png", "030303"));
        // yellow is the home shirt; grey is clear of the shirts but within ΔE 20 of the away keeper.
        File.WriteAllText(Path.Combine(dir, "palette.txt"), "# colours\nyellow = FFFF00\ngrey = 808080\nred = #CC0000\nblack = 000000\n");
        Assert.Equal("030303", Hex(Match(1006, home: "FFFF00"), 4));
    }

    [Fact]
    public void With_no_palette_colour_clear_the_one_furthest_from_both_teams_is_taken()
    {
        string dir = g.Dir("1007_x");
        File.WriteAllText(Path.Combine(dir, "palette.txt"), "white = EEEEEE\nred = DD2222\ngrey = 999999\n");
        Assert.Equal("grey", Palette.Pick(dir, Factory(1007, "111111", "CC0000", "00AA00"), out string why));
        Assert.Equal("furthest from both teams", why);
    }

    // Testing settings

    [Fact]
    public void A_forced_competition_beats_the_games_and_the_fallback_serves_only_when_the_game_gives_none()
    {
        g.Dir("1008_x", ("referee_black.png", "010101"));
        g.Dir("1009_x", ("referee_black.png", "020202"));
        try
        {
            Plugin.FallbackCompetition.Value = 1009;
            Assert.Equal("020202", Hex(Match(0), 4));
            Assert.Equal("010101", Hex(Match(1008), 4));
            Plugin.ForceCompetition.Value = 1008;
            Assert.Equal("010101", Hex(Match(1009), 4));
        }
        finally { Plugin.FallbackCompetition.Value = 0; Plugin.ForceCompetition.Value = 0; }
    }

    [Fact]
    public void ForceColour_picks_the_file_and_FlipY_turns_it_upside_down()
    {
        string dir = g.Dir("1010_x", ("referee_black.png", "010101"));
        File.WriteAllBytes(Path.Combine(dir, "referee_red.png"), TestPng.Flat("FF0000", "0000FF"));
        try
        {
            Plugin.ForceColour.Value = " Red";
            var f = Match(1010);
            Assert.Equal(("0000FF", "FF0000"), (Hex(f, 4), Hex(f, 4, pixel: 32 * 32 - 1)));
            Plugin.FlipY.Value = true;
            f = Match(1010);
            Assert.Equal(("FF0000", "0000FF"), (Hex(f, 4), Hex(f, 4, pixel: 32 * 32 - 1)));
        }
        finally { Plugin.ForceColour.Value = ""; Plugin.FlipY.Value = false; }
    }

    [Fact]
    public void Verbose_logs_detail_lines_up_to_120_in_all()
    {
        var detail = typeof(Plugin).Assembly.GetType("Obtalor.RefereeKits.Kits").GetField("_detail", BindingFlags.NonPublic | BindingFlags.Static);
        int Lines() => Regex.Matches(g.Log, @"(generic|licensed) slice \d").Count;
        int before = Lines();
        Match(1011);
        Assert.Equal(before, Lines());
        try
        {
            Plugin.Verbose.Value = true;
            detail.SetValue(null, 117);
            Match(1011);
            Assert.Equal(before + 3, Lines());
        }
        finally { Plugin.Verbose.Value = false; detail.SetValue(null, 0); }
    }

    // Read the designed PNGs

    [Fact]
    public void A_palette_png_with_transparency_is_written_and_one_that_cant_be_read_keeps_the_game_kit()
    {
        string dir = g.Dir("1012_x"), bad = g.Dir("1013_x");
        File.WriteAllBytes(Path.Combine(dir, "referee_black.png"),
            TestPng.Encode(2, 1, 3, new byte[] { 0, 0, 1 }, plte: Convert.FromHexString("FF00000000FF"), trns: new byte[] { 128 }));
        File.WriteAllBytes(Path.Combine(bad, "referee_black.png"), TestPng.Encode(1, 1, 2, new byte[7], depth: 16));
        var f = Match(1012);
        Assert.Equal(("FF0000", "0000FF"), (Hex(f, 4), Hex(f, 4, pixel: 31)));
        Assert.Equal(128, (int)Math.Round(f.Kits.GetPixels(4, 0)[0].a * 255));
        Assert.Equal("111111", Hex(Match(1013), 4));
        Assert.Contains("ERROR Referee kit skipped, game's kit kept: PNG must be 8-bit", g.Log);
    }

    [Fact]
    public void Every_filter_is_undone_and_rows_come_out_bottom_up()
    {
        // Grey, 2 wide: None, Sub, Up, Average and Paeth rows.
        var im = Png.Decode(TestPng.Encode(2, 5, 0, new byte[] { 0, 10, 20, 1, 5, 7, 2, 1, 250, 3, 4, 4, 4, 1, 1 }), false);
        Assert.Equal(new byte[] { 8, 11, 7, 10, 6, 6, 5, 12, 10, 20 }, im.Rgba.Where((_, i) => i % 4 == 0));
    }

    [Fact]
    public void Every_colour_type_becomes_rgba()
    {
        byte[] Pixels(int type, byte[] rows, byte[] plte = null, byte[] trns = null)
            => Png.Decode(TestPng.Encode(rows.Length > 5 ? 2 : 1, 1, type, rows, plte, trns), false).Rgba;
        Assert.Equal(new byte[] { 9, 9, 9, 255 }, Pixels(0, new byte[] { 0, 9 }));
        Assert.Equal(new byte[] { 1, 2, 3, 255 }, Pixels(2, new byte[] { 0, 1, 2, 3 }));
        Assert.Equal(new byte[] { 9, 9, 9, 7 }, Pixels(4, new byte[] { 0, 9, 7 }));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, Pixels(6, new byte[] { 0, 1, 2, 3, 4 }));
        // tRNS shorter than the palette: the second entry stays opaque.
        Assert.Equal(new byte[] { 1, 2, 3, 0, 4, 5, 6, 255 }, Png.Decode(TestPng.Encode(2, 1, 3, new byte[] { 0, 0, 1 },
            plte: new byte[] { 1, 2, 3, 4, 5, 6 }, trns: new byte[] { 0 }), false).Rgba);
    }

    [Fact]
    public void What_cant_be_read_is_named_in_the_error()
    {
        byte[] good = TestPng.Encode(1, 1, 2, new byte[] { 0, 1, 2, 3 });
        byte[] longChunk = (byte[])good.Clone();
        longChunk[35] = 200;    // the length of the chunk after IHDR
        var cases = new[]
        {
            (new byte[40], "not a PNG"),
            (longChunk, "bad chunk length"),
            (TestPng.Encode(1, 1, 2, new byte[] { 0, 1, 2, 3, 0, 0 }, depth: 16), "must be 8-bit"),
            (TestPng.Encode(1, 1, 1, new byte[] { 0, 1 }), "colour type 1"),
            (TestPng.Encode(1, 1, 3, new byte[] { 0, 0 }), "missing palette"),
            (TestPng.Encode(1, 1, 3, new byte[] { 0, 1 }, plte: new byte[] { 1, 2, 3 }), "palette index out of range"),
            (TestPng.Encode(1, 2, 2, new byte[] { 0, 1, 2, 3 }), "truncated image data"),
            (TestPng.Encode(1, 1, 2, new byte[] { 5, 1, 2, 3 }), "filter 5"),
        };
        foreach (var (png, error) in cases)
            Assert.Contains(error, Assert.Throws<InvalidDataException>(() => Png.Decode(png, false)).Message);
    }

    // Log licensed kits

    [Fact]
    public void Licensed_kits_are_counted_logged_with_Verbose_and_left_as_drawn()
    {
        try
        {
            Plugin.Verbose.Value = true;
            var f = Match(1014, licensed: Flat(8, "ABCDEF", "club kit"));
            Assert.Equal(new[] { "ABCDEF", "ABCDEF" }, new[] { 0, 1 }.Select(s => Hex(f, s)));
            Assert.Contains("First licensed kit drawn seen.", g.Log);
            Assert.Contains("licensed slice 1: club kit (factory known)", g.Log);
        }
        finally { Plugin.Verbose.Value = false; }
    }
}
