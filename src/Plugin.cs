/*
 * Replaces the texture the game composites for each match official with a PNG chosen per
 * competition. Harmony postfixes on the character factory record which match is being built and
 * reset per-match state. The postfix on the generic kit composite then decides whether the slice
 * just written belongs to an official, plans a competition, colour and file, and blits the decoded
 * PNG into that slice of the texture array. Each write is queued, and Ticker's LateUpdate rewrites
 * it three more times. Colour comes from an HSV classification of the shirt, a per-competition
 * palette scored by Lab distance from both teams, or a forced setting; the file comes from a rules
 * file, then fixed names, then defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using FM.Match;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.KitCreator;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Match;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Obtalor.RefereeKits;

/// VelbeVel — gives the officials a kit chosen by the competition
/// the fixture is in.
///
/// The game's generic kit composite is left to run; afterwards the slice it wrote
/// for an official is overwritten with a designed file found under the kit root —
/// Kits/<comp_id>_<anything>/ — picked by role, slice and shirt colour.
/// If nothing matches, the game's own kit stays.
[BepInPlugin(Guid, "VelbeVel", Version)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Also the Harmony instance id, so UnpatchSelf in Load removes only this plugin's patches.
    /// </summary>
    public const string Guid = "com.obtalor.fm27.refereekits";
    public const string Version = "1.0.0";

    /// <summary>
    /// Set first thing in Load; Say writes through it, so nothing may log before Load runs.
    /// </summary>
    internal static ManualLogSource L;
    internal static ConfigEntry<bool> Enabled, Verbose, FlipY;
    internal static ConfigEntry<string> Folder, ForceColour;
    internal static ConfigEntry<long> ForceCompetition, FallbackCompetition;

    /// <summary>
    /// Null turns file logging off; Load sets it to null when the log file cannot be prepared.
    /// </summary>
    static string _logPath;

    /// <summary>
    /// Writes to the BepInEx log and, when a file is available, appends a timestamped line; file
    /// errors are swallowed so logging never throws into a game hook.
    /// </summary>
    internal static void Say(string s, bool error = false)
    {
        if (error) L.LogError(s); else L.LogInfo(s);
        try
        {
            if (_logPath != null)
                File.AppendAllText(_logPath, DateTime.Now.ToString("HH:mm:ss ") + (error ? "ERROR " : "") + s + Environment.NewLine);
        }
        catch { }
    }

    internal static void SayErr(string s) => Say(s, true);

    /// <summary>
    /// Order matters: the log file is prepared before the first Say, settings are bound before the
    /// Enabled check, and Ticker is added only after both required hooks succeed.
    /// </summary>
    public override void Load()
    {
        L = Log;
        try
        {
            _logPath = Path.Combine(Paths.BepInExRootPath, "VelbeVel.log");
            string prev = Path.Combine(Paths.BepInExRootPath, "VelbeVel.prev.log");
            // One previous log is kept: the old file is copied over the .prev copy, then emptied.
            if (File.Exists(_logPath)) File.Copy(_logPath, prev, true);
            File.WriteAllText(_logPath, "");
        }
        catch { _logPath = null; }

        Enabled = Config.Bind("General", "Enabled", true, "Turn the referee kits on or off.");
        Folder = Config.Bind("General", "Folder", "",
            "Folder holding one sub-folder per competition, named <competitionId>_<anything>. "
            + "Empty = <FM27 user folder>/graphics/Kits/obtalor-keepers-fonts-2627/referee, then "
            + "graphics/Kits/referee (Mac: ~/Library/Application Support/Sports Interactive/Football Manager 27; "
            + "Windows: Documents/Sports Interactive/Football Manager 27).");
        FallbackCompetition = Config.Bind("General", "FallbackCompetitionId", 0L,
            "Used only when the game gives no competition ID. 0 = keep the game's own referee kit.");
        ForceCompetition = Config.Bind("Testing", "ForceCompetitionId", 0L,
            "Testing only: use this competition's kits in every match. 0 = off.");
        FlipY = Config.Bind("Testing", "FlipY", false, "Turn the textures upside down (only if the kit shows inverted).");
        Verbose = Config.Bind("Testing", "Verbose", false, "Log every official's competition, colour and file.");
        ForceColour = Config.Bind("Testing", "ForceColour", "",
            "Testing only: always use this colour (e.g. black). Empty = pick the real colour that stands out "
            + "from both teams.");

        if (!Enabled.Value) { Say("Disabled in config."); return; }

        try
        {
            var h = new Harmony(Guid);
            // The factory knows which competition the match is in; the composite only sees the texture slice.
            int factoryHooked = Hook(h, AccessTools.Method(typeof(MatchCharacterFactory), "CreateMatchCharacters"), "FactorySeen");
            int compositeHooked = Hook(h, AccessTools.Method(typeof(KitMaterials), "CompositeGenericKitToTextureArray"), "CompositePostfix");
            // The licensed hook only counts and logs, so its result is not checked and its absence
            // does not stop the plugin.
            Hook(h, AccessTools.Method(typeof(KitMaterials), "CompositeLicensedKitToTextureArray"), "LicensedPostfix");
            // Without the factory there is no competition, and without the composite nothing to
            // overwrite, so every patch already applied is removed again.
            if (factoryHooked == 0 || compositeHooked == 0)
            {
                SayErr("FM's kit methods were not found; referee kits are off and the game is untouched (game update?).");
                h.UnpatchSelf();
                return;
            }
            // Ticker drives the delayed rewrites; added last, it never runs when the hooks are
            // off.
            AddComponent<Ticker>();
            Say("VelbeVel " + Version + " ready. Folder: " + Kits.Root());
        }
        catch (Exception e) { SayErr("Could not start, game left untouched: " + e); }
    }

    /// <summary>
    /// Returns 1 or 0 so Load can test each target; the postfix is looked up by name among Kits'
    /// public static methods, so the string must match one.
    /// </summary>
    static int Hook(Harmony h, System.Reflection.MethodBase target, string postfix)
    {
        if (target == null) { Say("Not found in this game version: a kit method for " + postfix); return 0; }
        try
        {
            h.Patch(target, postfix: new HarmonyMethod(typeof(Kits).GetMethod(postfix)));
            Say("Hooked " + target.DeclaringType.Name + "." + target.Name);
            return 1;
        }
        catch (Exception e) { Say("Could not hook " + target.Name + ": " + e.Message); return 0; }
    }
}

/// <summary>
/// Calls Kits.Tick once per frame after all Update calls; the IntPtr constructor lets the IL2CPP
/// interop layer wrap the native component.
/// </summary>
public class Ticker : MonoBehaviour
{
    public Ticker(IntPtr ptr) : base(ptr) { }
    void LateUpdate() => Kits.Tick();
}

static class Kits
{
    static MatchCharacterFactory _factory;   // the match currently being set up

    /// <summary>
    /// Counts Detail lines for the whole session and is never reset, so verbose detail stops after
    /// 120 lines.
    /// </summary>
    static int _detail;

    /// <summary>
    /// Filled on the first Roots call and kept, so a changed Folder setting or a new kits folder is
    /// seen only after restart.
    /// </summary>
    static List<string> _roots;

    /// <summary>
    /// Tallies each label in Seen and logs only its first occurrence, showing which hooks fire
    /// without flooding the log.
    /// </summary>
    static void Count(string what)
    {
        Seen.TryGetValue(what, out int n);
        Seen[what] = ++n;
        if (n == 1) Plugin.Say("First " + what + " seen.");
    }

    // -- the match about to be built -------------------------------------

    static void UseFactory(MatchCharacterFactory f)
    {
        // One native factory may arrive in a new managed wrapper, so identity is compared by
        // Pointer; only a different factory clears the previous match's slice roles and pending
        // rewrites.
        if (f == null || (_factory != null && _factory.Pointer == f.Pointer)) return;
        _factory = f;
        SliceKind.Clear();                              // new match, new assignments
        Queue.Clear();
        Plugin.Say($"New match: competition {f.m_competitionId}, match {f.m_matchId}.");
    }

    public static void FactorySeen(MatchCharacterFactory __instance, System.Reflection.MethodBase __originalMethod)
    {
        // Exceptions stop here, so a failure never reaches the game's match set-up.
        try { Count("factory call " + __originalMethod?.Name); UseFactory(__instance); }
        catch (Exception e) { Plugin.SayErr("Match set-up hook: " + e.Message); }
    }

    static void Detail(string s)
    {
        if (!Plugin.Verbose.Value) return;
        if (_detail++ < 120) Plugin.Say(s);
    }

    /// A licensed kit being drawn: only counted and logged, never changed.
    public static void LicensedPostfix(Texture2D __0, Texture2DArray __4, int __5)
    {
        // Harmony binds __0, __4 and __5 by position to the patched method's first, fifth and
        // sixth arguments.
        try
        {
            Count("licensed kit drawn");
            Detail($"licensed slice {__5}: {(__0 != null ? __0.name : "?")} (factory {(_factory != null ? "known" : "not seen")})");
        }
        catch (Exception e) { Plugin.SayErr("Licensed hook: " + e.Message); }
    }

    /// <summary>
    /// Harmony binds __1, __3 and __4 by position: the kit setup, the texture array and the slice
    /// just composited. Any exception leaves the game's kit in place.
    /// </summary>
    public static void CompositePostfix(PlayerKitSetup __1, Texture2DArray __3, int __4)
    {
        try
        {
            Count("generic kit drawn");
            var shirt = __1.shirtBackgroundColor;
            Detail($"generic slice {__4}: shirt ({shirt.r:0.00},{shirt.g:0.00},{shirt.b:0.00}) style {__1.shirtStyle} (factory {(_factory != null ? "known" : "not seen")})");

            // With no factory there is no competition to go by, so slices drawn before any match
            // set-up are untouched.
            var f = _factory;
            if (f == null || __3 == null) return;

            // The first official slice of a match is the referee, every later one an assistant.
            if (!SliceKind.TryGetValue(__4, out var kind))
            {
                // An official is recognised by colour: the shirt must match the referee kit and
                // differ from both outfield kits, so a referee kit coloured like a team shirt is
                // never replaced.
                var env = f.m_environmentSetup;
                if (!(Near(shirt, env.refereeKit.shirtBackgroundColor)
                    && !Near(shirt, env.homeTeamKit.playerKit.shirtBackgroundColor)
                    && !Near(shirt, env.awayTeamKit.playerKit.shirtBackgroundColor)))
                { Count("player or keeper kit"); return; }   // not an official

                // A slice already in SliceKind keeps its role when composited again, so the
                // referee's slice does not become an assistant on a redraw.
                kind = SliceKind.Values.Any(k => k == EntityKind.Referee)
                    ? EntityKind.Assistant : EntityKind.Referee;
                SliceKind[__4] = kind;
                Count("official kit");
            }

            string path = Plan(f, kind, shirt, __4);
            if (path == null) return;                       // keep the game's own kit

            Write(path, __3, __4);
            Plugin.Say($"{kind} in slice {__4} dressed in {Path.GetFileName(path)}.");
            // The entry keeps the frame of this first write; Tick measures the ages of the later
            // rewrites from it.
            Queue.Add(new Pending
            {
                Array = __3, Slice = __4, File = path, Frame = Time.frameCount,
            });
        }
        catch (Exception e) { Plugin.SayErr("Referee kit skipped, game's kit kept: " + e.Message); }
    }

    /// <summary>
    /// The summed channel difference must be under 0.02: (0.10,0.10,0.10) against (0.11,0.105,0.10)
    /// gives 0.015 and matches, while 0.01 off in all three channels gives 0.03 and does not.
    /// </summary>
    static bool Near(Color a, Color b)
        => Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b) < 0.02f;

    // -- apply -------------------------------------------------------------

    sealed class Pending
    {
        /// <summary>
        /// Array and Slice say where to write, File what to write; Frame is when the first write
        /// happened.
        /// </summary>
        public Texture2DArray Array;
        public int Slice;
        public string File;
        public int Frame;
        public int Done;       // 0 first pass, 1/2 re-writes for the later kit passes
    }

    /// <summary>
    /// One entry per write made in CompositePostfix; UseFactory empties it for a new match and Tick
    /// drops finished entries.
    /// </summary>
    static readonly List<Pending> Queue = new List<Pending>();

    static readonly Dictionary<string, int> Seen = new Dictionary<string, int>();
    // What each slice of the current match holds; written again after 30, 120 and 600 frames.
    static readonly Dictionary<int, EntityKind> SliceKind = new Dictionary<int, EntityKind>();

    /// <summary>
    /// Distinct messages already logged, so repeated decisions are reported once per session.
    /// </summary>
    static readonly HashSet<string> Logged = new HashSet<string>();

    public static void Tick()
    {
        if (Queue.Count == 0) return;

        int frame = Time.frameCount;
        // Walks backwards so RemoveAt does not shift entries still to be visited.
        for (int i = Queue.Count - 1; i >= 0; i--)
        {
            var w = Queue[i];
            long age = frame - w.Frame;
            // Gates are taken in turn, measured from the first write: an entry written at frame
            // 1000 is rewritten at 1030, 1120 and 1600, then removed.
            if (!((age >= 30 && w.Done == 0) || (age >= 120 && w.Done == 1) || (age >= 600 && w.Done == 2))) continue;
            w.Done++;
            // A failed rewrite ends the entry, so a broken file is not retried at the later gates.
            try
            {
                if (w.Array != null) Write(w.File, w.Array, w.Slice);
                else w.Done = 3;                                        // array died: nothing to fight for
            }
            catch (Exception e) { Plugin.SayErr("Referee kit rewrite failed: " + e.Message); w.Done = 3; }
            if (w.Done >= 3) Queue.RemoveAt(i);
        }
    }

    // -- where the files live ---------------------------------------------

    /// The kit roots: the configured folder, or the game's user graphics/Kits folders. Found once and kept.
    public static List<string> Roots()
    {
        if (_roots != null) return _roots;
        var roots = new List<string>();

        // A leading ~ becomes the user profile path, so ~/kits becomes the home folder followed by
        // /kits; any other value is used as given.
        string f = Plugin.Folder.Value?.Trim();
        if (!string.IsNullOrEmpty(f))
            roots.Add(f.StartsWith("~") ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + f.Substring(1) : f);
        else
        {
            // Mac ~/Library/Application Support/Sports Interactive/Football Manager 27/graphics,
            // Windows Documents/Sports Interactive/Football Manager 27/graphics.
            // (Kits/ is matched case-insensitively.)
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only macOS gets the Library path; every other platform uses the Documents folder.
            string user = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)
                ? Path.Combine(home, "Library", "Application Support", "Sports Interactive", "Football Manager 27")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Sports Interactive", "Football Manager 27");
            string graphics = Path.Combine(user, "graphics");
            // Every child of graphics named kits in any letter case becomes a base; if none is
            // found a lowercase kits path is added, so this branch always yields roots.
            List<string> kits = Directory.Exists(graphics)
                ? Directory.GetDirectories(graphics).Where(d => string.Equals(Path.GetFileName(d), "kits", StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<string>();
            if (kits.Count == 0) kits.Add(Path.Combine(graphics, "kits"));

            foreach (string k in kits)
            {
                // The subfolder comes first and FindDir checks roots in order, so a competition
                // folder there wins over one in referee.
                roots.Add(Path.Combine(k, "obtalor-keepers-fonts-2627", "referee"));
                roots.Add(Path.Combine(k, "referee"));
            }
        }
        return _roots = roots;
    }

    public static string Root() => string.Join(" ; ", Roots());

    /// Works out the competition (forced, the game's, or the fallback), the shirt colour
    /// (classified, then the competition's palette choice, then a forced colour) and the file.
    /// Returns null to keep the game's own kit.
    static string Plan(MatchCharacterFactory factory, EntityKind kind, Color c, int slice)
    {
        // ForceCompetition above zero replaces the game's id; FallbackCompetition applies only
        // when the game's id is zero or less. With no competition left, file stays null and the
        // game's kit is kept.
        long comp = factory.m_competitionId;
        string how = "game";
        if (Plugin.ForceCompetition.Value > 0) { comp = Plugin.ForceCompetition.Value; how = "forced"; }
        else if (comp <= 0 && Plugin.FallbackCompetition.Value > 0) { comp = Plugin.FallbackCompetition.Value; how = "fallback"; }

        // The classified shirt colour is the default; a palette pick replaces it, and ForceColour
        // replaces both.
        string colour = Colours.Classify(c);
        bool assistant = kind == EntityKind.Assistant;

        string file = null;
        if (comp > 0)
        {
            string dir = FindDir(comp);
            string why = "";
            string pick = dir != null ? Palette.Pick(dir, factory, out why) : null;
            if (pick != null)
            {
                colour = pick;
                // The log key includes the reason, so a competition's pick is reported once per
                // distinct reason, not once per official.
                if (Logged.Add("palette " + comp + why))
                    Plugin.Say($"Competition {comp}: real colour {pick} chosen ({why}).");
            }
            string force = Plugin.ForceColour.Value?.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(force)) { colour = force; if (Logged.Add("forcecolour " + force)) Plugin.Say($"Colour forced to {force} (testing)."); }
            file = Resolve(comp, colour, assistant, slice);
        }

        string what = $"{kind} slice {slice}, competition {comp} ({how}, game says {factory.m_competitionId}), shirt {colour} "
                    + $"({c.r:0.00},{c.g:0.00},{c.b:0.00}) -> {file ?? "game's own kit"}";
        if (Plugin.Verbose.Value || Logged.Add(what)) Plugin.Say(what);
        return file;
    }

    /// The file for this official, this colour and this slice, from the competition's folder.
    static string Resolve(long comp, string colour, bool assistant, int slice)
    {
        // The folder listing and rules file are read on every call, so edits to them apply to the
        // next official drawn.
        string dir = FindDir(comp);
        if (dir == null) return null;
        string[] names = Colours.Names(colour);
        string[] files = Directory.GetFiles(dir, "*.png");
        Dictionary<string, string> rules = Rules(Path.Combine(dir, "refkits_layers.txt"));
        string role = assistant ? "assistant" : "referee";

        // Rules first: role+colour, then slice+colour, then role, then slice.
        foreach (string key in names.Select(n => role + "." + n)
                                    .Concat(names.Select(n => $"{slice}.{n}"))
                                    .Append(role).Append(slice.ToString()))
        {
            // For an assistant in slice 2 with colour blue the keys are assistant.blue,
            // assistant.bleu, assistant.turquoise, 2.blue, 2.bleu, 2.turquoise, assistant, 2; a
            // rule naming a file not in the folder is skipped.
            if (rules.TryGetValue(key, out string rule))
            {
                string p = FileNamed(rule);
                if (p != null) return p;
            }
        }

        // For each alias an assistant tries assistant_ before referee_, so referee_blue.png beats
        // assistant_bleu.png.
        foreach (string n in names)
        {
            if (assistant) { string a = FileNamed("assistant_" + n + ".png"); if (a != null) return a; }
            string r = FileNamed("referee_" + n + ".png");
            if (r != null) return r;
        }
        foreach (string n in names)
        {
            // Then any PNG whose name ends in an underscore and an alias, such as xyz_blue.png, in
            // the order GetFiles returns them.
            string legacy = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).EndsWith("_" + n, StringComparison.OrdinalIgnoreCase));
            if (legacy != null) return legacy;
        }
        // A referee never takes assistant_default.png; null here keeps the game's kit.
        return (assistant ? FileNamed("assistant_default.png") : null) ?? FileNamed("referee_default.png") ?? FileNamed("arbitre_default.png");

        // Whole names, compared case-insensitively against the listing above, so only files
        // directly in the competition folder count.
        string FileNamed(string n) => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), n, StringComparison.OrdinalIgnoreCase));
    }

    /// The first sub-folder of a kit root whose name starts with this competition's id,
    /// alone or in a list such as "54522" or "52264+41,41".
    internal static string FindDir(long comp)
    {
        // Only the text before the first underscore is read, split on plus and comma:
        // 52264+41,41_cups yields 52264, 41 and 41, so competition 41 matches. Missing roots are
        // skipped and the first root with a match wins.
        string id = comp.ToString();
        foreach (string root in Roots())
        {
            if (!Directory.Exists(root)) continue;
            string dir = Directory.GetDirectories(root)
                .FirstOrDefault(d => Path.GetFileName(d).Split('_')[0].Split('+', ',').Any(x => x.Trim() == id));
            if (dir != null) return dir;
        }
        return null;
    }

    /// key = file lines; '#' starts a comment.
    static Dictionary<string, string> Rules(string path)
    {
        // Keys ignore case and a later duplicate replaces an earlier one; text after # is dropped,
        // so a value cannot contain #. Lines without = or beginning with it are ignored, and a
        // missing file gives an empty set.
        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return m;
        foreach (string raw in File.ReadAllLines(path))
        {
            string l = raw.Split('#')[0].Trim();
            int i = l.IndexOf('=');
            if (i > 0) m[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
        }
        return m;
    }

    // -- write -------------------------------------------------------------

    // Decoded textures, per file, colour space and flip.
    static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Decodes each PNG once per key and reuses it for rewrites; the key holds the array's colour
    /// space and the flip setting because both change the texture. The cache is never cleared, so a
    /// PNG edited on disk is not reloaded.
    /// </summary>
    static void Write(string file, Texture2DArray array, int slice)
    {
        bool sRGB = GraphicsFormatUtility.IsSRGBFormat(array.graphicsFormat);
        string key = file + (sRGB ? "|s" : "|l") + (Plugin.FlipY.Value ? "|f" : "");
        if (!Cache.TryGetValue(key, out Texture2D src) || src == null)
        {
            Png.Image im = Png.Decode(File.ReadAllBytes(file), Plugin.FlipY.Value);
            // The texture is marked linear when the array is not sRGB, so the bytes are read in
            // the slice's colour space; Rgba must hold W×H×4 bytes for RGBA32.
            src = new Texture2D(im.W, im.H, TextureFormat.RGBA32, false, !sRGB);
            src.LoadRawTextureData(new Il2CppStructArray<byte>(im.Rgba));
            src.Apply(false, false);
            // HideAndDontSave keeps the cached texture out of the hierarchy and safe from scene
            // and unused-asset unloading.
            src.hideFlags = HideFlags.HideAndDontSave;
            src.wrapMode = TextureWrapMode.Clamp;
            src.filterMode = FilterMode.Bilinear;
            Cache[key] = src;
        }

        int mips = array.mipmapCount;
        // CopyTexture needs matching size and format, so Blit first scales the PNG into a render
        // texture shaped like the array, which also builds the mip chain.
        var rt = new RenderTexture(array.width, array.height, array.graphicsFormat, GraphicsFormat.None, mips);
        rt.useMipMap = mips > 1;
        rt.autoGenerateMips = mips > 1;
        rt.Create();
        try
        {
            Graphics.Blit(src, rt);
            // Every mip level is copied, so the new kit shows at any distance.
            for (int m = 0; m < mips; m++)
                Graphics.CopyTexture(rt, 0, m, array, slice, m);

            if (Plugin.Verbose.Value)
                Plugin.Say($"Wrote {Path.GetFileName(file)} into slice {slice} ({array.width}x{array.height}, {array.graphicsFormat}, {mips} mips).");
        }
        finally
        {
            // Released in finally so a failed copy does not leak a render texture per write.
            rt.Release();
            Object.Destroy(rt);
        }
    }
}

static class Colours
{
    /// <summary>
    /// An unknown name, such as a palette name missing from Alias, comes back as a one-item list of
    /// itself.
    /// </summary>
    public static string[] Names(string c) => Alias.TryGetValue(c, out var a) ? a : new[] { c };

    /// The named colour of a flat colour, by brightness, saturation and hue band.
    public static string Classify(Color c)
    {
        // Brightness first, then saturation, then hue bands in degrees: (0.9,0.8,0.1) has value
        // 0.9, saturation 0.89 and hue 52.5°, so yellow; any value under 0.22 is black. Turquoise
        // is never returned.
        Color.RGBToHSV(c, out float hue, out float sat, out float val);
        if (val < 0.22f) return "black";
        if (sat < 0.18f) return val > 0.82f ? "white" : "grey";
        float h = hue * 360f;
        if (h < 15 || h >= 340) return "red";
        if (h < 42) return "orange";
        if (h < 70) return "yellow";
        if (h < 170) return "green";
        if (h < 260) return "blue";
        if (h < 300) return "purple";
        return "pink";
    }

    /// <summary>
    /// Each list starts with its key, so that name is tried first; blue and turquoise fall back on
    /// each other.
    /// </summary>
    static readonly Dictionary<string, string[]> Alias = new Dictionary<string, string[]>() {
        ["black"] = new[] { "black", "noir" },
        ["grey"] = new[] { "grey", "gray", "gris" },
        ["white"] = new[] { "white", "blanc" },
        ["red"] = new[] { "red", "rouge" },
        ["orange"] = new[] { "orange" },
        ["yellow"] = new[] { "yellow", "jaune" },
        ["green"] = new[] { "green", "vert" },
        ["blue"] = new[] { "blue", "bleu", "turquoise" },
        ["turquoise"] = new[] { "turquoise", "blue", "bleu" },
        ["purple"] = new[] { "purple", "violet" },
        ["pink"] = new[] { "pink", "rose" },
    };
}

/// The colour decision for an official.
///
/// palette.txt holds lines name = RRGGBB; lines starting with '#' are comments.
static class Palette
{
    /// <summary>
    /// Parsed palettes per competition folder, kept for the session; a folder without palette.txt
    /// caches an empty list.
    /// </summary>
    static readonly Dictionary<string, List<(string Name, Color C)>> Cache = new Dictionary<string, List<(string, Color)>>();

    /// The first palette colour clear of both teams' shirts and keepers (CIE76),
    /// else the one furthest from them.
    public static string Pick(string dir, MatchCharacterFactory f, out string why)
    {
        // Colours are tried in file order; the first at ΔE 40 or more from the nearer team shirt
        // and 20 or more from the nearer keeper wins. Otherwise the top score of shirts + 0.25 ×
        // keepers wins: shirts 30, keepers 50 scores 42.5.
        why = "";
        if (!Cache.TryGetValue(dir, out var list))
        {
            list = new List<(string, Color)>();
            string p = Path.Combine(dir, "palette.txt");
            if (File.Exists(p)) foreach (string raw in File.ReadAllLines(p))
            {
                // The name is the text before the first =; the value may start with #, only its
                // first six hex digits are read, and malformed lines are skipped.
                string t = raw.Trim(); if (t.StartsWith("#") || !t.Contains('=')) continue;
                string[] kv = t.Split(new[] { '=' }, 2);
                string hex = kv[1].Trim().TrimStart('#');
                if (hex.Length >= 6 && UInt32.TryParse(hex.Substring(0, 6), System.Globalization.NumberStyles.HexNumber, null, out uint v))
                    list.Add((kv[0].Trim().ToLowerInvariant(),
                        new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f)));
            }
            Cache[dir] = list;
        }
        // An empty palette returns null, so Plan keeps the classified colour.
        if (list.Count == 0) return null;

        var env = f.m_environmentSetup;
        Color home = env.homeTeamKit.playerKit.shirtBackgroundColor;
        Color away = env.awayTeamKit.playerKit.shirtBackgroundColor;
        Color homeKeeper = env.homeTeamKit.goalKeeperKit.shirtBackgroundColor;
        Color awayKeeper = env.awayTeamKit.goalKeeperKit.shirtBackgroundColor;

        (string Name, float Score) best = (null, -1f);   // fallback: the FURTHEST from both
        foreach (var (name, c) in list)
        {
            float shirts = Math.Min(DeltaE(c, home), DeltaE(c, away));
            float keepers = Math.Min(DeltaE(c, homeKeeper), DeltaE(c, awayKeeper));
            if (shirts >= 40f && keepers >= 20f) { why = $"first clear of both teams, ΔE {shirts:0}"; return name; }

            float s = shirts + 0.25f * keepers;
            // Scores start at zero or more against an initial -1, so a non-empty list always
            // yields a name.
            if (s > best.Score) best = (name, s);
        }
        why = "furthest from both teams";
        return best.Name;
    }

    // CIE76 distance in Lab.
    static float DeltaE(Color x, Color y)
    {
        // Euclidean distance between Lab points; white against black gives 100.
        var a = Lab(x); var b = Lab(y);
        return (float)Math.Sqrt((a.L - b.L) * (a.L - b.L) + (a.A - b.A) * (a.A - b.A) + (a.B - b.B) * (a.B - b.B));
    }

    /// <summary>
    /// Treats the components as sRGB and converts through XYZ with the D65 white, so white gives L
    /// 100 with a and b near 0.
    /// </summary>
    static (double L, double A, double B) Lab(Color c)
    {
        double Lin(float u) => u <= 0.04045 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);   // sRGB -> linear light
        double F(double t) => t > 0.008856 ? Math.Cbrt(t) : 7.787 * t + 16.0 / 116.0;           // XYZ -> Lab
        double r = Lin(c.r), g = Lin(c.g), b = Lin(c.b);
        double x = (0.4124 * r + 0.3576 * g + 0.1805 * b) / 0.95047;                           // D65
        double y = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        double z = (0.0193 * r + 0.1192 * g + 0.9505 * b) / 1.08883;
        return (116 * F(y) - 16, 500 * (F(x) - F(y)), 200 * (F(y) - F(z)));
    }
}
