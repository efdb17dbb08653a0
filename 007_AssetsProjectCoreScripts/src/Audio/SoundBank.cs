/*
 * Builds a process-wide catalog of sound, ambience and walking-surface definitions, and the static
 * constructor fills all of it the first time any SoundBank member is touched. Each entry goes
 * through Add or AddSurface into the public Register methods. These normalize the id with
 * ContentId, write the normalized key back onto the definition, and replace any earlier entry with
 * the same key. TryGet, TryGetAmbience and TryGetSurface normalize the incoming id the same way,
 * so a caller may pass any spelling that ContentId.TryNormalize maps to a stored key.
 * FootstepSoundId derives footstep ids from surface ids, and AddSurface registers those two sounds
 * before the surface that names them.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>Catálogo de som usado em combate, mundo e UI.</summary>
    public static class SoundBank
    {
        /// <summary>Pasta dos clips no build, sem extensão.</summary>
        public const string ResourceFolder = "Sfx";

        /// <summary>
        /// Keyed by the normalized id that Normalize returns. Register writes through the indexer,
        /// so a second registration of the same key replaces the first instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, SoundDefinition> Sounds =
            new Dictionary<string, SoundDefinition>();
        /// <summary>
        /// Ambience entries name their loops and calls by sound id string. Nothing in this class
        /// checks that those ids exist in Sounds.
        /// </summary>
        private static readonly Dictionary<string, AmbienceDefinition> Ambiences =
            new Dictionary<string, AmbienceDefinition>();
        /// <summary>
        /// Each surface holds the ids of its step and landing sounds. AddSurface registers both
        /// sounds in Sounds just before it adds the surface here.
        /// </summary>
        private static readonly Dictionary<string, SurfaceDefinition> Surfaces =
            new Dictionary<string, SurfaceDefinition>();

        /// <summary>
        /// Element i is the volume of catacomb theme number i + 1, so theme 1 gets 0.86 and theme 6
        /// gets 0.72. The loop near the end of the constructor registers one theme per element, so
        /// the array length alone sets how many catacomb themes exist. Each volume is a float
        /// copied into its SoundDefinition at registration, so writing an element afterwards does
        /// not change a definition that is already registered.
        /// </summary>
        internal static readonly float[] CatacombThemeVolumes =
        {
            0.86f, 0.95f, 0.84f, 0.91f, 0.65f, 0.72f
        };

        /// <summary>
        /// Dictionary.Values is a live view, not a snapshot. If a sound is registered while a
        /// caller is enumerating this, that enumeration throws InvalidOperationException.
        /// </summary>
        public static IEnumerable<SoundDefinition> AllSounds { get { return Sounds.Values; } }
        /// <summary>
        /// Behaves like AllSounds, and like it follows the dictionary's enumeration order rather
        /// than the order of registration.
        /// </summary>
        public static IEnumerable<AmbienceDefinition> AllAmbiences { get { return Ambiences.Values; } }
        public static IEnumerable<SurfaceDefinition> AllSurfaces { get { return Surfaces.Values; } }

        /// <summary>
        /// Runs once, before the first use of any static member, and registers entries in source
        /// order. Duplicate keys overwrite, so a later line reusing an id would silently replace
        /// the earlier definition. If Normalize rejects any id here, Register throws inside the
        /// static constructor. The runtime reports that as TypeInitializationException, and every
        /// later access to SoundBank fails as well.
        /// </summary>
        static SoundBank()
        {
            // Generates sixteen sounds, one per enemy and cue pair, such as
            // core:mutant_weaver_alert, all with 3 variants, jitter 0.035, cooldown 0.12 and the
            // default spatial 1. Only the alert cue drops the volume, and only weaver and boar
            // widen the range. Rat alert therefore gets volume 0.63 and maxDistance 20, while boar
            // death gets 0.72 and 32.
            foreach (string enemy in new[] { "rat", "spider", "weaver", "boar" })
                foreach (string cue in new[] { "alert", "attack", "hurt", "death" })
                    // Ataque, dano e morte de bicho mínimo são grunhidos idênticos
                    // repetidos. Alerta é mais comunicativo, mas ainda não pode mascarar
                    // a ameaça.
                    Add("core:mutant_" + enemy + "_" + cue, 3,
                        cue == "alert" ? 0.63f : 0.72f, 0.035f,
                        maxDistance: enemy == "weaver" || enemy == "boar" ? 32f : 20f,
                        cooldown: 0.12f);
            // Leaves spatial at Add's default of 1, as does the breath entry after it. Both keep a
            // short reach, and their cooldowns are 0.035 and 0.50.
            Add("core:claw_run_step", 4, 0.40f, 0.035f,
                maxDistance: 14f, cooldown: 0.035f);
            Add("core:claw_run_breath", 2, 0.32f, 0.025f,
                maxDistance: 12f, cooldown: 0.50f);
            // maxDistance 90 is the widest reach in the whole table, shared only with
            // core:story_blast and core:royal_hearth_ignite.
            Add("core:tower_bell", 1, 0.45f, 0.0f, spatial: 1.0f, maxDistance: 90f, cooldown: 0.4f);
            // Every looping entry in this table, the music themes included, uses exactly one
            // variant and zero pitch jitter, as this one does.
            Add("core:forge_loop", 1, 0.38f, 0.0f, spatial: 1.0f, maxDistance: 16.0f, cooldown: 0.04f, loop: true);
            Add("core:anvil_hammer", 4, 0.45f, 0.035f, spatial: 1.0f, maxDistance: 18.0f, cooldown: 0.12f);
            Add("core:forge_bellows", 2, 0.28f, 0.04f, spatial: 1.0f, maxDistance: 12.0f, cooldown: 0.04f);
            Add("core:forge_quench", 2, 0.40f, 0.04f, spatial: 1.0f, maxDistance: 12.0f, cooldown: 0.04f);
            Add("core:forge_reinforce", 1, 0.65f, 0.0f, spatial: 0.4f, maxDistance: 14.0f, cooldown: 0.04f);
            // Spatial 0.3 and cooldown 0.3 set this apart from the combat entries around it, which
            // mostly use 0.04 for cooldown.
            Add("core:item_break", 2, 0.8f, 0.04f, spatial: 0.3f, maxDistance: 24.0f, cooldown: 0.3f);
            // The bow entries set spatial 0.4 but no maxDistance, so they fall back to Add's
            // default reach of 24.
            Add("core:bow_draw", 1, 0.40f, 0.04f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:bow_release", 2, 0.65f, 0.04f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:bow_heavy", 1, 0.75f, 0.04f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:arrow_impact", 2, 0.7f, 0.04f, spatial: 0.7f, cooldown: 0.04f);
            // The weapon contact and clang entries set neither spatial nor maxDistance, so they
            // take Add's defaults of 1 and 24.
            Add("core:weapon_stone_contact", 2, 0.48f, 0.03f, cooldown: 0.04f);
            Add("core:weapon_metal_contact", 2, 0.48f, 0.03f, cooldown: 0.04f);
            Add("core:weapon_stone_clang", 3, 0.46f, 0.04f, cooldown: 0.04f);
            Add("core:weapon_wood_contact", 2, 0.48f, 0.03f, cooldown: 0.04f);
            Add("core:weapon_dirt_contact", 3, 0.48f, 0.04f, cooldown: 0.04f);
            // The squirrel entries keep the default spatial of 1 but shrink the reach to 12.
            Add("core:squirrel_chitter", 3, 0.42f, 0.06f, maxDistance: 12f, cooldown: 0.04f);
            Add("core:squirrel_scramble", 3, 0.42f, 0.04f, maxDistance: 12f, cooldown: 0.04f);
            Add("core:squirrel_land", 2, 0.38f, 0.04f, maxDistance: 12f, cooldown: 0.04f);
            // The spell entries split by role: the casts use spatial 0.4 and the impacts 0.6. The
            // fire and frost entries have a single variant each, while the arcane ones have two.
            Add("core:spell_charge", 1, 0.35f, 0.04f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:arcane_cast", 2, 0.65f, 0.04f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:arcane_impact", 2, 0.7f, 0.04f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:fire_cast", 1, 0.70f, 0.04f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:fire_impact", 1, 0.8f, 0.04f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:frost_cast", 1, 0.65f, 0.04f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:frost_impact", 1, 0.75f, 0.04f, spatial: 0.6f, cooldown: 0.04f);
            // In the melee blocks that follow, swing entries use spatial 0.5 and the plain hit
            // entries 0.6. The sword block shows the usual volume ladder: 0.55 for a light swing,
            // 0.7 for a heavy swing and 0.8 for a hit.
            Add("core:sword_swing", 4, 0.55f, 0.08f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:sword_swing_heavy", 3, 0.7f, 0.06f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:sword_swing_riposte", 1, 0.75f, 0.03f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:sword_hit", 3, 0.8f, 0.08f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:greatsword_swing", 4, 0.7f, 0.07f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:greatsword_swing_heavy", 3, 0.8f, 0.05f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:greatsword_hit", 3, 0.9f, 0.07f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:katana_swing", 4, 0.6f, 0.08f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:katana_swing_heavy", 3, 0.7f, 0.06f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:katana_draw", 2, 0.75f, 0.04f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:katana_vortex", 3, 0.7f, 0.08f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:katana_hit", 3, 0.8f, 0.08f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:rapier_swing", 4, 0.55f, 0.08f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:rapier_swing_heavy", 3, 0.65f, 0.06f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:rapier_hit", 3, 0.8f, 0.08f, spatial: 0.6f, cooldown: 0.04f);
            // The noble_ group keeps pitch jitter at 0.035 or less, and core:noble_salute at 0.
            // That is narrower than the 0.06 to 0.08 used by most swing entries above.
            Add("core:noble_measure", 2, 0.55f, 0.025f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:noble_point", 3, 0.57f, 0.03f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:noble_invitation", 2, 0.58f, 0.02f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:noble_lunge", 3, 0.65f, 0.03f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:noble_thrust", 3, 0.44f, 0.035f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:noble_salute", 1, 0.55f, 0f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:winter_swing", 4, 0.7f, 0.07f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:winter_hit", 3, 0.9f, 0.07f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:fox_fang_swing", 4, 0.6f, 0.08f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:fox_fang_swing_heavy", 3, 0.7f, 0.06f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:fox_fang_hit", 3, 0.8f, 0.08f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:scythe_swing", 4, 0.65f, 0.07f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:scythe_swing_heavy", 3, 0.75f, 0.05f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:scythe_spin", 3, 0.7f, 0.06f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:scythe_hit", 4, 0.85f, 0.07f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:scythe_hook", 3, 0.85f, 0.06f, spatial: 0.6f, cooldown: 0.04f);
            // Unlike the other scythe entries, the drag sets spatial 0.75, jitter 0.10 and a
            // cooldown of 0.07, and it states the default reach of 24 explicitly.
            Add("core:scythe_drag", 4, 0.5f, 0.10f, spatial: 0.75f, maxDistance: 24f,
                cooldown: 0.07f);
            Add("core:axe_swing", 4, 0.66f, 0.07f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:axe_swing_heavy", 3, 0.78f, 0.05f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:axe_spin", 3, 0.72f, 0.06f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:axe_hit", 4, 0.9f, 0.07f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:axe_cleave", 3, 0.98f, 0.05f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:axe_uproot", 2, 0.88f, 0.04f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:axe_flip", 2, 0.75f, 0.05f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:gauntlet_swing", 4, 0.6f, 0.08f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:gauntlet_swing_heavy", 3, 0.75f, 0.05f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:gauntlet_hit", 4, 0.9f, 0.08f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:gauntlet_blast", 3, 0.95f, 0.05f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:gauntlet_rise", 3, 0.85f, 0.04f, spatial: 0.5f, cooldown: 0.04f);
            // Cooldown 0.12 is three times the 0.04 used by the surrounding combat sounds.
            Add("core:weapon_swap", 3, 0.7f, 0.05f, spatial: 0.5f, cooldown: 0.12f);
            Add("core:champion_orb", 3, 0.85f, 0.04f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:champion_flash", 2, 0.95f, 0.03f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:isolde_swing", 4, 0.62f, 0.07f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:isolde_swing_heavy", 3, 0.75f, 0.05f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:isolde_hit", 4, 0.88f, 0.07f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:isolde_crest", 3, 0.92f, 0.05f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:maul_swing", 4, 0.66f, 0.07f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:maul_swing_heavy", 3, 0.78f, 0.05f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:maul_hit", 4, 0.92f, 0.07f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:maul_slam", 3, 0.98f, 0.05f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:maul_launch", 3, 0.88f, 0.04f, spatial: 0.5f, cooldown: 0.04f);
            // The vigil block registers only hit and bloom sounds, with no swing entries of its
            // own.
            Add("core:vigil_hit", 4, 0.85f, 0.07f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:vigil_bloom", 3, 0.9f, 0.05f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:crow_bow_release", 3, 0.7f, 0.06f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:wisp_cast", 3, 0.6f, 0.08f, spatial: 0.7f, cooldown: 0.04f);
            Add("core:wisp_impact", 3, 0.7f, 0.08f, spatial: 1f, cooldown: 0.04f);
            // The knell entries widen the reach to 32, while the wisp entries just above keep the
            // default 24.
            Add("core:knell_cast", 2, 0.75f, 0.03f, spatial: 0.7f, maxDistance: 32f,
                cooldown: 0.04f);
            Add("core:knell_impact", 2, 0.9f, 0.04f, spatial: 1f, maxDistance: 32f,
                cooldown: 0.04f);
            // At 0.35 this is the quietest swing in the table. The riposte punch hit below, by
            // contrast, plays at full volume 1.
            Add("core:punch_swing", 4, 0.35f, 0.08f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:punch_swing_heavy", 3, 0.55f, 0.06f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:punch_hit", 4, 0.85f, 0.08f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:punch_hit_heavy", 3, 0.9f, 0.06f, spatial: 0.6f, cooldown: 0.04f);
            Add("core:punch_hit_riposte", 1, 1f, 0.03f, spatial: 0.5f, cooldown: 0.04f);
            // One variant with zero jitter, so this cue has a single fixed pitch.
            Add("core:charge_ready", 1, 0.55f, 0f, spatial: 0.3f, cooldown: 0.04f);
            Add("core:ground_slam", 1, 0.9f, 0.04f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:riposte_hit", 1, 0.95f, 0.03f, spatial: 0.5f, cooldown: 0.04f);
            // Cooldown 0.05 is slightly above the 0.04 default, and the bullseye entry after it
            // uses 0.1.
            Add("core:dummy_hit", 3, 0.60f, 0.08f, spatial: 0.6f, cooldown: 0.05f);
            Add("core:target_bullseye", 1, 0.7f, 0.02f, spatial: 0.4f, cooldown: 0.1f);
            // Each AddSurface call registers two sounds and one surface, so these eight calls add
            // sixteen footstep sounds. Only stone and wood pass their own jitter of 0.05; the rest
            // use the default 0.07.
            AddSurface("core:grass", 0.16f); AddSurface("core:dry_grass", 0.20f);
            AddSurface("core:dirt", 0.40f); AddSurface("core:gravel", 0.20f);
            AddSurface("core:sand", 0.14f); AddSurface("core:stone", 0.34f, 0.05f);
            AddSurface("core:wood", 0.34f, 0.05f); AddSurface("core:rotten_stone", 0.21f);
            // Água rasa tem passo próprio.
            Add("core:water_step", 4, 0.42f, 0.08f, spatial: 0.5f, maxDistance: 16f,
                cooldown: 0.05f);
            // The splash leaves maxDistance at the default 24, while the swim stroke after it
            // narrows it to 14.
            Add("core:water_splash", 2, 0.8f, 0.05f, spatial: 0.5f, cooldown: 0.2f);
            Add("core:swim_stroke", 3, 0.38f, 0.1f, spatial: 0.5f, maxDistance: 14f,
                cooldown: 0.08f);
            Add("core:roll", 2, 0.45f, 0.08f, spatial: 0.5f, cooldown: 0.04f);
            // The player's own sounds mostly sit at spatial 0.4 or 0.5, and the death, revive and
            // sting cues drop to 0.
            Add("core:player_hurt", 3, 0.8f, 0.06f, spatial: 0.4f, cooldown: 0.04f);
            // Spatial is 0 here, yet maxDistance is still written out as 24, the same value the
            // default would give.
            Add("core:heartbeat", 2, 0.75f, 0.02f, spatial: 0f, maxDistance: 24f,
                cooldown: 0.2f);
            // Cooldown 1 on the death, sting and revive cues is far above the 0.04 used by most
            // other player sounds.
            Add("core:player_death", 1, 0.9f, 0f, spatial: 0f, maxDistance: 24f, cooldown: 1f);
            Add("core:death_sting", 1, 0.8f, 0f, spatial: 0f, maxDistance: 24f, cooldown: 1f);
            Add("core:player_revive", 1, 0.65f, 0f, spatial: 0f, cooldown: 1f);
            Add("core:player_twirl", 3, 0.32f, 0.08f, spatial: 0.5f, cooldown: 0.12f);
            Add("core:player_dizzy", 1, 0.7f, 0.03f, spatial: 0.4f, maxDistance: 24f, cooldown: 1f);
            Add("core:player_bite", 3, 0.6f, 0.08f, spatial: 0.5f, maxDistance: 12f, cooldown: 0.2f);
            Add("core:player_sit", 1, 0.4f, 0.05f, spatial: 0.5f, maxDistance: 12f, cooldown: 0.5f);
            // Looping with a reach of only 7, one of the shortest in the table; core:wax_press at
            // 6 is shorter still.
            Add("core:pot_bubble", 1, 0.40f, 0f, spatial: 1.0f, maxDistance: 7.0f, cooldown: 0.04f, loop: true);
            Add("core:foliage_rustle", 4, 0.28f, 0.1f, spatial: 0.6f, maxDistance: 10f, cooldown: 0.18f);
            Add("core:wood_chop", 3, 0.6f, 0.06f, spatial: 1f, maxDistance: 20f, cooldown: 0.3f);
            Add("core:broom_sweep", 3, 0.32f, 0.1f, spatial: 1f, maxDistance: 10f, cooldown: 0.2f);
            Add("core:villager_snore", 2, 0.35f, 0.05f, spatial: 1f, maxDistance: 9f, cooldown: 1f);
            // Jitter 0.12 is the highest pitch jitter used anywhere in this table. Plague rat
            // cues, rain drips and water drips share it.
            Add("core:chicken_cluck", 4, 0.40f, 0.12f, spatial: 1.0f, maxDistance: 14f, cooldown: 0.25f);
            Add("core:feed_scatter", 2, 0.35f, 0.08f, spatial: 1f, maxDistance: 10f, cooldown: 0.4f);
            Add("core:villager_chat", 4, 0.35f, 0.10f, spatial: 1.0f, maxDistance: 11f, cooldown: 0.6f);
            // The door open and close pair differ only in volume, 0.55 against 0.50, and share a
            // reach of 13.
            Add("core:house_door_open", 2, 0.55f, 0.08f, spatial: 1f, maxDistance: 13f, cooldown: 0.4f);
            Add("core:house_door_close", 2, 0.50f, 0.08f, spatial: 1f, maxDistance: 13f, cooldown: 0.4f);
            // The shield raise waits 0.15 between plays, longer than the block and parry entries
            // that follow.
            Add("core:shield_raise", 1, 0.35f, 0.08f, spatial: 0.4f, cooldown: 0.15f);
            Add("core:shield_block", 3, 0.8f, 0.06f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:parry_partial", 2, 0.8f, 0.04f, spatial: 0.5f, cooldown: 0.04f);
            // A perfect parry gets one variant and zero jitter, whereas the partial parry above
            // has two variants and 0.04 jitter.
            Add("core:parry_perfect", 1, 0.9f, 0f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:perfect_dodge", 3, 0.8f, 0.04f, spatial: 0.3f, cooldown: 0.04f);
            Add("core:guard_break", 1, 0.85f, 0.03f, spatial: 0.4f, cooldown: 0.04f);
            Add("core:counter_hit", 2, 0.75f, 0.04f, spatial: 0.5f, cooldown: 0.08f);
            Add("core:enemy_swing", 2, 0.5f, 0.1f, spatial: 1f, cooldown: 0.04f);
            Add("core:enemy_stagger", 1, 0.6f, 0.05f, spatial: 1f, cooldown: 0.04f);
            Add("core:goblin_alert", 2, 0.6f, 0.1f, spatial: 1f, cooldown: 0.3f);
            // Six variants is among the highest counts here. Only the footstep sounds from
            // AddSurface use more, at 8.
            Add("core:goblin_chat", 6, 0.50f, 0.045f, spatial: 1.0f, maxDistance: 16f, cooldown: 0.20f);
            Add("core:npc_chat", 6, 0.38f, 0.035f, spatial: 1.0f, cooldown: 0.12f);
            // Registers one voice per profile under the profile's SoundId, with the core:npc_chat
            // settings except a lower jitter of 0.018. The number of entries follows
            // NpcVoiceProfiles.All. A profile whose SoundId normalizes to an existing key replaces
            // that entry, and one that Normalize rejects throws during static construction.
            foreach (var profile in NpcVoiceProfiles.All)
                Add(profile.SoundId, 6, 0.38f, 0.018f, spatial: 1f, cooldown: 0.12f);
            Add("core:twilight_thief_chat", 4, 0.40f, 0.020f, spatial: 1f, cooldown: 0.12f);
            // These twilight thief cues omit spatial and so take 1. Unlike most enemy alerts, this
            // alert keeps the 0.04 cooldown.
            Add("core:twilight_thief_alert", 2, 0.55f, 0.035f, cooldown: 0.04f);
            Add("core:twilight_thief_attack", 2, 0.45f, 0.04f, maxDistance: 18f, cooldown: 0.04f);
            Add("core:twilight_thief_hurt", 2, 0.48f, 0.035f, maxDistance: 20f, cooldown: 0.04f);
            Add("core:twilight_thief_death", 2, 0.50f, 0.020f, cooldown: 0.04f);
            Add("core:bridge_chain", 1, 0.45f, 0.03f, spatial: 1f, maxDistance: 14f, cooldown: 0.04f);
            Add("core:wax_press", 1, 0.30f, 0.02f, spatial: 1f, maxDistance: 6f, cooldown: 0.04f);
            Add("core:goblin_attack", 2, 0.55f, 0.1f, spatial: 1f, cooldown: 0.04f);
            Add("core:goblin_hurt", 3, 0.6f, 0.1f, spatial: 1f, cooldown: 0.04f);
            Add("core:goblin_death", 1, 0.7f, 0.08f, spatial: 1f, cooldown: 0.04f);
            // Most enemy alert cues carry a longer cooldown than their attack, hurt and death
            // cues. It runs from 0.3 here up to 1 for the larger foes, while those other cues stay
            // at 0.04.
            Add("core:skeleton_alert", 1, 0.6f, 0.08f, spatial: 1f, cooldown: 0.3f);
            Add("core:skeleton_attack", 1, 0.6f, 0.08f, spatial: 1f, cooldown: 0.04f);
            Add("core:skeleton_hurt", 3, 0.7f, 0.1f, spatial: 1f, cooldown: 0.04f);
            Add("core:skeleton_death", 1, 0.8f, 0.05f, spatial: 1f, cooldown: 0.04f);
            Add("core:skeleton_emerge", 1, 0.7f, 0.05f, spatial: 1f, cooldown: 0.04f);
            // The gravekeeper cues use spatial 0.7 and reaches of 30 to 34, wider than the default
            // 24.
            Add("core:gravekeeper_gather", 2, 0.65f, 0.025f, spatial: 0.7f, maxDistance: 30f,
                cooldown: 0.04f);
            Add("core:gravekeeper_rise", 2, 0.7f, 0.035f, spatial: 0.7f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:gravekeeper_descend", 1, 0.75f, 0.02f, spatial: 0.7f, maxDistance: 34f,
                cooldown: 0.04f);
            Add("core:ghoul_alert", 2, 0.65f, 0.08f, spatial: 1f, cooldown: 0.4f);
            Add("core:ghoul_attack", 2, 0.65f, 0.08f, spatial: 1f, cooldown: 0.04f);
            Add("core:ghoul_hurt", 3, 0.65f, 0.1f, spatial: 1f, cooldown: 0.04f);
            Add("core:ghoul_death", 1, 0.8f, 0.05f, spatial: 1f, cooldown: 0.04f);
            // The executioner entries omit spatial and so use 1. Their reach grows from 30 on
            // attack and hurt to 36 on alert and 40 on death, and the death cue also plays at full
            // volume with zero jitter.
            Add("core:executioner_alert", 1, 0.9f, 0.03f, maxDistance: 36f, cooldown: 1f);
            Add("core:executioner_attack", 2, 0.85f, 0.05f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:executioner_hurt", 3, 0.75f, 0.08f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:executioner_death", 1, 1f, 0f, maxDistance: 40f, cooldown: 0.04f);
            // All plague rat cues share the table's top jitter of 0.12, except death at 0.10.
            Add("core:plague_rat_alert", 2, 0.50f, 0.12f, spatial: 1f, cooldown: 0.4f);
            Add("core:plague_rat_attack", 2, 0.50f, 0.12f, spatial: 1f, cooldown: 0.04f);
            Add("core:plague_rat_hurt", 2, 0.50f, 0.12f, spatial: 1f, cooldown: 0.04f);
            Add("core:plague_rat_death", 1, 0.55f, 0.10f, spatial: 1f, cooldown: 0.04f);
            Add("core:spider_alert", 2, 0.55f, 0.10f, spatial: 1f, cooldown: 0.4f);
            Add("core:spider_attack", 2, 0.55f, 0.10f, spatial: 1f, cooldown: 0.04f);
            Add("core:spider_hurt", 2, 0.55f, 0.10f, spatial: 1f, cooldown: 0.04f);
            Add("core:spider_death", 1, 0.65f, 0.06f, spatial: 1f, cooldown: 0.04f);
            Add("core:fungal_alert", 2, 0.60f, 0.08f, spatial: 1f, cooldown: 0.5f);
            Add("core:fungal_attack", 2, 0.60f, 0.08f, spatial: 1f, cooldown: 0.04f);
            Add("core:fungal_hurt", 2, 0.60f, 0.10f, spatial: 1f, cooldown: 0.04f);
            Add("core:fungal_death", 1, 0.75f, 0.05f, spatial: 1f, cooldown: 0.04f);
            Add("core:weaver_alert", 1, 0.90f, 0.03f, maxDistance: 36f, cooldown: 1f);
            Add("core:weaver_attack", 2, 0.80f, 0.06f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:weaver_hurt", 2, 0.75f, 0.08f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:weaver_death", 1, 1f, 0f, maxDistance: 40f, cooldown: 0.04f);
            // Every entry whose id ends in _warning has these same settings: one variant, volume
            // 1, no jitter, spatial 0.3 and reach 40. The other four are the boar, unblockable,
            // judge and frozen king warnings.
            Add("core:weaver_pounce_warning", 1, 1f, 0f, spatial: 0.3f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:boar_alert", 1, 0.90f, 0.03f, maxDistance: 36f, cooldown: 1f);
            Add("core:boar_attack", 2, 0.80f, 0.06f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:boar_hurt", 2, 0.75f, 0.08f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:boar_death", 1, 1f, 0f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:boar_charge_warning", 1, 1f, 0f, spatial: 0.3f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:unblockable_warning", 1, 1f, 0f, spatial: 0.3f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:penitent_alert", 2, 0.60f, 0.08f, spatial: 1f, cooldown: 0.5f);
            Add("core:penitent_attack", 2, 0.60f, 0.08f, spatial: 1f, cooldown: 0.04f);
            Add("core:penitent_hurt", 2, 0.60f, 0.10f, spatial: 1f, cooldown: 0.04f);
            Add("core:penitent_death", 1, 0.75f, 0.05f, spatial: 1f, cooldown: 0.04f);
            Add("core:censer_swing", 3, 0.6f, 0.08f, spatial: 0.8f, cooldown: 0.04f);
            Add("core:toad_alert", 2, 0.60f, 0.10f, spatial: 1f, cooldown: 0.5f);
            Add("core:toad_attack", 2, 0.60f, 0.10f, spatial: 1f, cooldown: 0.04f);
            Add("core:toad_hurt", 2, 0.60f, 0.10f, spatial: 1f, cooldown: 0.04f);
            Add("core:toad_death", 1, 0.70f, 0.06f, spatial: 1f, cooldown: 0.04f);
            // The judge alert has zero jitter and a reach of 40, and the judge death reaches 45.
            Add("core:judge_alert", 1, 0.95f, 0f, maxDistance: 40f, cooldown: 1f);
            Add("core:judge_attack", 2, 0.80f, 0.05f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:judge_hurt", 2, 0.70f, 0.08f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:judge_death", 1, 1f, 0f, maxDistance: 45f, cooldown: 0.04f);
            Add("core:judge_sentence_warning", 1, 1f, 0f, spatial: 0.3f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:revenant_alert", 2, 0.65f, 0.06f, spatial: 1f, cooldown: 0.5f);
            Add("core:revenant_attack", 2, 0.60f, 0.08f, spatial: 1f, cooldown: 0.04f);
            Add("core:revenant_hurt", 2, 0.60f, 0.10f, spatial: 1f, cooldown: 0.04f);
            Add("core:revenant_death", 1, 0.75f, 0.05f, spatial: 1f, cooldown: 0.04f);
            // This alert omits spatial, while the other frost wolf cues pass 1f; both paths end up
            // with the same value.
            Add("core:frost_wolf_alert", 2, 0.65f, 0.08f, maxDistance: 30f, cooldown: 0.5f);
            Add("core:frost_wolf_attack", 3, 0.6f, 0.1f, spatial: 1f, cooldown: 0.04f);
            Add("core:frost_wolf_hurt", 2, 0.6f, 0.1f, spatial: 1f, cooldown: 0.04f);
            Add("core:frost_wolf_death", 1, 0.7f, 0.06f, spatial: 1f, cooldown: 0.04f);
            // The howl reaches 50, farther than the matriarch's own death at 45. Only the frozen
            // king death and core:boss_fury also reach 50.
            Add("core:matriarch_howl", 1, 1f, 0f, spatial: 0.4f, maxDistance: 50f,
                cooldown: 1f);
            Add("core:matriarch_hurt", 2, 0.75f, 0.06f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:matriarch_death", 1, 1f, 0f, maxDistance: 45f, cooldown: 0.04f);
            Add("core:frozen_king_alert", 1, 0.95f, 0f, maxDistance: 45f, cooldown: 1f);
            Add("core:frozen_king_attack", 2, 0.8f, 0.05f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:frozen_king_hurt", 2, 0.7f, 0.08f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:frozen_king_death", 1, 1f, 0f, maxDistance: 50f, cooldown: 0.04f);
            Add("core:frozen_king_oath_warning", 1, 1f, 0f, spatial: 0.3f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:ice_burst", 3, 0.75f, 0.08f, spatial: 0.9f, maxDistance: 30f,
                cooldown: 0.07f);
            // The boss_ effect entries use spatial between 0.6 and 0.9 and reaches from 26 to 40,
            // all wider than the default.
            Add("core:boss_charge", 2, 0.70f, 0.04f, spatial: 0.6f, maxDistance: 34f, cooldown: 0.04f);
            Add("core:boss_slam", 3, 1f, 0.05f, spatial: 0.6f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:boss_shockwave", 2, 0.75f, 0.06f, spatial: 0.6f, maxDistance: 36f,
                cooldown: 0.15f);
            // The eruption warning plays at 0.45, well under the 0.80 of the eruption it precedes,
            // and its reach is 26 against 32.
            Add("core:boss_eruption_warn", 2, 0.45f, 0.10f, spatial: 0.9f, maxDistance: 26f,
                cooldown: 0.1f);
            Add("core:boss_eruption", 3, 0.80f, 0.08f, spatial: 0.9f, maxDistance: 32f,
                cooldown: 0.07f);
            Add("core:boss_seal", 2, 0.60f, 0.03f, spatial: 0.8f, maxDistance: 30f, cooldown: 0.1f);
            Add("core:boss_pillar", 2, 0.85f, 0.04f, spatial: 0.8f, maxDistance: 36f,
                cooldown: 0.07f);
            Add("core:boss_flames", 3, 0.75f, 0.08f, spatial: 0.9f, maxDistance: 30f,
                cooldown: 0.07f);
            Add("core:boss_venom_splash", 3, 0.70f, 0.08f, spatial: 0.9f, maxDistance: 28f,
                cooldown: 0.07f);
            Add("core:boss_spit", 2, 0.75f, 0.06f, spatial: 0.8f, maxDistance: 30f,
                cooldown: 0.04f);
            Add("core:boss_crescent", 2, 0.80f, 0.05f, spatial: 0.7f, maxDistance: 32f,
                cooldown: 0.04f);
            Add("core:boss_orb", 2, 0.70f, 0.05f, spatial: 0.8f, maxDistance: 30f,
                cooldown: 0.04f);
            Add("core:boss_projectile_hit", 2, 0.75f, 0.07f, spatial: 0.9f, maxDistance: 28f,
                cooldown: 0.06f);
            // Volume 1 with spatial 0.3 and reach 50.
            Add("core:boss_fury", 1, 1f, 0f, spatial: 0.3f, maxDistance: 50f, cooldown: 0.04f);
            // The loot and chest entries keep the default reach of 24 and vary only in volume,
            // jitter and spatial.
            Add("core:loot_drop", 1, 0.6f, 0.05f, spatial: 0.7f, cooldown: 0.04f);
            Add("core:loot_open", 1, 0.50f, 0.06f, spatial: 0.3f, cooldown: 0.04f);
            Add("core:chest_open", 1, 0.6f, 0.05f, spatial: 0.5f, cooldown: 0.04f);
            Add("core:door_open", 1, 0.8f, 0.03f, spatial: 0.6f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:gate_raise", 1, 0.9f, 0f, spatial: 0.4f, maxDistance: 32f, cooldown: 0.04f);
            // A looping cart sound with spatial 0.8 and reach 22; like every loop here, it has one
            // variant and no jitter.
            Add("core:cart_rolling", 1, 0.5f, 0f, spatial: 0.8f, maxDistance: 22f,
                cooldown: 0.04f, loop: true);
            Add("core:portcullis_drop", 1, 0.95f, 0.02f, spatial: 0.5f, maxDistance: 34f,
                cooldown: 0.04f);
            // Two variants at full volume with reach 90. The tunnel collapse after it reaches 60.
            Add("core:story_blast", 2, 1f, 0.04f, spatial: 0.3f, maxDistance: 90f,
                cooldown: 0.04f);
            Add("core:tunnel_collapse", 1, 1f, 0.02f, spatial: 0.3f, maxDistance: 60f,
                cooldown: 0.04f);
            Add("core:bomb_fuse", 1, 0.45f, 0.05f, spatial: 0.8f, maxDistance: 12f,
                cooldown: 0.04f);
            Add("core:crates_scrape", 1, 0.6f, 0.04f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.04f);
            // Cooldown 1.5 is one of the longest in the table, behind only the 2 and 3 used by a
            // few ambient calls, core:lola_snore and core:heavy_grate_rise.
            Add("core:sheep_bleat", 3, 0.45f, 0.06f, spatial: 1f, maxDistance: 20f,
                cooldown: 1.5f);
            // Pickup, coin, potion and level-up sounds use spatial 0 and leave maxDistance at the
            // default.
            Add("core:pickup", 2, 0.45f, 0.06f, spatial: 0f, cooldown: 0.08f);
            Add("core:coins", 3, 0.55f, 0.05f, spatial: 0f, cooldown: 0.08f);
            Add("core:potion_drink", 1, 0.6f, 0.04f, spatial: 0f, cooldown: 0.04f);
            Add("core:level_up", 1, 0.6f, 0f, spatial: 0f, cooldown: 0.04f);
            Add("core:shop_bell", 1, 0.5f, 0.02f, spatial: 0.6f, maxDistance: 24f, cooldown: 0.04f);
            Add("core:lever_pull", 1, 0.8f, 0.04f, spatial: 0.6f, maxDistance: 26f, cooldown: 0.04f);
            Add("core:lever_reset", 1, 0.7f, 0.04f, spatial: 0.6f, maxDistance: 26f, cooldown: 0.04f);
            Add("core:seal_release", 1, 0.9f, 0f, spatial: 0.4f, maxDistance: 70f, cooldown: 0.04f);
            Add("core:puzzle_solved", 1, 0.8f, 0f, spatial: 0.3f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:web_tear", 1, 0.75f, 0.05f, spatial: 0.6f, maxDistance: 26f, cooldown: 0.04f);
            // The spike trap's three stages share spatial 1. Arm and retract have 2 variants and
            // extend has 3, with reaches of 14, 18 and 12 and cooldowns of 0.08, 0.08 and 0.1.
            Add("core:spike_arm", 2, 0.45f, 0.08f, spatial: 1f, maxDistance: 14f, cooldown: 0.08f);
            Add("core:spike_out", 3, 0.6f, 0.08f, spatial: 1f, maxDistance: 18f, cooldown: 0.08f);
            Add("core:spike_in", 2, 0.35f, 0.08f, spatial: 1f, maxDistance: 12f, cooldown: 0.1f);
            // The trap warning is quieter and shorter-ranged than its burst: 0.5 against 0.75, and
            // 16 against 22.
            Add("core:fire_trap_warn", 2, 0.5f, 0.06f, spatial: 1f, maxDistance: 16f, cooldown: 0.1f);
            Add("core:fire_trap_burst", 2, 0.75f, 0.06f, spatial: 1f, maxDistance: 22f,
                cooldown: 0.1f);
            Add("core:fire_jet_loop", 1, 0.55f, 0f, spatial: 1f, maxDistance: 12f,
                cooldown: 0.04f, loop: true);
            Add("core:poison_vent_hiss", 2, 0.5f, 0.08f, spatial: 1f, maxDistance: 14f,
                cooldown: 0.1f);
            Add("core:poison_vent_loop", 1, 0.4f, 0f, spatial: 1f, maxDistance: 10f,
                cooldown: 0.04f, loop: true);
            Add("core:vent_capped", 1, 0.7f, 0.04f, spatial: 1f, maxDistance: 18f, cooldown: 0.04f);
            Add("core:blade_swing", 3, 0.6f, 0.06f, spatial: 1f, maxDistance: 16f, cooldown: 0.1f);
            Add("core:block_push", 2, 0.6f, 0.06f, spatial: 0.7f, maxDistance: 18f,
                cooldown: 0.04f);
            Add("core:block_thud", 2, 0.7f, 0.06f, spatial: 0.7f, maxDistance: 20f,
                cooldown: 0.04f);
            Add("core:block_reset", 1, 0.8f, 0f, spatial: 0.5f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:plate_down", 1, 0.65f, 0.04f, spatial: 0.6f, maxDistance: 20f,
                cooldown: 0.04f);
            Add("core:plate_up", 1, 0.5f, 0.04f, spatial: 0.6f, maxDistance: 16f, cooldown: 0.04f);
            Add("core:gate_slam", 1, 0.85f, 0.03f, spatial: 0.5f, maxDistance: 30f, cooldown: 0.04f);
            // Reach 80 is second only to the entries at 90.
            Add("core:brazier_ignite", 1, 0.9f, 0f, spatial: 0.3f, maxDistance: 80f,
                cooldown: 0.04f);
            Add("core:trial_complete", 1, 0.85f, 0f, spatial: 0.3f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:frost_vent_hiss", 2, 0.5f, 0.08f, spatial: 1f, maxDistance: 14f,
                cooldown: 0.1f);
            Add("core:frost_vent_loop", 1, 0.4f, 0f, spatial: 1f, maxDistance: 10f, cooldown: 0.04f,
                loop: true);
            Add("core:ice_slide", 2, 0.65f, 0.06f, spatial: 0.7f, maxDistance: 20f,
                cooldown: 0.04f);
            Add("core:timed_lever_tick", 2, 0.5f, 0.02f, spatial: 0.5f, maxDistance: 30f,
                cooldown: 0.04f);
            Add("core:royal_hearth_ignite", 1, 0.95f, 0f, spatial: 0.3f, maxDistance: 90f,
                cooldown: 0.04f);
            // The frost and poison status cues follow one pattern. The inflicted and recurring
            // cues use spatial 0.2, the recurring cough and shiver wait 0.5 between plays, and the
            // cure drops spatial to 0.
            Add("core:frost_inflicted", 1, 0.65f, 0.03f, spatial: 0.2f, maxDistance: 24f,
                cooldown: 0.04f);
            Add("core:frost_shiver", 3, 0.45f, 0.08f, spatial: 0.2f, maxDistance: 24f,
                cooldown: 0.5f);
            Add("core:frost_cure", 1, 0.6f, 0.02f, spatial: 0f, maxDistance: 24f, cooldown: 0.04f);
            Add("core:poison_inflicted", 1, 0.6f, 0.03f, spatial: 0.2f, maxDistance: 24f,
                cooldown: 0.04f);
            Add("core:poison_cough", 3, 0.45f, 0.08f, spatial: 0.2f, maxDistance: 24f,
                cooldown: 0.5f);
            Add("core:poison_cure", 1, 0.6f, 0.02f, spatial: 0f, maxDistance: 24f, cooldown: 0.04f);
            Add("core:scroll_read", 1, 0.55f, 0.05f, spatial: 0f, cooldown: 0.04f);
            Add("core:portal_open", 1, 0.8f, 0.03f, spatial: 0.5f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:portal_close", 1, 0.6f, 0.04f, spatial: 0.6f, maxDistance: 24f,
                cooldown: 0.04f);
            Add("core:portal_enter", 1, 0.75f, 0.03f, spatial: 0f, maxDistance: 24f, cooldown: 0.04f);
            Add("core:portal_loop", 1, 0.45f, 0f, spatial: 1f, maxDistance: 10f, cooldown: 0.04f,
                loop: true);
            // The lola_ entries keep maxDistance at 16 or less. core:lola_snore has the group's
            // lowest volume, 0.25, and a cooldown of 2.
            Add("core:lola_happy", 2, 0.45f, 0.04f, spatial: 0.6f, maxDistance: 16f,
                cooldown: 0.2f);
            Add("core:lola_bark", 2, 0.48f, 0.04f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.15f);
            Add("core:lola_hurt", 2, 0.45f, 0.03f, spatial: 0.6f, maxDistance: 16f, cooldown: 0.15f);
            Add("core:lola_whimper", 2, 0.42f, 0.03f, spatial: 0.6f, maxDistance: 16f,
                cooldown: 0.5f);
            Add("core:lola_snore", 2, 0.25f, 0.02f, spatial: 0.7f, maxDistance: 8f, cooldown: 2f);
            Add("core:lola_bell", 2, 0.32f, 0.01f, spatial: 0.7f, maxDistance: 12f, cooldown: 0.3f);
            // The pet entries use reaches of 16 to 24, except core:pet_ancestral_quake at 28, and
            // most use spatial 0.7.
            Add("core:pet_happy", 3, 0.5f, 0.08f, spatial: 0.6f, maxDistance: 18f, cooldown: 0.2f);
            Add("core:pet_bite", 2, 0.55f, 0.08f, spatial: 0.7f, maxDistance: 16f, cooldown: 0.04f);
            Add("core:pet_hurt", 2, 0.6f, 0.08f, spatial: 0.6f, maxDistance: 16f, cooldown: 0.15f);
            Add("core:pet_faint", 1, 0.7f, 0.03f, spatial: 0.4f, maxDistance: 16f, cooldown: 0.04f);
            Add("core:pet_revive", 1, 0.6f, 0f, spatial: 0f, maxDistance: 24f, cooldown: 0.04f);
            Add("core:pet_poof", 2, 0.45f, 0.08f, spatial: 0.6f, maxDistance: 16f, cooldown: 0.1f);
            Add("core:pet_splash", 2, 0.5f, 0.10f, spatial: 0.7f, maxDistance: 16f, cooldown: 0.15f);
            Add("core:pet_adopt", 1, 0.6f, 0f, spatial: 0f, maxDistance: 24f, cooldown: 0.04f);
            Add("core:pet_whimper", 2, 0.55f, 0.05f, spatial: 0.5f, maxDistance: 18f,
                cooldown: 0.5f);
            Add("core:pet_whoosh", 2, 0.45f, 0.08f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.12f);
            Add("core:pet_spell", 2, 0.42f, 0.07f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.10f);
            Add("core:pet_spell_hit", 2, 0.48f, 0.07f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.10f);
            Add("core:pet_river_slide", 2, 0.50f, 0.06f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.20f);
            Add("core:pet_river_splash", 2, 0.55f, 0.07f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.12f);
            Add("core:pet_quill_spin", 2, 0.45f, 0.06f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.20f);
            Add("core:pet_quill_burst", 2, 0.55f, 0.06f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.12f);
            Add("core:pet_ember_breath", 2, 0.55f, 0.05f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.30f);
            Add("core:pet_fairy_ribbon", 2, 0.45f, 0.06f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.20f);
            Add("core:pet_fairy_burst", 2, 0.45f, 0.07f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.12f);
            Add("core:pet_phantom_pounce", 2, 0.50f, 0.05f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.20f);
            Add("core:pet_phantom_bite", 2, 0.55f, 0.07f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.12f);
            Add("core:pet_ancestral_quake", 2, 0.65f, 0.05f, spatial: 0.6f, maxDistance: 28f,
                cooldown: 0.20f);
            Add("core:pet_whirlwind", 2, 0.50f, 0.05f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.30f);
            Add("core:pet_rune_circle", 2, 0.45f, 0.04f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.20f);
            Add("core:pet_rune_burst", 2, 0.55f, 0.06f, spatial: 0.7f, maxDistance: 16f,
                cooldown: 0.12f);
            // These are point-source loops with spatial 1 and short reaches. The river loop is
            // among the quietest at 0.24.
            Add("core:fire_loop", 1, 0.55f, 0f, spatial: 1f, maxDistance: 9f, cooldown: 0.04f, loop: true);
            Add("core:river_loop", 1, 0.24f, 0f, spatial: 1f, maxDistance: 11f, cooldown: 0.04f, loop: true);
            Add("core:gather_herbs", 3, 0.6f, 0.06f, spatial: 1f, maxDistance: 14f, cooldown: 0.04f);
            Add("core:gather_resin", 2, 0.6f, 0.05f, spatial: 1f, maxDistance: 14f, cooldown: 0.04f);
            Add("core:gather_dew", 2, 0.55f, 0.05f, spatial: 1f, maxDistance: 14f, cooldown: 0.04f);
            Add("core:mica_turn", 2, 0.7f, 0.05f, spatial: 1f, maxDistance: 18f, cooldown: 0.04f);
            Add("core:ink_brew", 1, 0.65f, 0f, spatial: 1f, maxDistance: 16f, cooldown: 0.04f);
            Add("core:ritual_circle", 1, 0.7f, 0f, spatial: 0.7f, maxDistance: 26f,
                cooldown: 0.04f);
            Add("core:passage_open", 1, 0.85f, 0f, spatial: 0.6f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:beam_hum", 1, 0.3f, 0f, spatial: 1f, maxDistance: 12f, cooldown: 0.04f,
                loop: true);
            Add("core:staff_collar_fit", 1, 0.55f, 0f, spatial: 1f, maxDistance: 12f, cooldown: 0.04f);
            Add("core:glass_lit", 1, 0.75f, 0f, spatial: 0.6f, maxDistance: 26f, cooldown: 0.04f);
            Add("core:research_root_pull", 2, 0.65f, 0.04f, spatial: 1f, maxDistance: 14f,
                cooldown: 0.04f);
            Add("core:research_crystal_slide", 2, 0.65f, 0.04f, spatial: 1f, maxDistance: 14f,
                cooldown: 0.04f);
            Add("core:research_resin_crack", 2, 0.7f, 0.04f, spatial: 1f, maxDistance: 18f,
                cooldown: 0.04f);
            Add("core:research_focus_ring", 2, 0.55f, 0.02f, spatial: 1f, maxDistance: 18f,
                cooldown: 0.04f);
            Add("core:water_wheel_loop", 1, 0.38f, 0f, spatial: 1f, maxDistance: 12f,
                cooldown: 0.04f, loop: true);
            Add("core:mill_gears_loop", 1, 0.40f, 0f, spatial: 1f, maxDistance: 7f,
                cooldown: 0.04f, loop: true);
            // These spatial-0 loops and calls are the sounds the ambience definitions at the end
            // refer to by id. The forest day loop is the quietest of them, at 0.16.
            Add("core:forest_day_loop", 1, 0.16f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:forest_night_loop", 1, 0.22f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:graveyard_loop", 1, 0.40f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:catacomb_loop", 1, 0.45f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:rain_light_loop", 1, 0.42f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:rain_heavy_loop", 1, 0.40f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:rain_roof_loop", 1, 0.42f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            // Cooldown 3 is the longest in the table.
            Add("core:thunder", 3, 0.62f, 0.06f, spatial: 0f, cooldown: 3f);
            Add("core:rain_drip", 4, 0.30f, 0.12f, spatial: 1f, maxDistance: 14f,
                cooldown: 0.08f);
            // Six variants at volume 0.15 with cooldown 1.2. core:research_grotto uses it as both
            // its day and night call.
            Add("core:research_drip", 6, 0.15f, 0.035f, spatial: 1f, maxDistance: 12f,
                cooldown: 1.2f);
            Add("core:research_grotto_loop", 1, 0.22f, 0f, spatial: 0f, cooldown: 0.04f,
                loop: true);
            // The puddle and wet steps, like water_step, are registered directly rather than
            // through AddSurface, so no SurfaceDefinition points at them and FootstepSoundId never
            // produces their ids.
            Add("core:puddle_step", 4, 0.36f, 0.08f, spatial: 0.5f, maxDistance: 16f,
                cooldown: 0.05f);
            Add("core:puddle_land", 2, 0.50f, 0.06f, spatial: 0.5f, maxDistance: 18f,
                cooldown: 0.15f);
            Add("core:wet_step", 4, 0.16f, 0.10f, spatial: 0.5f, maxDistance: 12f,
                cooldown: 0.05f);
            Add("core:fire_hiss", 2, 0.50f, 0.05f, spatial: 1f, maxDistance: 16f, cooldown: 0.5f);
            Add("core:fire_relight", 2, 0.50f, 0.05f, spatial: 1f, maxDistance: 16f,
                cooldown: 0.5f);
            Add("core:umbrella_open", 2, 0.32f, 0.08f, spatial: 1f, maxDistance: 11f,
                cooldown: 0.2f);
            Add("core:umbrella_close", 2, 0.28f, 0.08f, spatial: 1f, maxDistance: 11f,
                cooldown: 0.2f);
            // Bird, owl and crow calls all reach 40. bird_chirp and crow_caw are the day calls of
            // the forest, garden and graveyard ambiences.
            Add("core:bird_chirp", 4, 0.3f, 0.08f, spatial: 1f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:owl_hoot", 2, 0.35f, 0.04f, spatial: 1f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:crow_caw", 2, 0.35f, 0.06f, spatial: 1f, maxDistance: 40f, cooldown: 0.04f);
            Add("core:hollow_wing_beat", 2, 0.6f, 0.05f, spatial: 0.8f, maxDistance: 28f,
                cooldown: 0.04f);
            Add("core:hollow_veil", 2, 0.7f, 0.03f, spatial: 0.8f, maxDistance: 30f, cooldown: 0.3f);
            // This drip reaches 30 and is the call of the plain catacomb ambience, as well as the
            // night call of its three variants.
            Add("core:water_drip", 4, 0.32f, 0.12f, spatial: 1f, maxDistance: 30f, cooldown: 0.04f);
            Add("core:rot_well_loop", 1, 0.6f, 0f, spatial: 1f, maxDistance: 14f, cooldown: 0.04f,
                loop: true);
            // The corrupt, tribunal and frozen loop and call pairs below each feed the catacomb
            // ambience of the same name, and every call uses cooldown 2.
            Add("core:corrupt_loop", 1, 0.45f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:corrupt_whisper", 3, 0.3f, 0.06f, spatial: 1f, maxDistance: 30f, cooldown: 2f);
            Add("core:tribunal_loop", 1, 0.45f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:tribunal_call", 3, 0.35f, 0.05f, spatial: 1f, maxDistance: 40f, cooldown: 2f);
            Add("core:frozen_loop", 1, 0.45f, 0f, spatial: 0f, cooldown: 0.04f, loop: true);
            Add("core:frozen_call", 3, 0.35f, 0.05f, spatial: 1f, maxDistance: 40f, cooldown: 2f);
            // The UI entries all use spatial 0 and the default reach. Only core:ui_error has zero
            // jitter.
            Add("core:ui_hover", 3, 0.25f, 0.04f, spatial: 0f, cooldown: 0.05f);
            Add("core:ui_click", 2, 0.45f, 0.03f, spatial: 0f, cooldown: 0.08f);
            Add("core:ui_back", 1, 0.40f, 0.03f, spatial: 0f, cooldown: 0.08f);
            Add("core:ui_open", 1, 0.40f, 0.04f, spatial: 0f, cooldown: 0.15f);
            Add("core:ui_close", 1, 0.35f, 0.04f, spatial: 0f, cooldown: 0.15f);
            Add("core:ui_slider", 1, 0.25f, 0.02f, spatial: 0f, cooldown: 0.06f);
            Add("core:ui_error", 1, 0.45f, 0f, spatial: 0f, cooldown: 0.2f);
            Add("core:ui_item_pick", 2, 0.4f, 0.06f, spatial: 0f, cooldown: 0.04f);
            Add("core:ui_item_drop", 2, 0.45f, 0.06f, spatial: 0f, cooldown: 0.04f);
            Add("core:ui_start", 1, 0.6f, 0f, spatial: 0f, cooldown: 0.5f);
            // Music entries set loop and music, use spatial 0 and leave cooldown at 0.04. Most
            // themes set recorded, but the menu, core:valedouro_theme, research and catacomb
            // themes do not. core:hollow_bell sets it without being music or a loop.
            Add("core:menu_theme", 1, 0.6f, 0f, spatial: 0f, loop: true, music: true);
            Add("core:valedouro_theme", 1, 0.38f, 0f, spatial: 0f, loop: true,
                music: true);
            Add("core:research_theme", 1, 0.6f, 0f, spatial: 0f, loop: true, music: true);
            Add("core:final_boss_theme", 1, 0.25f, 0f, spatial: 0f, loop: true, recorded: true, music: true);
            Add("core:iron_march_theme", 1, 0.37f, 0f, spatial: 0f, loop: true, recorded: true, music: true);
            Add("core:raizfunda_theme", 1, 0.30f, 0f, spatial: 0f, loop: true, recorded: true, music: true);
            Add("core:lunaria_mines_theme", 1, 0.22f, 0f, spatial: 0f, loop: true, recorded: true, music: true);
            Add("core:fist_ring_theme", 1, 0.29f, 0f, spatial: 0f, loop: true, recorded: true, music: true);
            Add("core:hollow_bell", 1, 0.8f, 0f, spatial: 0.8f, cooldown: 0.04f, recorded: true);
            Add("core:boss_theme_hollow_crow", 1, 0.29f, 0f, spatial: 0f, loop: true, recorded: true, music: true);
            Add("core:boss_theme_last_gravekeeper", 1, 0.29f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_noble_master", 1, 0.29f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_twilight_thief", 1, 0.29f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_executioner", 1, 0.28f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_old_digger", 1, 0.27f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_bronze_judge", 1, 0.28f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_frost_matriarch", 1, 0.26f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_frozen_king", 1, 0.26f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_weaver", 1, 0.27f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            Add("core:boss_theme_plague_boar", 1, 0.30f, 0f, spatial: 0f, loop: true,
                recorded: true, music: true);
            // The gate drag and both stair cues use cooldown 1, and the stairs play at spatial 0.
            Add("core:iron_gate_drag", 2, 0.8f, 0.03f, spatial: 0.6f, cooldown: 1f);
            Add("core:stairs_down", 2, 0.6f, 0.04f, spatial: 0f, cooldown: 1f);
            Add("core:stairs_up", 2, 0.6f, 0.04f, spatial: 0f, cooldown: 1f);
            Add("core:ladder_rung", 4, 0.42f, 0.06f, spatial: 1f, maxDistance: 10f,
                cooldown: 0.08f);
            // Cooldown 2 is among the longest in the table.
            Add("core:heavy_grate_rise", 1, 0.95f, 0f, spatial: 0.5f, maxDistance: 40f, cooldown: 2f);
            // theme runs from 1 to the array length inclusive, so with six volumes it registers
            // themes 1 to 6 and reads indices 0 to 5. The ids come from SoundIds.CatacombTheme,
            // and one that matched an earlier id would replace that entry.
            for (int theme = 1; theme <= CatacombThemeVolumes.Length; theme++)
                Add(SoundIds.CatacombTheme(theme), 1, CatacombThemeVolumes[theme - 1],
                    0f, spatial: 0f, cooldown: 0.04f, loop: true, music: true);
            // Ambiences are added after every sound, though RegisterAmbience never looks at
            // Sounds, so the order does not matter to it. Only this entry sets LoopVolume; the
            // others keep whatever AmbienceDefinition starts with. Its call range of 9 to 22 is
            // wider than the forest's 4 to 11.
            AddAmbience(new AmbienceDefinition {
                Id = "core:research_garden",
                DayLoop = "core:forest_day_loop", NightLoop = "core:forest_night_loop",
                DayCall = "core:bird_chirp", NightCall = null, LoopVolume = 0.7f,
                CallMin = 9, CallMax = 22
            });
            // Uses the same loop and call by day and by night. It also sets CallDistanceMin and
            // CallDistanceMax, 4 and 9, which the garden and forest entries leave unset.
            AddAmbience(new AmbienceDefinition {
                Id = "core:research_grotto",
                DayLoop = "core:research_grotto_loop", NightLoop = "core:research_grotto_loop",
                DayCall = "core:research_drip", NightCall = "core:research_drip",
                CallMin = 8, CallMax = 22, CallDistanceMin = 4, CallDistanceMax = 9
            });
            // NightCall is null, as in the garden and graveyard entries, while every catacomb
            // entry names a night call.
            AddAmbience(new AmbienceDefinition {
                Id = "core:forest", DayLoop = "core:forest_day_loop", NightLoop = "core:forest_night_loop",
                DayCall = "core:bird_chirp", NightCall = null, CallMin = 4, CallMax = 11
            });
            AddAmbience(new AmbienceDefinition {
                Id = "core:graveyard", DayLoop = "core:graveyard_loop", NightLoop = "core:graveyard_loop",
                DayCall = "core:crow_caw", NightCall = null, CallMin = 9, CallMax = 20
            });
            // CallMin 1.5 and CallMax 5 are the smallest call range among the ambiences, and the
            // same drip serves both day and night.
            AddAmbience(new AmbienceDefinition {
                Id = "core:catacomb", DayLoop = "core:catacomb_loop", NightLoop = "core:catacomb_loop",
                DayCall = "core:water_drip", NightCall = "core:water_drip", CallMin = 1.5f,
                CallMax = 5, CallDistanceMin = 3, CallDistanceMax = 12
            });
            // Like the tribunal and frozen entries after it, this variant keeps one loop for day
            // and night, uses its own call by day and falls back to core:water_drip at night.
            AddAmbience(new AmbienceDefinition {
                Id = "core:catacomb_corrupt",
                DayLoop = "core:corrupt_loop", NightLoop = "core:corrupt_loop",
                DayCall = "core:corrupt_whisper", NightCall = "core:water_drip",
                CallMin = 4, CallMax = 10, CallDistanceMin = 4, CallDistanceMax = 14
            });
            AddAmbience(new AmbienceDefinition {
                Id = "core:catacomb_tribunal",
                DayLoop = "core:tribunal_loop", NightLoop = "core:tribunal_loop",
                DayCall = "core:tribunal_call", NightCall = "core:water_drip",
                CallMin = 3, CallMax = 8, CallDistanceMin = 6, CallDistanceMax = 18
            });
            AddAmbience(new AmbienceDefinition {
                Id = "core:catacomb_frozen",
                DayLoop = "core:frozen_loop", NightLoop = "core:frozen_loop",
                DayCall = "core:frozen_call", NightCall = "core:water_drip",
                CallMin = 4, CallMax = 10, CallDistanceMin = 6, CallDistanceMax = 20
            });
        }

        /// <summary>Procura uma definição de som pelo id.</summary>
        public static bool TryGet(string id, out SoundDefinition definition)
        {
            // Set first so the out parameter is null on every failing path, including when
            // Normalize rejects the id and && skips the dictionary lookup.
            definition = null;
            string key;
            return Normalize(id, out key) && Sounds.TryGetValue(key, out definition);
        }

        /// <summary>Procura uma definição de ambiente pelo id.</summary>
        public static bool TryGetAmbience(string id, out AmbienceDefinition definition)
        {
            definition = null;
            string key;
            // Goes through the same Normalize step as registration, so a lookup succeeds for any
            // spelling that maps to the stored key.
            return Normalize(id, out key) && Ambiences.TryGetValue(key, out definition);
        }

        /// <summary>Procura uma definição de piso pelo id.</summary>
        public static bool TryGetSurface(string id, out SurfaceDefinition definition)
        {
            definition = null;
            string key;
            // This looks up the surface id, not a footstep id. The footstep sound ids are in the
            // returned definition's Step and Land, or can be built with FootstepSoundId.
            return Normalize(id, out key) && Surfaces.TryGetValue(key, out definition);
        }

        /// <summary>Registra um som. Independe dos clips para conseguir testar.</summary>
        public static void Register(SoundDefinition definition)
        {
            string key;
            // Throws rather than returning false, unlike the TryGet methods. One check covers both
            // a null definition and an id that Normalize rejects.
            if (definition == null || !Normalize(definition.Id, out key))
                throw new ArgumentException("som sem id válido");
            // Changes the caller's object in place. Its Id becomes the normalized key, so it
            // matches the string the dictionary uses.
            definition.Id = key;
            // Only a null or empty Clip is filled in. The default is ContentId.ToShortString of
            // the key with every ':' turned into '_', so the derived clip name never contains a
            // colon.
            if (string.IsNullOrEmpty(definition.Clip))
                definition.Clip = ContentId.ToShortString(key).Replace(':', '_');
            // Overwrites silently, which lets a later Register call replace an entry the
            // constructor made.
            Sounds[key] = definition;
        }

        /// <summary>Registra um ambiente.</summary>
        public static void RegisterAmbience(AmbienceDefinition definition)
        {
            string key;
            if (definition == null || !Normalize(definition.Id, out key))
                throw new ArgumentException("ambiente sem id válido");
            // Unlike Register, this fills in no defaults and does not check that DayLoop,
            // NightLoop, DayCall or NightCall are registered sounds.
            definition.Id = key;
            Ambiences[key] = definition;
        }

        /// <summary>Registra o som de caminhada e pouso de um piso.</summary>
        public static void RegisterSurface(SurfaceDefinition definition)
        {
            string key;
            if (definition == null || !Normalize(definition.Id, out key))
                throw new ArgumentException("piso sem id válido");
            // Step and Land are stored exactly as given. AddSurface builds them with
            // FootstepSoundId, but a direct caller may pass any strings.
            definition.Id = key;
            Surfaces[key] = definition;
        }

        /// <summary>Monta o id do som de passo. Validar aqui evita criar sons sem piso.</summary>
        public static string FootstepSoundId(string surfaceId, bool land = false)
        {
            string key;
            // Throws instead of returning null, so AddSurface cannot go on to register footstep
            // sounds for an id that Normalize rejects.
            if (!Normalize(surfaceId, out key))
                throw new ArgumentException("piso inválido: '" + surfaceId + "'");
            // Splits the normalized key at its first ':' and inserts footstep_ after it. For a key
            // of core:stone, step is core:footstep_stone.
            int separator = key.IndexOf(':');
            string step = key.Substring(0, separator) + ':' + "footstep_" +
                          key.Substring(separator + 1);
            // The land suffix goes after the whole step id, giving core:footstep_stone_land for
            // the same key.
            return land ? step + "_land" : step;
        }

        /// <summary>
        /// Registers a surface's two footstep sounds, then the surface itself. The step gets 8
        /// variants with the given volume and jitter, and the landing gets 2 variants, volume × 1.4
        /// and jitter × 0.6. For core:stone, with 0.34 and 0.05, the landing gets 0.476 and 0.03.
        /// The loudest surface here, 0.40, gives a landing volume of 0.56.
        /// </summary>
        static void AddSurface(string surfaceId, float volume, float jitter = 0.07f)
        {
            // Both ids are computed once and reused for the sound registrations and for the
            // SurfaceDefinition, so the surface names exactly the ids just added.
            string step = FootstepSoundId(surfaceId);
            string land = FootstepSoundId(surfaceId, true);
            Add(step, 8, volume, jitter, spatial: 0.5f, maxDistance: 16f, cooldown: 0.05f);
            Add(land, 2, volume * 1.4f, jitter * 0.6f, spatial: 0.5f, maxDistance: 16f,
                cooldown: 0.04f);
            // Passes the raw surfaceId, which RegisterSurface normalizes again to the same key
            // FootstepSoundId used.
            RegisterSurface(new SurfaceDefinition { Id = surfaceId, Step = step, Land = land });
        }

        /// <summary>
        /// Every sound in the constructor passes through here. Omitted arguments mean spatial 1,
        /// maxDistance 24, cooldown 0.04 and all three flags false. Clip is left unset so Register
        /// derives it from the id.
        /// </summary>
        static void Add(string id, int variants, float volume, float jitter, float spatial = 1f,
                        float maxDistance = 24f, float cooldown = 0.04f, bool loop = false,
                        bool recorded = false, bool music = false)
        {
            Register(new SoundDefinition {
                Id = id, Variants = variants, Volume = volume, PitchJitter = jitter,
                Spatial = spatial, MaxDistance = maxDistance, Cooldown = cooldown,
                Loop = loop, Recorded = recorded, Music = music
            });
        }

        /// <summary>
        /// Kept for symmetry with Add. All validation and normalization happen in RegisterAmbience.
        /// </summary>
        static void AddAmbience(AmbienceDefinition definition)
        {
            RegisterAmbience(definition);
        }

        /// <summary>
        /// The shared gate for every lookup and registration. A null or empty id is rejected, with
        /// key left null, before ContentId is called. Otherwise ContentId.TryNormalize decides the
        /// result and the key, with "core" as its last argument, and the prefix it reports is
        /// discarded.
        /// </summary>
        static bool Normalize(string id, out string key)
        {
            key = null;
            string prefix;
            return !string.IsNullOrEmpty(id) &&
                   ContentId.TryNormalize(id, out key, out prefix, "core");
        }
    }
}
