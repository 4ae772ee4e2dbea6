/*
 * Builds custom character cosmetics in code and registers them with the game's cosmetic system
 * through REPOLib. Each Definition row (from this table and from MascotCosmetics) becomes a hidden
 * template GameObject, a network prefab and a CosmeticAsset. These are gated by one config toggle
 * per set. A Harmony postfix on MetaManager.Awake triggers the work. Register runs at most once
 * per process, guarded by a static flag. All templates hang under one inactive, persistent root,
 * so they survive scene loads and never act as live objects.
 */
using System.Collections.Generic;
using HarmonyLib;
using IncreaseHardMod.Upgrades;
using IncreaseHardMod.Valuables;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace IncreaseHardMod.Cosmetics;

internal static class WingCosmetics
{
    /// <summary>
    /// One immutable row of the cosmetic catalogue. The constructor defaults describe the wing
    /// items: a Rare, non-tintable Body Top in the "wings" set, so only key and title need giving.
    /// </summary>
    internal readonly struct Definition
    {
        /// <summary>
        /// Short id that drives everything per item: the model lookup in WingCosmeticVisual, the
        /// crown pivot lookup, the asset id suffix, the icon file name and the CostumeChannels
        /// lookup. Keys should stay unique, since each one yields a distinct asset id.
        /// </summary>
        public readonly string Key;
        /// <summary>
        /// Display name, also used in the prefab name and in log messages.
        /// </summary>
        public readonly string Title;
        /// <summary>
        /// Human-readable slot label. In this code it only feeds the prefab name and the log line;
        /// the game slot itself comes from Type.
        /// </summary>
        public readonly string Slot;
        /// <summary>
        /// Game slot the cosmetic occupies. It is copied onto the Cosmetic component, the visual
        /// and the asset, and a value of Hat also adds a crown anchor.
        /// </summary>
        public readonly SemiFunc.CosmeticType Type;
        public readonly SemiFunc.Rarity Rarity;
        /// <summary>
        /// Base tint flag. RegisterOne still makes the asset tintable when CostumeChannels reports
        /// any channels for the key.
        /// </summary>
        public readonly bool Tintable;
        /// <summary>
        /// Group name that picks which config toggle enables the item in Register. Any value not in
        /// its switch, including "wings", falls back to the wing toggle.
        /// </summary>
        public readonly string Set;

        /// <summary>
        /// Optional parameters follow the order type, slot, rarity, tintable, set. The rows below
        /// pass them positionally, so reordering them would silently swap values.
        /// </summary>
        public Definition(string key, string title,
            SemiFunc.CosmeticType type = SemiFunc.CosmeticType.BodyTop,
            string slot = "Body Top",
            SemiFunc.Rarity rarity = SemiFunc.Rarity.Rare,
            bool tintable = false,
            string set = "wings")
        {
            Key = key;
            Title = title;
            Type = type;
            Slot = slot;
            Rarity = rarity;
            Tintable = tintable;
            Set = set;
        }
    }

