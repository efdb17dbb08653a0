/*
 * Holds string ids for sound effects, loops, ambience beds and music, each written as "core:"
 * followed by a snake_case key. Because the fields are const, C# copies each value into every
 * caller at compile time, so changing a value needs the calling code rebuilt. Two members build on
 * the constants: CatacombTheme forms per-floor theme ids at runtime, and BossThemes lists a fixed
 * subset of the theme ids.
 */
namespace Assets.Project.Core.Scripts.Audio
{
    public static class SoundIds
    {
        /// <summary>
        /// Contact ids cover only stone, metal and wood, and are separate strings from the eight
        /// SurfaceIds footstep materials. Clang sits beside the stone contact as its own id.
        /// </summary>
        public const string WeaponStoneContact = "core:weapon_stone_contact";
        public const string WeaponMetalContact = "core:weapon_metal_contact";
        public const string WeaponWoodContact = "core:weapon_wood_contact";
        public const string WeaponStoneClang = "core:weapon_stone_clang";
        /// <summary>
        /// A claw-run pair: one step id and one breath id.
        /// </summary>
        public const string ClawRunStep = "core:claw_run_step";
        public const string ClawRunBreath = "core:claw_run_breath";
        /// <summary>
        /// One-off ids for world machinery and the forge; the four Forge* ids differ only in their
        /// last key word.
        /// </summary>
        public const string TowerBell = "core:tower_bell";
        public const string ForgeLoop = "core:forge_loop";
        public const string BridgeChain = "core:bridge_chain";
        public const string WaxPress = "core:wax_press";
        public const string AnvilHammer = "core:anvil_hammer";
        public const string ForgeBellows = "core:forge_bellows";
        public const string ForgeQuench = "core:forge_quench";
        public const string ForgeReinforce = "core:forge_reinforce";
        /// <summary>
        /// ItemBreak stands alone between the forge and bow groups.
        /// </summary>
        public const string ItemBreak = "core:item_break";
        /// <summary>
        /// Ranged and spell ids: a bow draw, a release and a heavy variant, one arrow impact, one
        /// shared SpellCharge, then Cast/Impact pairs for arcane, fire and frost.
        /// </summary>
        public const string BowDraw = "core:bow_draw";
        public const string BowRelease = "core:bow_release";
        public const string BowHeavy = "core:bow_heavy";
        public const string ArrowImpact = "core:arrow_impact";
        public const string SpellCharge = "core:spell_charge";
        public const string ArcaneCast = "core:arcane_cast";
        public const string ArcaneImpact = "core:arcane_impact";
        public const string FireCast = "core:fire_cast";
        public const string FireImpact = "core:fire_impact";
        public const string FrostCast = "core:frost_cast";
        public const string FrostImpact = "core:frost_impact";
        /// <summary>
        /// Melee families mostly follow Swing, SwingHeavy and Hit, and each key is the constant
        /// name in snake_case; for example, KatanaSwingHeavy is "core:katana_swing_heavy". Some
        /// families add extras such as SwingRiposte, Draw or Vortex.
        /// </summary>
        public const string SwordSwing = "core:sword_swing";
        public const string SwordSwingHeavy = "core:sword_swing_heavy";
        public const string SwordSwingRiposte = "core:sword_swing_riposte";
        public const string SwordHit = "core:sword_hit";
        public const string GreatswordSwing = "core:greatsword_swing";
        public const string GreatswordSwingHeavy = "core:greatsword_swing_heavy";
        public const string GreatswordHit = "core:greatsword_hit";
        public const string KatanaSwing = "core:katana_swing";
        public const string KatanaSwingHeavy = "core:katana_swing_heavy";
        public const string KatanaDraw = "core:katana_draw";
        public const string KatanaVortex = "core:katana_vortex";
        public const string KatanaHit = "core:katana_hit";
        public const string RapierSwing = "core:rapier_swing";
        public const string RapierSwingHeavy = "core:rapier_swing_heavy";
        public const string RapierHit = "core:rapier_hit";
        /// <summary>
        /// The Winter family has only Swing and Hit, with no SwingHeavy constant.
        /// </summary>
        public const string WinterSwing = "core:winter_swing";
        public const string WinterHit = "core:winter_hit";
        public const string FoxFangSwing = "core:fox_fang_swing";
        public const string FoxFangSwingHeavy = "core:fox_fang_swing_heavy";
        public const string FoxFangHit = "core:fox_fang_hit";
        /// <summary>
        /// Scythe and Axe both carry a Spin id on top of the core three. Scythe adds Hook and Drag;
        /// Axe adds Cleave, Uproot and Flip.
        /// </summary>
        public const string ScytheSwing = "core:scythe_swing";
        public const string ScytheSwingHeavy = "core:scythe_swing_heavy";
        public const string ScytheSpin = "core:scythe_spin";
        public const string ScytheHit = "core:scythe_hit";
        public const string ScytheHook = "core:scythe_hook";
        public const string ScytheDrag = "core:scythe_drag";
        public const string AxeSwing = "core:axe_swing";
        public const string AxeSwingHeavy = "core:axe_swing_heavy";
        public const string AxeSpin = "core:axe_spin";
        public const string AxeHit = "core:axe_hit";
        public const string AxeCleave = "core:axe_cleave";
        public const string AxeUproot = "core:axe_uproot";
        public const string AxeFlip = "core:axe_flip";
        /// <summary>
        /// Gauntlet has five ids: the core three plus Blast and Rise.
        /// </summary>
        public const string GauntletSwing = "core:gauntlet_swing";
        public const string GauntletSwingHeavy = "core:gauntlet_swing_heavy";
        public const string GauntletHit = "core:gauntlet_hit";
        public const string GauntletBlast = "core:gauntlet_blast";
        public const string GauntletRise = "core:gauntlet_rise";
        /// <summary>
        /// "core:weapon_swap" is a sound id, while CharacterAnimator.WeaponSwapState is the
        /// animator state "WeaponSwap"; the two strings are not interchangeable.
        /// </summary>
        public const string WeaponSwap = "core:weapon_swap";
        public const string ChampionOrb = "core:champion_orb";
        public const string ChampionFlash = "core:champion_flash";
        /// <summary>
        /// The next sets follow the Swing/SwingHeavy/Hit pattern with extras: Crest for the first
        /// set, and Slam and Launch for Maul. Vigil has only Hit and Bloom, and the crow bow has
        /// only a release.
        /// </summary>
        public const string IsoldeSwing = "core:isolde_swing";
        public const string IsoldeSwingHeavy = "core:isolde_swing_heavy";
        public const string IsoldeHit = "core:isolde_hit";
        public const string IsoldeCrest = "core:isolde_crest";
        public const string MaulSwing = "core:maul_swing";
        public const string MaulSwingHeavy = "core:maul_swing_heavy";
        public const string MaulHit = "core:maul_hit";
        public const string MaulSlam = "core:maul_slam";
        public const string MaulLaunch = "core:maul_launch";
        public const string VigilHit = "core:vigil_hit";
        public const string VigilBloom = "core:vigil_bloom";
        public const string CrowBowRelease = "core:crow_bow_release";
        /// <summary>
        /// Wisp and Knell are Cast/Impact pairs, like the elemental spells above.
        /// </summary>
        public const string WispCast = "core:wisp_cast";
        public const string WispImpact = "core:wisp_impact";
        public const string KnellCast = "core:knell_cast";
        public const string KnellImpact = "core:knell_impact";
        /// <summary>
        /// Punch has five ids, adding HitHeavy and HitRiposte. RiposteHit a few lines down is a
        /// different string, "core:riposte_hit".
        /// </summary>
        public const string PunchSwing = "core:punch_swing";
        public const string PunchSwingHeavy = "core:punch_swing_heavy";
        public const string PunchHit = "core:punch_hit";
        public const string PunchHitHeavy = "core:punch_hit_heavy";
        public const string PunchHitRiposte = "core:punch_hit_riposte";
        /// <summary>
        /// General combat cues tied to no weapon; DummyHit and TargetBullseye are separate ids for
        /// two kinds of target.
        /// </summary>
        public const string ChargeReady = "core:charge_ready";
        public const string GroundSlam = "core:ground_slam";
        public const string RiposteHit = "core:riposte_hit";
        public const string DummyHit = "core:dummy_hit";
        public const string TargetBullseye = "core:target_bullseye";
        /// <summary>
        /// Roll is the sound "core:roll", distinct from CharacterAnimator.RollState "Roll". Water
        /// movement has three ids: step, splash and stroke.
        /// </summary>
        public const string Roll = "core:roll";
        public const string WaterStep = "core:water_step";
        public const string WaterSplash = "core:water_splash";
        public const string SwimStroke = "core:swim_stroke";
        /// <summary>
        /// Player ids: PlayerDeath and DeathSting are two separate keys, as are PlayerHurt and
        /// Heartbeat.
        /// </summary>
        public const string PlayerHurt = "core:player_hurt";
        public const string Heartbeat = "core:heartbeat";
        public const string PlayerDeath = "core:player_death";
        public const string DeathSting = "core:death_sting";
        public const string PlayerRevive = "core:player_revive";
        public const string PlayerTwirl = "core:player_twirl";
        public const string PlayerDizzy = "core:player_dizzy";
        public const string PlayerBite = "core:player_bite";
        public const string PlayerSit = "core:player_sit";
        /// <summary>
        /// Village and household ids, each a single key.
        /// </summary>
        public const string PotBubble = "core:pot_bubble";
        public const string FoliageRustle = "core:foliage_rustle";
        public const string WoodChop = "core:wood_chop";
        public const string BroomSweep = "core:broom_sweep";
        public const string VillagerSnore = "core:villager_snore";
        public const string ChickenCluck = "core:chicken_cluck";
        public const string FeedScatter = "core:feed_scatter";
        public const string VillagerChat = "core:villager_chat";
        /// <summary>
        /// House door ids are separate from DoorOpen further down: "core:house_door_open" and
        /// "core:door_open" are different keys, and only the house door has a close id.
        /// </summary>
        public const string HouseDoorOpen = "core:house_door_open";
        public const string HouseDoorClose = "core:house_door_close";
        /// <summary>
        /// Defense ids: raise, block, two parry grades, a perfect dodge, a guard break and a
        /// counter hit.
        /// </summary>
        public const string ShieldRaise = "core:shield_raise";
        public const string ShieldBlock = "core:shield_block";
        public const string ParryPartial = "core:parry_partial";
        public const string ParryPerfect = "core:parry_perfect";
        public const string PerfectDodge = "core:perfect_dodge";
        public const string GuardBreak = "core:guard_break";
        public const string CounterHit = "core:counter_hit";
        /// <summary>
        /// Two enemy ids whose keys name no creature.
        /// </summary>
        public const string EnemySwing = "core:enemy_swing";
        public const string EnemyStagger = "core:enemy_stagger";
        /// <summary>
        /// Creature sets mostly follow Alert, Attack, Hurt and Death under one key prefix. Extras
        /// sit beside them: Chat for the goblin and the thief, Emerge for the skeleton, and a
        /// Warning id for the weaver, boar, judge and frozen king. The goblin ids are split around
        /// the thief set but keep the core:goblin_ prefix.
        /// </summary>
        public const string GoblinAlert = "core:goblin_alert";
        public const string GoblinChat = "core:goblin_chat";
        /// <summary>
        /// NpcChat carries no creature in its key.
        /// </summary>
        public const string NpcChat = "core:npc_chat";
        public const string TwilightThiefChat = "core:twilight_thief_chat";
        public const string TwilightThiefAlert = "core:twilight_thief_alert";
        public const string TwilightThiefAttack = "core:twilight_thief_attack";
        public const string TwilightThiefHurt = "core:twilight_thief_hurt";
        public const string TwilightThiefDeath = "core:twilight_thief_death";
        public const string GoblinAttack = "core:goblin_attack";
        public const string GoblinHurt = "core:goblin_hurt";
        public const string GoblinDeath = "core:goblin_death";
        public const string SkeletonAlert = "core:skeleton_alert";
        public const string SkeletonAttack = "core:skeleton_attack";
        public const string SkeletonHurt = "core:skeleton_hurt";
        public const string SkeletonDeath = "core:skeleton_death";
        public const string SkeletonEmerge = "core:skeleton_emerge";
        /// <summary>
        /// Gravekeeper has gather, rise and descend ids, but no alert, attack, hurt or death set.
        /// </summary>
        public const string GravekeeperGather = "core:gravekeeper_gather";
        public const string GravekeeperRise = "core:gravekeeper_rise";
        public const string GravekeeperDescend = "core:gravekeeper_descend";
        public const string GhoulAlert = "core:ghoul_alert";
        public const string GhoulAttack = "core:ghoul_attack";
        public const string GhoulHurt = "core:ghoul_hurt";
        public const string GhoulDeath = "core:ghoul_death";
        public const string ExecutionerAlert = "core:executioner_alert";
        public const string ExecutionerAttack = "core:executioner_attack";
        public const string ExecutionerHurt = "core:executioner_hurt";
        public const string ExecutionerDeath = "core:executioner_death";
        public const string PlagueRatAlert = "core:plague_rat_alert";
        public const string PlagueRatAttack = "core:plague_rat_attack";
        public const string PlagueRatHurt = "core:plague_rat_hurt";
        public const string PlagueRatDeath = "core:plague_rat_death";
        public const string SpiderAlert = "core:spider_alert";
        public const string SpiderAttack = "core:spider_attack";
        public const string SpiderHurt = "core:spider_hurt";
        public const string SpiderDeath = "core:spider_death";
        public const string FungalAlert = "core:fungal_alert";
        public const string FungalAttack = "core:fungal_attack";
        public const string FungalHurt = "core:fungal_hurt";
        public const string FungalDeath = "core:fungal_death";
        public const string WeaverAlert = "core:weaver_alert";
        public const string WeaverAttack = "core:weaver_attack";
        public const string WeaverHurt = "core:weaver_hurt";
        public const string WeaverDeath = "core:weaver_death";
        public const string WeaverPounceWarning = "core:weaver_pounce_warning";
        public const string BoarAlert = "core:boar_alert";
        public const string BoarAttack = "core:boar_attack";
        public const string BoarHurt = "core:boar_hurt";
        public const string BoarDeath = "core:boar_death";
        public const string BoarChargeWarning = "core:boar_charge_warning";
        /// <summary>
        /// UnblockableWarning names no creature, unlike the per-creature warnings around it.
        /// </summary>
        public const string UnblockableWarning = "core:unblockable_warning";
        public const string PenitentAlert = "core:penitent_alert";
        public const string PenitentAttack = "core:penitent_attack";
        public const string PenitentHurt = "core:penitent_hurt";
        public const string PenitentDeath = "core:penitent_death";
        /// <summary>
        /// CenserSwing has its own key, without the penitent prefix.
        /// </summary>
        public const string CenserSwing = "core:censer_swing";
        public const string ToadAlert = "core:toad_alert";
        public const string ToadAttack = "core:toad_attack";
        public const string ToadHurt = "core:toad_hurt";
        public const string ToadDeath = "core:toad_death";
        public const string JudgeAlert = "core:judge_alert";
        public const string JudgeAttack = "core:judge_attack";
        public const string JudgeHurt = "core:judge_hurt";
        public const string JudgeDeath = "core:judge_death";
        public const string JudgeSentenceWarning = "core:judge_sentence_warning";
        public const string RevenantAlert = "core:revenant_alert";
        public const string RevenantAttack = "core:revenant_attack";
        public const string RevenantHurt = "core:revenant_hurt";
        public const string RevenantDeath = "core:revenant_death";
        public const string FrostWolfAlert = "core:frost_wolf_alert";
        public const string FrostWolfAttack = "core:frost_wolf_attack";
        public const string FrostWolfHurt = "core:frost_wolf_hurt";
        public const string FrostWolfDeath = "core:frost_wolf_death";
        /// <summary>
        /// The matriarch set has only Howl, Hurt and Death; there is no alert or attack id for it.
        /// </summary>
        public const string MatriarchHowl = "core:matriarch_howl";
        public const string MatriarchHurt = "core:matriarch_hurt";
        public const string MatriarchDeath = "core:matriarch_death";
        public const string FrozenKingAlert = "core:frozen_king_alert";
        public const string FrozenKingAttack = "core:frozen_king_attack";
        public const string FrozenKingHurt = "core:frozen_king_hurt";
        public const string FrozenKingDeath = "core:frozen_king_death";
        public const string FrozenKingOathWarning = "core:frozen_king_oath_warning";
        /// <summary>
        /// IceBurst and the Boss* ids name no boss in their key, so by key they belong to no single
        /// boss.
        /// </summary>
        public const string IceBurst = "core:ice_burst";
        public const string BossCharge = "core:boss_charge";
        public const string BossSlam = "core:boss_slam";
        public const string BossShockwave = "core:boss_shockwave";
        public const string BossEruptionWarn = "core:boss_eruption_warn";
        public const string BossEruption = "core:boss_eruption";
        public const string BossSeal = "core:boss_seal";
        public const string BossPillar = "core:boss_pillar";
        public const string BossFlames = "core:boss_flames";
        public const string BossVenomSplash = "core:boss_venom_splash";
        public const string BossSpit = "core:boss_spit";
        public const string BossCrescent = "core:boss_crescent";
        public const string BossOrb = "core:boss_orb";
        public const string BossProjectileHit = "core:boss_projectile_hit";
        public const string BossFury = "core:boss_fury";
        /// <summary>
        /// Loot, chest, door and world-event ids.
        /// </summary>
        public const string LootDrop = "core:loot_drop";
        public const string LootOpen = "core:loot_open";
        public const string ChestOpen = "core:chest_open";
        public const string DoorOpen = "core:door_open";
        public const string GateRaise = "core:gate_raise";
        public const string CartRolling = "core:cart_rolling";
        public const string PortcullisDrop = "core:portcullis_drop";
        public const string StoryBlast = "core:story_blast";
        public const string TunnelCollapse = "core:tunnel_collapse";
        public const string BombFuse = "core:bomb_fuse";
        public const string CratesScrape = "core:crates_scrape";
        /// <summary>
        /// Small reward and progression cues, each a single key.
        /// </summary>
        public const string SheepBleat = "core:sheep_bleat";
        public const string Pickup = "core:pickup";
        public const string Coins = "core:coins";
        public const string PotionDrink = "core:potion_drink";
        public const string LevelUp = "core:level_up";
        public const string ShopBell = "core:shop_bell";
        /// <summary>
        /// Lever and puzzle ids; LeverPull and LeverReset are a pair.
        /// </summary>
        public const string LeverPull = "core:lever_pull";
        public const string LeverReset = "core:lever_reset";
        public const string SealRelease = "core:seal_release";
        public const string PuzzleSolved = "core:puzzle_solved";
        public const string WebTear = "core:web_tear";
        /// <summary>
        /// Spike ids are three stages, in key order: arm, out, in.
        /// </summary>
        public const string SpikeArm = "core:spike_arm";
        public const string SpikeOut = "core:spike_out";
        public const string SpikeIn = "core:spike_in";
        /// <summary>
        /// Trap ids: the fire trap has warn and burst plus a separate jet loop, and the poison vent
        /// has hiss and loop, with VentCapped as its own id. Block push/thud/reset and plate
        /// down/up pairs follow.
        /// </summary>
        public const string FireTrapWarn = "core:fire_trap_warn";
        public const string FireTrapBurst = "core:fire_trap_burst";
        public const string FireJetLoop = "core:fire_jet_loop";
        public const string PoisonVentHiss = "core:poison_vent_hiss";
        public const string PoisonVentLoop = "core:poison_vent_loop";
        public const string VentCapped = "core:vent_capped";
        public const string BladeSwing = "core:blade_swing";
        public const string BlockPush = "core:block_push";
        public const string BlockThud = "core:block_thud";
        public const string BlockReset = "core:block_reset";
        public const string PlateDown = "core:plate_down";
        public const string PlateUp = "core:plate_up";
        public const string GateSlam = "core:gate_slam";
        public const string BrazierIgnite = "core:brazier_ignite";
        public const string TrialComplete = "core:trial_complete";
        /// <summary>
        /// Frost-area counterparts: vent hiss and loop, ice slide, a timed lever tick and a hearth
        /// ignite.
        /// </summary>
        public const string FrostVentHiss = "core:frost_vent_hiss";
        public const string FrostVentLoop = "core:frost_vent_loop";
        public const string IceSlide = "core:ice_slide";
        public const string TimedLeverTick = "core:timed_lever_tick";
        public const string RoyalHearthIgnite = "core:royal_hearth_ignite";
        /// <summary>
        /// Status effects come as triplets: Inflicted, a middle cue (Shiver for frost, Cough for
        /// poison) and Cure.
        /// </summary>
        public const string FrostInflicted = "core:frost_inflicted";
        public const string FrostShiver = "core:frost_shiver";
        public const string FrostCure = "core:frost_cure";
        public const string PoisonInflicted = "core:poison_inflicted";
        public const string PoisonCough = "core:poison_cough";
        public const string PoisonCure = "core:poison_cure";
        public const string ScrollRead = "core:scroll_read";
        /// <summary>
        /// Portal has four ids: open, close, enter and loop.
        /// </summary>
        public const string PortalOpen = "core:portal_open";
        public const string PortalClose = "core:portal_close";
        public const string PortalEnter = "core:portal_enter";
        public const string PortalLoop = "core:portal_loop";
        /// <summary>
        /// A named companion set of six ids. The general Pet* ids that follow include several
        /// ability pairs, such as RiverSlide/RiverSplash, QuillSpin/QuillBurst,
        /// FairyRibbon/FairyBurst, PhantomPounce/PhantomBite and RuneCircle/RuneBurst.
        /// </summary>
        public const string LolaHappy = "core:lola_happy";
        public const string LolaBark = "core:lola_bark";
        public const string LolaHurt = "core:lola_hurt";
        public const string LolaWhimper = "core:lola_whimper";
        public const string LolaSnore = "core:lola_snore";
        public const string LolaBell = "core:lola_bell";
        public const string PetHappy = "core:pet_happy";
        public const string PetBite = "core:pet_bite";
        public const string PetHurt = "core:pet_hurt";
        public const string PetFaint = "core:pet_faint";
        public const string PetRevive = "core:pet_revive";
        public const string PetPoof = "core:pet_poof";
        public const string PetSplash = "core:pet_splash";
        public const string PetAdopt = "core:pet_adopt";
        public const string PetWhimper = "core:pet_whimper";
        public const string PetWhoosh = "core:pet_whoosh";
        public const string PetSpell = "core:pet_spell";
        public const string PetSpellHit = "core:pet_spell_hit";
        public const string PetRiverSlide = "core:pet_river_slide";
        public const string PetRiverSplash = "core:pet_river_splash";
        public const string PetQuillSpin = "core:pet_quill_spin";
        public const string PetQuillBurst = "core:pet_quill_burst";
        public const string PetEmberBreath = "core:pet_ember_breath";
        public const string PetFairyRibbon = "core:pet_fairy_ribbon";
        public const string PetFairyBurst = "core:pet_fairy_burst";
        public const string PetPhantomPounce = "core:pet_phantom_pounce";
        public const string PetPhantomBite = "core:pet_phantom_bite";
        public const string PetAncestralQuake = "core:pet_ancestral_quake";
        public const string PetWhirlwind = "core:pet_whirlwind";
        public const string PetRuneCircle = "core:pet_rune_circle";
        public const string PetRuneBurst = "core:pet_rune_burst";
        /// <summary>
        /// Environment loop ids; each value is the constant name in snake_case, so ForestDayLoop is
        /// "core:forest_day_loop".
        /// </summary>
        public const string FireLoop = "core:fire_loop";
        public const string RiverLoop = "core:river_loop";
        public const string WaterWheelLoop = "core:water_wheel_loop";
        public const string MillGearsLoop = "core:mill_gears_loop";
        public const string ForestDayLoop = "core:forest_day_loop";
        public const string ForestNightLoop = "core:forest_night_loop";
        public const string GraveyardLoop = "core:graveyard_loop";
        public const string CatacombLoop = "core:catacomb_loop";
        /// <summary>
        /// Single-shot creature and environment cues.
        /// </summary>
        public const string BirdChirp = "core:bird_chirp";
        public const string OwlHoot = "core:owl_hoot";
        public const string CrowCaw = "core:crow_caw";
        public const string HollowWingBeat = "core:hollow_wing_beat";
        public const string HollowVeil = "core:hollow_veil";
        public const string WaterDrip = "core:water_drip";
        /// <summary>
        /// Corrupt, tribunal and frozen each have a loop id and a second id.
        /// </summary>
        public const string RotWellLoop = "core:rot_well_loop";
        public const string CorruptLoop = "core:corrupt_loop";
        public const string CorruptWhisper = "core:corrupt_whisper";
        public const string TribunalLoop = "core:tribunal_loop";
        public const string TribunalCall = "core:tribunal_call";
        public const string FrozenLoop = "core:frozen_loop";
        public const string FrozenCall = "core:frozen_call";
        /// <summary>
        /// Rain comes as light, heavy and roof loop ids, plus thunder and drip.
        /// </summary>
        public const string RainLightLoop = "core:rain_light_loop";
        public const string RainHeavyLoop = "core:rain_heavy_loop";
        public const string RainRoofLoop = "core:rain_roof_loop";
        public const string Thunder = "core:thunder";
        public const string RainDrip = "core:rain_drip";
        /// <summary>
        /// Research-area ids. The two Ambience constants drop the word ambience from the key,
        /// giving "core:research_garden" and "core:research_grotto", which are separate from
        /// "core:research_grotto_loop".
        /// </summary>
        public const string ResearchDrip = "core:research_drip";
        public const string ResearchGrottoLoop = "core:research_grotto_loop";
        public const string ResearchGardenAmbience = "core:research_garden";
        public const string ResearchGrottoAmbience = "core:research_grotto";
        /// <summary>
        /// Wet-ground step ids, then fire hiss/relight and umbrella open/close pairs.
        /// </summary>
        public const string PuddleStep = "core:puddle_step";
        public const string PuddleLand = "core:puddle_land";
        public const string WetStep = "core:wet_step";
        public const string FireHiss = "core:fire_hiss";
        public const string FireRelight = "core:fire_relight";
        public const string UmbrellaOpen = "core:umbrella_open";
        public const string UmbrellaClose = "core:umbrella_close";
        /// <summary>
        /// These Ambience constants break the snake_case rule: their keys omit the word ambience,
        /// and the corrupt, tribunal and frozen ones sit under catacomb_, so CorruptAmbience is
        /// "core:catacomb_corrupt".
        /// </summary>
        public const string ForestAmbience = "core:forest";
        public const string GraveyardAmbience = "core:graveyard";
        public const string CatacombAmbience = "core:catacomb";
        public const string CorruptAmbience = "core:catacomb_corrupt";
        public const string TribunalAmbience = "core:catacomb_tribunal";
        public const string FrozenAmbience = "core:catacomb_frozen";
        /// <summary>
        /// Interface ids: hover, click, back, open, close, slider, error and start are separate
        /// keys, and item pick and drop are a pair.
        /// </summary>
        public const string UiHover = "core:ui_hover";
        public const string UiClick = "core:ui_click";
        public const string UiBack = "core:ui_back";
        public const string UiOpen = "core:ui_open";
        public const string UiClose = "core:ui_close";
        public const string UiSlider = "core:ui_slider";
        public const string UiError = "core:ui_error";
        public const string UiItemPick = "core:ui_item_pick";
        public const string UiItemDrop = "core:ui_item_drop";
        public const string UiStart = "core:ui_start";
        /// <summary>
        /// Music theme ids. Non-boss themes use the name_theme key form, and FinalBossTheme is
        /// "core:final_boss_theme". The other boss themes use boss_theme_ plus the boss name, and
        /// GravekeeperTheme is "core:boss_theme_last_gravekeeper", with a word the constant name
        /// lacks.
        /// </summary>
        public const string MenuTheme = "core:menu_theme";
        public const string ValedouroTheme = "core:valedouro_theme";
        public const string ResearchTheme = "core:research_theme";
        public const string FinalBossTheme = "core:final_boss_theme";
        public const string IronMarchTheme = "core:iron_march_theme";
        public const string RaizfundaTheme = "core:raizfunda_theme";
        public const string LunariaMinesTheme = "core:lunaria_mines_theme";
        public const string FistRingTheme = "core:fist_ring_theme";
        public const string GravekeeperTheme = "core:boss_theme_last_gravekeeper";
        public const string TwilightThiefTheme = "core:boss_theme_twilight_thief";
        public const string ExecutionerTheme = "core:boss_theme_executioner";
        public const string OldDiggerTheme = "core:boss_theme_old_digger";
        public const string BronzeJudgeTheme = "core:boss_theme_bronze_judge";
        public const string FrostMatriarchTheme = "core:boss_theme_frost_matriarch";
        public const string FrozenKingTheme = "core:boss_theme_frozen_king";
        public const string WeaverTheme = "core:boss_theme_weaver";
        public const string PlagueBoarTheme = "core:boss_theme_plague_boar";
        /// <summary>
        /// Traversal ids for gates, stairs, grates and ladders.
        /// </summary>
        public const string IronGateDrag = "core:iron_gate_drag";
        public const string StairsDown = "core:stairs_down";
        public const string StairsUp = "core:stairs_up";
        public const string HeavyGrateRise = "core:heavy_grate_rise";
        public const string LadderRung = "core:ladder_rung";
        /// <summary>
        /// Research gathering and puzzle ids, each a single key.
        /// </summary>
        public const string GatherHerbs = "core:gather_herbs";
        public const string GatherResin = "core:gather_resin";
        public const string GatherDew = "core:gather_dew";
        public const string MicaTurn = "core:mica_turn";
        public const string InkBrew = "core:ink_brew";
        public const string RitualCircle = "core:ritual_circle";
        public const string PassageOpen = "core:passage_open";
        public const string BeamHum = "core:beam_hum";
        public const string StaffCollarFit = "core:staff_collar_fit";
        public const string GlassLit = "core:glass_lit";
        public const string ResearchRootPull = "core:research_root_pull";
        public const string ResearchCrystalSlide = "core:research_crystal_slide";
        public const string ResearchResinCrack = "core:research_resin_crack";
        public const string ResearchFocusRing = "core:research_focus_ring";
        /// <summary>
        /// NobleMasterTheme uses the boss_theme_ key form but is not in BossThemes. The Noble* ids
        /// after it share its noble prefix.
        /// </summary>
        public const string NobleMasterTheme = "core:boss_theme_noble_master";
        public const string NobleMeasure = "core:noble_measure";
        public const string NoblePoint = "core:noble_point";
        public const string NobleInvitation = "core:noble_invitation";
        public const string NobleLunge = "core:noble_lunge";
        public const string NobleThrust = "core:noble_thrust";
        public const string NobleSalute = "core:noble_salute";

        /// <summary>
        /// Builds a per-floor theme id at runtime, so no constant exists for it: floor 3 gives
        /// "core:catacomb_theme_3", while 0 or any negative floor returns null, which callers must
        /// handle. No upper bound is checked.
        /// </summary>
        public static string CatacombTheme(int floor)
        {
            return floor <= 0 ? null : $"core:catacomb_theme_{floor}";
        }

        /// <summary>
        /// Lists nine theme ids: GravekeeperTheme and NobleMasterTheme are not in it, while
        /// FinalBossTheme is. Adding a boss theme constant above does not add it here. Static
        /// readonly fixes the array reference, not its elements.
        /// </summary>
        public static readonly string[] BossThemes =
        {
            ExecutionerTheme, OldDiggerTheme, BronzeJudgeTheme, FrostMatriarchTheme,
            FrozenKingTheme, WeaverTheme, PlagueBoarTheme, FinalBossTheme, TwilightThiefTheme
        };
    }
}
