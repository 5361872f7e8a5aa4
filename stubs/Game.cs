// Stand-in for the game, which can't be had here: a match's characters, each with a slice of one
// Texture2DArray, and the kit composites, which paint a slice flat in the kit's shirt colour (the
// game's own kit) or copy a licensed kit's texture into it. DrawKits is the game's step that draws
// each character's kit after set-up. Its methods are not inlined, so that Harmony can patch them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.KitCreator;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Match;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace SI.Match
{
    public enum EntityKind { Player, Goalkeeper, Referee, Assistant }
}

namespace FM.Graphics.CharacterBuilder.KitCreator
{
    public class PlayerKitSetup
    {
        public Color shirtBackgroundColor;
        public int shirtStyle;
        /// Set when the kit is a licensed one: the game draws this texture instead.
        public Texture2D licensedKit;
    }
}

namespace FM.Match
{
    public class TeamKitSetup
    {
        public PlayerKitSetup playerKit, goalKeeperKit;
    }

    public class MatchEnvironmentSetup
    {
        public PlayerKitSetup refereeKit;
        public TeamKitSetup homeTeamKit, awayTeamKit;
    }

    public class MatchCharacterFactory : Il2CppObjectBase
    {
        public long m_competitionId, m_matchId;
        public MatchEnvironmentSetup m_environmentSetup;

        /// One per slice of Kits, in slice order.
        public List<(string Who, EntityKind Kind, PlayerKitSetup Kit)> Characters { get; private set; }
        public Texture2DArray Kits { get; private set; }

        /// Lays out the match's characters, one slice each of a new 32x32 array with every mip level.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateMatchCharacters()
        {
            var e = m_environmentSetup;
            Characters = new List<(string, EntityKind, PlayerKitSetup)>
            {
                ("home player", EntityKind.Player, e.homeTeamKit.playerKit),
                ("home keeper", EntityKind.Goalkeeper, e.homeTeamKit.goalKeeperKit),
                ("away player", EntityKind.Player, e.awayTeamKit.playerKit),
                ("away keeper", EntityKind.Goalkeeper, e.awayTeamKit.goalKeeperKit),
                ("referee", EntityKind.Referee, e.refereeKit),
                ("assistant", EntityKind.Assistant, e.refereeKit),
                ("assistant", EntityKind.Assistant, e.refereeKit),
            };
            Kits = new Texture2DArray(32, 32, Characters.Count, GraphicsFormat.R8G8B8A8_SRGB, 6) { name = "match kits" };
        }

        /// The game's step after set-up: each character's kit drawn into its slice, in slice order.
        public void DrawKits()
        {
            for (int slice = 0; slice < Characters.Count; slice++)
            {
                var c = Characters[slice];
                if (c.Kit.licensedKit != null)
                    KitMaterials.CompositeLicensedKitToTextureArray(c.Kit.licensedKit, c.Kit, c.Kind, 0, Kits, slice);
                else
                    KitMaterials.CompositeGenericKitToTextureArray(c.Kind, c.Kit, 0, Kits, slice);
            }
        }
    }
}

namespace FM.Graphics
{
    public static class KitMaterials
    {
        /// The game's own kit: every level of the slice in the kit's shirt colour.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CompositeGenericKitToTextureArray(EntityKind kind, PlayerKitSetup kit, int layer, Texture2DArray target, int slice)
        {
            foreach (var level in target.Pixels[slice]) Array.Fill(level, kit.shirtBackgroundColor);
        }

        /// A licensed kit: its texture copied into every level of the slice.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CompositeLicensedKitToTextureArray(Texture2D kit, PlayerKitSetup setup, EntityKind kind, int layer, Texture2DArray target, int slice)
        {
            UnityEngine.Graphics.ScaleOnto(kit, target, slice, target.mipmapCount);
        }
    }
}