    /// <summary>
    /// Catalogue of this mod's own cosmetics. The first three rows rely on the constructor defaults
    /// apart from tintable; every other row spells out its slot, rarity, tint flag and set. Slot
    /// must agree with Type, because the two are never cross-checked.
    /// </summary>
    internal static readonly Definition[] Definitions =
    {
        new("wings_astral", "Astral Night Wings", tintable: true),
        new("wings_solar", "Solar Seraph Wings", tintable: true),
        new("wings_prism", "Prism Chime Wings", tintable: true),
        new("shark_hood", "Plush Shark Hood", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Rare, true, "shark"),
        new("shark_phones", "Plush Shark Headphones", SemiFunc.CosmeticType.Ears, "Ears", SemiFunc.Rarity.Uncommon, true, "shark"),
        new("shark_suit", "Plush Shark Suit", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "shark"),
        new("shark_tail", "Plush Shark Tail", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "shark"),
        new("shark_fin_r", "Plush Shark Fin Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "shark"),
        new("shark_fin_l", "Plush Shark Fin Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "shark"),
        new("starlight_bodice", "Starlight Bodice", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "starlight"),
        new("starlight_skirt", "Starlight Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Epic, true, "starlight"),
        new("starlight_sleeve_r", "Starlight Lace Sleeve Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "starlight"),
        new("starlight_sleeve_l", "Starlight Lace Sleeve Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "starlight"),
        new("starlight_boot_r", "Starlight Boot Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "starlight"),
        new("starlight_boot_l", "Starlight Boot Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "starlight"),
        new("starlight_earrings", "Starlight Earrings", SemiFunc.CosmeticType.Ears, "Ears", SemiFunc.Rarity.Uncommon, true, "starlight"),
        new("legate_cuirass", "Legate Cuirass", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "legate"),
        new("legate_cuirass_cape", "Legate Cuirass and Cape", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Epic, true, "legate"),
        new("legate_skirt", "Legate War Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "legate"),
        new("legate_bracer_r", "Legate Bracer Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "legate"),
        new("legate_bracer_l", "Legate Bracer Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "legate"),
        new("fairy_top", "Petal Fairy Top", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Uncommon, true, "fairy"),
        new("fairy_hair", "Petal Fairy Hair", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Uncommon, true, "fairy"),
        new("fairy_top_wings", "Petal Fairy Top and Wings", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Epic, true, "fairy"),
        new("fairy_skirt", "Petal Fairy Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "fairy"),
        new("fairy_sleeve_r", "Petal Fairy Sleeve Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "fairy"),
        new("fairy_sleeve_l", "Petal Fairy Sleeve Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "fairy"),
        new("fairy_leg_r", "Petal Fairy Stocking Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "fairy"),
        new("fairy_leg_l", "Petal Fairy Stocking Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "fairy"),
        new("gilded_hood", "Gilded Shadow Hood", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Rare, true, "gilded"),
        new("gilded_top", "Gilded Shadow Corset and Coat", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "gilded"),
        new("gilded_skirt", "Gilded Shadow Veil Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Epic, true, "gilded"),
        new("gilded_sleeve_r", "Gilded Shadow Sleeve Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "gilded"),
        new("gilded_sleeve_l", "Gilded Shadow Sleeve Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "gilded"),
        new("gilded_leg_r", "Gilded Shadow Stocking Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "gilded"),
        new("gilded_leg_l", "Gilded Shadow Stocking Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "gilded"),
        new("seer_hood", "Horned Seer Hood", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Rare, true, "seer"),
        new("seer_robe", "Horned Seer Robe", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "seer"),
        new("seer_skirt", "Horned Seer Robe Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Epic, true, "seer"),
        new("seer_sleeve_r", "Horned Seer Sleeve Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "seer"),
        new("seer_sleeve_l", "Horned Seer Sleeve Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "seer"),
        new("jester_hat", "Card Jester Hat", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Rare, true, "jester"),
        new("jester_mask", "Card Jester Mask", SemiFunc.CosmeticType.FaceTop, "Face Top", SemiFunc.Rarity.Uncommon, true, "jester"),
        new("jester_doublet", "Card Jester Doublet", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "jester"),
        new("jester_trousers", "Card Jester Breeches", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "jester"),
        new("jester_leg_r", "Card Jester Trouser Leg Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "jester"),
        new("jester_leg_l", "Card Jester Trouser Leg Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "jester"),
        new("jester_sleeve_r", "Card Jester Sleeve Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "jester"),
        new("jester_sleeve_l", "Card Jester Sleeve Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "jester"),
        new("bride_veil", "Ghost Bride Veil", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Rare, true, "bride"),
        new("bride_corset", "Ghost Bride Corset", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "bride"),
        new("bride_skirt", "Ghost Bride Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Epic, true, "bride"),
        new("bride_glove_r", "Ghost Bride Glove Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "bride"),
        new("bride_glove_l", "Ghost Bride Glove Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "bride"),
        new("bride_leg_r", "Ghost Bride Bone Leg Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "bride"),
        new("bride_leg_l", "Ghost Bride Leg Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "bride"),
        new("bride_face", "Ghost Bride Face", SemiFunc.CosmeticType.FaceTop, "Face Top", SemiFunc.Rarity.Rare, false, "bride"),
        new("bride_lips", "Ghost Bride Lips", SemiFunc.CosmeticType.FaceBottom, "Face Bottom", SemiFunc.Rarity.Uncommon, false, "bride"),
        new("bride_neck", "Ghost Bride Jaw", SemiFunc.CosmeticType.HeadBottom, "Head Bottom", SemiFunc.Rarity.Uncommon, false, "bride"),
        new("angel_veil", "Stone Angel Veil", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Rare, true, "angel"),
        new("angel_robe", "Stone Angel Robe", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Uncommon, true, "angel"),
        new("angel_robe_wings", "Stone Angel Robe and Wings", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Epic, true, "angel"),
        new("angel_skirt", "Stone Angel Robe Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "angel"),
        new("angel_sleeve_r", "Stone Angel Sleeve Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "angel"),
        new("angel_sleeve_l", "Stone Angel Sleeve Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "angel"),
        new("mermaid_crown", "Pearl Mermaid Shell Crown", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Rare, true, "mermaid"),
        new("mermaid_top", "Pearl Mermaid Shell Top", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "mermaid"),
        new("mermaid_skirt", "Pearl Mermaid Scale Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Epic, true, "mermaid"),
        new("mermaid_sleeve_r", "Pearl Mermaid Fin Cuff Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "mermaid"),
        new("mermaid_sleeve_l", "Pearl Mermaid Fin Cuff Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "mermaid"),
        new("mermaid_boot_r", "Pearl Mermaid Shell Boot Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "mermaid"),
        new("mermaid_boot_l", "Pearl Mermaid Shell Boot Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "mermaid"),
        new("druid_hood", "Grove Druid Antler Hood", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Epic, true, "druid"),
        new("druid_robe", "Grove Druid Leaf Mantle Robe", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "druid"),
        new("druid_skirt", "Grove Druid Leaf Skirt", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "druid"),
        new("druid_glove_r", "Grove Druid Bark Bracer Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "druid"),
        new("druid_glove_l", "Grove Druid Bark Bracer Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "druid"),
        new("druid_boot_r", "Grove Druid Root Boot Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "druid"),
        new("druid_boot_l", "Grove Druid Root Boot Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "druid"),
        new("vampire_hair", "Night Count Swept Hair", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Rare, true, "vampire"),
        new("vampire_coat", "Night Count Coat and Cape", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Epic, true, "vampire"),
        new("vampire_breeches", "Night Count Striped Breeches", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "vampire"),
        new("vampire_sleeve_r", "Night Count Ruffled Sleeve Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "vampire"),
        new("vampire_sleeve_l", "Night Count Ruffled Sleeve Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "vampire"),
        new("vampire_boot_r", "Night Count Buckled Boot Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "vampire"),
        new("vampire_boot_l", "Night Count Buckled Boot Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "vampire"),
        new("diver_helmet", "Deep Diver Brass Helmet", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Epic, true, "diver"),
        new("diver_suit", "Deep Diver Suit and Air Tank", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "diver"),
        new("diver_breeches", "Deep Diver Breeches and Lantern", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "diver"),
        new("diver_glove_r", "Deep Diver Sealed Glove Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "diver"),
        new("diver_glove_l", "Deep Diver Sealed Glove Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "diver"),
        new("diver_boot_r", "Deep Diver Weighted Boot Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "diver"),
        new("diver_boot_l", "Deep Diver Weighted Boot Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "diver"),
        new("clockwork_hat", "Clockwork Toy Inventor Top Hat", SemiFunc.CosmeticType.Hat, "Hat", SemiFunc.Rarity.Epic, true, "clockwork"),
        new("clockwork_coat", "Clockwork Toy Uniform and Wind-up Key", SemiFunc.CosmeticType.BodyTop, "Body Top", SemiFunc.Rarity.Rare, true, "clockwork"),
        new("clockwork_breeches", "Clockwork Toy Breeches and Coat Tails", SemiFunc.CosmeticType.BodyBottom, "Body Bottom", SemiFunc.Rarity.Rare, true, "clockwork"),
        new("clockwork_sleeve_r", "Clockwork Toy Banded Sleeve Right", SemiFunc.CosmeticType.ArmRight, "Arm Right", SemiFunc.Rarity.Uncommon, true, "clockwork"),
        new("clockwork_sleeve_l", "Clockwork Toy Banded Sleeve Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left", SemiFunc.Rarity.Uncommon, true, "clockwork"),
        new("clockwork_boot_r", "Clockwork Toy Piston Boot Right", SemiFunc.CosmeticType.LegRight, "Leg Right", SemiFunc.Rarity.Uncommon, true, "clockwork"),
        new("clockwork_boot_l", "Clockwork Toy Piston Boot Left", SemiFunc.CosmeticType.LegLeft, "Leg Left", SemiFunc.Rarity.Uncommon, true, "clockwork")
    };

    /// <summary>
    /// Inactive, persistent root that parents every template prefab; created once in Register.
    /// </summary>
    private static GameObject _templates;
    /// <summary>
    /// Set once registration actually starts, so a second MetaManager.Awake does not duplicate
    /// prefabs or assets.
    /// </summary>
    private static bool _registered;

    internal static void Register()
    {
        // Bails out when registration already happened or when every set toggle is off. In the
        // all-off case the flag stays false and no template root is created, so a later call
        // checks the config again.
        if (_registered || (!ModConfig.WingCosmeticsEnabled.Value &&
                            !ModConfig.SharkCosmeticsEnabled.Value &&
                            !ModConfig.StarlightCosmeticsEnabled.Value &&
                            !ModConfig.LegateCosmeticsEnabled.Value &&
                            !ModConfig.FairyCosmeticsEnabled.Value &&
                            !ModConfig.GildedCosmeticsEnabled.Value &&
                            !ModConfig.SeerCosmeticsEnabled.Value &&
                            !ModConfig.JesterCosmeticsEnabled.Value &&
                            !ModConfig.BrideCosmeticsEnabled.Value &&
                            !ModConfig.AngelCosmeticsEnabled.Value &&
                            !ModConfig.MascotCosmeticsEnabled.Value &&
                            !ModConfig.MermaidCosmeticsEnabled.Value &&
                            !ModConfig.DruidCosmeticsEnabled.Value &&
                            !ModConfig.VampireCosmeticsEnabled.Value &&
                            !ModConfig.DiverCosmeticsEnabled.Value &&
                            !ModConfig.ClockworkCosmeticsEnabled.Value))
            return;
        // Flag is set before any item is built, so even a run where some items fail is not
        // repeated.
        _registered = true;
        _templates = new GameObject("IHM Cosmetic Templates");
        // Deactivating the root makes every child prefab inactive in the hierarchy, so Unity never
        // runs Awake, Start or Update on the templates themselves; only spawned copies come alive.
        _templates.SetActive(false);
        // Keeps the templates across scene loads; the network prefab registrations refer to them
        // for the whole session.
        Object.DontDestroyOnLoad(_templates);
        // Hides the root from the hierarchy and keeps it out of saving and unused-asset unloading.
        _templates.hideFlags = HideFlags.HideAndDontSave;

        foreach (var definition in AllDefinitions())
        {
            // Maps the set name to its toggle. For example, "shark_fin_l" has set "shark" and
            // follows SharkCosmeticsEnabled, while "wings_prism" has set "wings", hits the default
            // arm and follows WingCosmeticsEnabled.
            var enabled = definition.Set switch
            {
                "shark" => ModConfig.SharkCosmeticsEnabled.Value,
                "starlight" => ModConfig.StarlightCosmeticsEnabled.Value,
                "legate" => ModConfig.LegateCosmeticsEnabled.Value,
                "fairy" => ModConfig.FairyCosmeticsEnabled.Value,
                "gilded" => ModConfig.GildedCosmeticsEnabled.Value,
                "seer" => ModConfig.SeerCosmeticsEnabled.Value,
                "jester" => ModConfig.JesterCosmeticsEnabled.Value,
                "bride" => ModConfig.BrideCosmeticsEnabled.Value,
                "angel" => ModConfig.AngelCosmeticsEnabled.Value,
                "mermaid" => ModConfig.MermaidCosmeticsEnabled.Value,
                "druid" => ModConfig.DruidCosmeticsEnabled.Value,
                "vampire" => ModConfig.VampireCosmeticsEnabled.Value,
                "diver" => ModConfig.DiverCosmeticsEnabled.Value,
                "clockwork" => ModConfig.ClockworkCosmeticsEnabled.Value,
                "mascots" => ModConfig.MascotCosmeticsEnabled.Value,
                _ => ModConfig.WingCosmeticsEnabled.Value
            };
            if (!enabled) continue;

            // Each item is isolated: an exception while building one cosmetic is logged with its
            // title, and the loop goes on with the next definition.
            try { RegisterOne(definition); }
            catch (System.Exception e) { Plugin.Log?.LogError($"[Cosmetics] Could not register {definition.Title}: {e}"); }
        }
    }

    /// <summary>
    /// Lazily chains the local catalogue with MascotCosmetics.Definitions, local rows first.
    /// Register consumes it in that order.
    /// </summary>
    internal static IEnumerable<Definition> AllDefinitions()
    {
        foreach (var definition in Definitions) yield return definition;
        foreach (var definition in MascotCosmetics.Definitions) yield return definition;
    }

    /// <summary>
    /// Builds one template and registers it. The prefab gets a Cosmetic component and a
    /// WingCosmeticVisual, plus a crown anchor for hats. A CosmeticAsset is filled from the
    /// definition, the prefab is registered on the network, and the asset is handed to REPOLib only
    /// once a prefab reference exists.
    /// </summary>
    private static void RegisterOne(Definition definition)
    {
        // For example, shark_hood gives "Cosmetic - Hat - Plush Shark Hood". The same string names
        // the asset and, with a "Cosmetics/" prefix, the network prefab, so it must be unique
        // across items.
        var prefabName = $"Cosmetic - {definition.Slot} - {definition.Title}";
        var prefab = new GameObject(prefabName);
        // Parenting under the inactive root, with world position not kept, makes the template
        // inactive at once without touching its own active flag.
        prefab.transform.SetParent(_templates.transform, false);

        // Empty "Visuals" child that the Cosmetic component treats as its mesh parent; the crown
        // anchor also hangs here.
        var visuals = new GameObject("Visuals").transform;
        visuals.SetParent(prefab.transform, false);
        var cosmetic = prefab.AddComponent<Cosmetic>();
        cosmetic.type = definition.Type;
        cosmetic.meshParents = new List<Transform> { visuals };
        // The visual component receives only the model key and slot. Building the actual geometry
        // is left to it, so this prefab carries no meshes of its own.
        var visual = prefab.AddComponent<WingCosmeticVisual>();
        visual.modelKey = definition.Key;
        visual.cosmeticType = definition.Type;
        // Hats alone get a crown anchor, matching the Hat slot used by the crown component.
        if (definition.Type == SemiFunc.CosmeticType.Hat)
            AddCrownAnchor(prefab, visuals, definition.Key);

        // Runtime-created asset that describes the cosmetic to the game's catalogue; every field
        // it needs is set here before registration.
        var asset = ScriptableObject.CreateInstance<CosmeticAsset>();
        asset.name = prefabName;
        asset.assetName = definition.Title;
        // Namespaced id built from the key, e.g. "modded:IncreaseDifficultyMod.shark_hood".
        asset.assetId = $"modded:IncreaseDifficultyMod.{definition.Key}";
        asset.type = definition.Type;
        asset.rarity = definition.Rarity;
        asset.status = CosmeticAsset.Status.Active;
        // Fresh empty list, so no custom unlock conditions are attached.
        asset.customTypeList = new List<CosmeticCustomCondition.Type>();
        // An item can be tintable by flag or by having channels. bride_face has Tintable false,
        // yet it still becomes tintable if CostumeChannels lists any channels for "bride_face".
        asset.tintable = definition.Tintable || CostumeChannels.Channels(definition.Key).Count > 0;
        // Looks up an icon file named from the key, e.g. "cosmetic_shark_hood_icon.png". When it
        // returns null, the asset keeps no icon and registration still proceeds.
        var icon = UpgradeIcons.LoadTexture($"cosmetic_{definition.Key}_icon.png");
        if (icon != null)
        {
            // Sprite covers the whole texture, is pivoted at its centre and uses 100 pixels per
            // unit.
            asset.icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);
            asset.icon.name = prefabName + " icon";
        }

        // Makes the template spawnable over Photon under the "Cosmetics/" path and returns the
        // reference the asset stores.
        var prefabRef = NetworkPrefabs.RegisterNetworkPrefab($"Cosmetics/{prefabName}", prefab);
        // Without a prefab reference the cosmetic is logged and skipped; the asset is never passed
        // to REPOLib.
        if (prefabRef == null)
        {
            Plugin.Log?.LogError($"[Cosmetics] No prefab reference for {definition.Title}");
            return;
        }

        // The prefab reference must be on the asset before RegisterCosmetic receives it.
        asset.prefab = prefabRef;
        REPOLib.Modules.Cosmetics.RegisterCosmetic(asset);
        Plugin.Log?.LogInfo($"[Cosmetics] Registered {definition.Title} ({definition.Rarity}, {definition.Slot}).");
    }

    /// <summary>
    /// Adds a CosmeticPlayerCrown whose target is an anchor under Visuals, placed at the model's
    /// "crown" pivot when the model defines one.
    /// </summary>
    private static void AddCrownAnchor(GameObject prefab, Transform visuals, string key)
    {
        // Default local offset of the anchor when the model has no crown pivot.
        var position = new Vector3(0f, 0.45f, 0.25f);
        var model = ValuableVisuals.Load(key);
        // Scans every pivot. With several "crown" pivots the last match wins, and a null pivot
        // list leaves the default in place.
        if (model.pivots != null)
            foreach (var pivot in model.pivots)
                if (pivot.group == "crown") position = pivot.position;

        // Parented under Visuals with its local position set, so it follows whatever transform the
        // visuals get.
        var anchor = new GameObject("Crown Anchor").transform;
        anchor.SetParent(visuals, false);
        anchor.localPosition = position;
        var crown = prefab.AddComponent<CosmeticPlayerCrown>();
        crown.targetMain = anchor;
        // Value handed to CosmeticPlayerCrown alongside the anchor; how it is compared happens
        // inside that component.
        crown.priority = 1;
    }

    /// <summary>
    /// Hooks MetaManager.Awake so that cosmetics are registered once the game's cosmetic manager
    /// exists.
    /// </summary>
    [HarmonyPatch(typeof(MetaManager), "Awake")]
    private static class RegisterWithMetaManager
    {
        /// <summary>
        /// Harmony runs higher priorities first, so 200 (Harmony's Low) places this postfix after
        /// postfixes left at the default priority.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(200)]
        private static void Postfix(MetaManager __instance)
        {
            // Ignores any MetaManager that is not the current singleton, e.g. a duplicate Awake;
            // repeated valid calls are absorbed by the flag in Register.
            if (__instance == null || MetaManager.instance != __instance) return;
            Register();
        }
    }
}
