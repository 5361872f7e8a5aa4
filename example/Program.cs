// The start: plays the loader's and the game's part for one match, with the stand-ins in stubs/.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Match;
using Obtalor.RefereeKits;
using UnityEngine;

const string Usage = "usage: dotnet run --project example -- <BepInEx folder> <competitionId> <home> <homeKeeper> <away> <awayKeeper> <referee>   (colours as RRGGBB)";
Color?[] colours = args.Skip(2).Select(Parse).ToArray();
if (args.Length != 7 || !long.TryParse(args[1], out long competition) || colours.Any(c => c == null))
{
    Console.Error.WriteLine(Usage);
    return 2;
}

// The loader's part.
Paths.BepInExRootPath = args[0];
new Plugin().Load();

// The game's part: a match in that competition, the home team in licensed kits.
PlayerKitSetup Kit(int i, bool licensed) => new PlayerKitSetup { shirtBackgroundColor = colours[i].Value, licensedKit = licensed ? Flat(colours[i].Value) : null };
var factory = new MatchCharacterFactory
{
    m_competitionId = competition,
    m_matchId = 1,
    m_environmentSetup = new MatchEnvironmentSetup
    {
        homeTeamKit = new TeamKitSetup { playerKit = Kit(0, true), goalKeeperKit = Kit(1, true) },
        awayTeamKit = new TeamKitSetup { playerKit = Kit(2, false), goalKeeperKit = Kit(3, false) },
        refereeKit = Kit(4, false),
    },
};
factory.CreateMatchCharacters();
factory.DrawKits();
var drawn = Enumerable.Range(0, factory.Characters.Count).Select(s => factory.Kits.GetPixels(s, 0)).ToArray();
FrameLoop.Run(700);

Console.WriteLine("slice  who          drawn (bottom top)   after 700 frames (bottom top)");
for (int s = 0; s < factory.Characters.Count; s++)
{
    var after = factory.Kits.GetPixels(s, 0);
    Console.WriteLine($"{s,-6} {factory.Characters[s].Who,-12} {Rows(drawn[s]),-20} {Rows(after)}");
}
return 0;

static Color? Parse(string s)
    => s.Length == 6 && uint.TryParse(s, NumberStyles.HexNumber, null, out uint v)
        ? new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f) : null;

static Texture2D Flat(Color c)
{
    var t = new Texture2D(8, 8, TextureFormat.RGBA32, false, false) { name = "licensed kit" };
    byte B(float f) => (byte)Math.Round(f * 255);
    t.LoadRawTextureData(new(Enumerable.Repeat(new[] { B(c.r), B(c.g), B(c.b), (byte)255 }, 64).SelectMany(p => p).ToArray()));
    return t;
}

// The middle pixel of the bottom row and of the top row, as RRGGBB.
string Rows(Color[] px)
{
    int w = factory.Kits.width;
    string Hex(Color c) => $"{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}";
    return Hex(px[w / 2]) + " " + Hex(px[px.Length - w / 2]);
}
