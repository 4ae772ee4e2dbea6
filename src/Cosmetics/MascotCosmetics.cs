/*
 * Builds the definition list for the mascot suits, deriving each piece's id, display name, rarity
 * and flag from a set key and a piece key. Definitions walks the set table in order and calls Part
 * for every piece, checking FaceSets to add the extra head pieces. Part checks Fixed to decide the
 * flag.
 */
using System.Collections.Generic;

namespace IncreaseHardMod.Cosmetics;

/// <summary>
/// The mascot suits: thirteen character outfits with hood, suit, belt, two gloves and two
/// boots each; six of them also get a face and a jaw, and the sun priestess a pair of lips.
/// </summary>
internal static class MascotCosmetics
{
    /// <summary>
    /// Keys must match the set names in the table inside Definitions exactly; a set missing here
    /// yields only its seven body pieces.
    /// </summary>
    private static readonly HashSet<string> FaceSets = new HashSet<string> { "musketeer", "bombbird", "talkingdog", "rabbid", "ogre", "sunpriestess" };

    // Pieces defined with the flag switched off.
    private static readonly HashSet<string> Fixed = new HashSet<string>
    {
        "sunpriestess_hood", "sunpriestess_glove_r", "sunpriestess_glove_l",
        "sunpriestess_boot_r", "sunpriestess_boot_l", "sunpriestess_face", "sunpriestess_neck"
    };

    /// <summary>
    /// An iterator, so the sequence is rebuilt on every enumeration, yielding 104 definitions in a
    /// fixed order, set by set, with the lips last.
    /// </summary>
    internal static IEnumerable<WingCosmetics.Definition> Definitions
    {
        get
        {
            (string set, string title)[] sets =
            {
                ("musketeer", "Musketeer Cat"),    ("bombbird", "Bomb Bird"),
                ("talkingdog", "Talking Dog"),     ("rabbid", "Rabbid Mayhem"),
                ("jackal", "Jackal Warden"),       ("panda", "Panda Dojo"),
                ("penguin", "Penguin Captain"),    ("kitty", "Hello Kitty"),
                ("chipmunk", "Chipmunk Hoodie"),   ("assassin", "Florentine Assassin"),
                ("pirate", "Jack Sparrow"),        ("ogre", "Swamp Ogre"),
                ("sunpriestess", "Chel")
            };
            foreach (var s in sets)
            {
                // Part joins set and piece key, so ("ogre", "Swamp Ogre") with "hood" gives id
                // "ogre_hood" named "Swamp Ogre Hood".
                yield return Part(s, "hood", "Hood", SemiFunc.CosmeticType.Hat, "Hat");
                yield return Part(s, "suit", "Suit", SemiFunc.CosmeticType.BodyTop, "Body Top");
                yield return Part(s, "belt", "Belt and Tail", SemiFunc.CosmeticType.BodyBottom, "Body Bottom");
                yield return Part(s, "glove_r", "Glove Right", SemiFunc.CosmeticType.ArmRight, "Arm Right");
                yield return Part(s, "glove_l", "Glove Left", SemiFunc.CosmeticType.ArmLeft, "Arm Left");
                yield return Part(s, "boot_r", "Boot Right", SemiFunc.CosmeticType.LegRight, "Leg Right");
                yield return Part(s, "boot_l", "Boot Left", SemiFunc.CosmeticType.LegLeft, "Leg Left");
                // Face and jaw follow the boots only for FaceSets members: nine pieces for those
                // six sets, seven for the rest.
                if (FaceSets.Contains(s.set))
                {
                    yield return Part(s, "face", "Face", SemiFunc.CosmeticType.FaceTop, "Face Top");
                    // The id key "neck" and slot label "Head Bottom" both differ from the title
                    // "Jaw"; Fixed refers to this piece as "sunpriestess_neck".
                    yield return Part(s, "neck", "Jaw", SemiFunc.CosmeticType.FaceBottom, "Head Bottom");
                }
            }
            // Built directly rather than through Part, so it skips the Fixed lookup and passes the
            // flag as false itself.
            yield return new WingCosmetics.Definition("sunpriestess_lips", "Chel Lips",
                SemiFunc.CosmeticType.FaceSide, "Face Bottom", SemiFunc.Rarity.Uncommon, false, "mascots");
        }
    }

    /// <summary>One piece of a set: gloves and the jaw are uncommon, every other piece is rare.</summary>
    private static WingCosmetics.Definition Part((string set, string title) set, string key, string title,
        SemiFunc.CosmeticType type, string slot) =>
        new WingCosmetics.Definition(set.set + "_" + key, set.title + " " + title, type, slot,
            type == SemiFunc.CosmeticType.ArmLeft || type == SemiFunc.CosmeticType.ArmRight || type == SemiFunc.CosmeticType.FaceBottom
                ? SemiFunc.Rarity.Uncommon : SemiFunc.Rarity.Rare,
            !Fixed.Contains(set.set + "_" + key), "mascots");
}
