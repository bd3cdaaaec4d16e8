/*
 * Maps replay blueprint names to fixed kind labels and says which labels count as chests. Classify
 * tests lowercase substrings in a fixed order, so the first match wins. IsChest first folds two
 * extra labels into Extraction through Canonical, then looks the label up.
 */
namespace ChestCounter;

public static class ChestKinds
{
    public const string Normal = "Coffre";
    public const string Rare = "Coffre rare";
    public const string Buried = "Coffre enterré";
    public const string Extraction = "Coffre d'esprit (rare)";
    public const string PosterChest = "Coffre des affiches d'esprit";
    public const string Other = "Autre coffre";
    public const string Cannon = "Canon à butin";
    public const string AmmoBox = "Caisse de munitions";
    public const string FoodBox = "Caisse de nourriture";
    public const string OtherContainer = "Autre conteneur";

    /// <summary>
    /// Holds only the six chest labels; the cannon and the three container kinds are absent, so
    /// IsChest returns false for them.
    /// </summary>
    static readonly HashSet<string> ChestSet = new()
    {
        Normal, Rare, Buried, Extraction, PosterChest, Other,
    };

    public static bool IsChest(string kind) => ChestSet.Contains(Canonical(kind));

    /// <summary>
    /// Any other label passes through unchanged.
    /// </summary>
    public static string Canonical(string kind) =>
        kind is "Coffre d'extraction / reliques" or "Coffre de chambre forte" ? Extraction : kind;

    public static string Classify(string blueprint)
    {
        var b = blueprint.ToLowerInvariant();
        // Order decides ties: "rare_cannon_chest" hits this test first and becomes Cannon, not
        // Rare.
        if (b.Contains("lootcannon") || b.Contains("cannon")) return Cannon;
        if (b.Contains("ammo")) return AmmoBox;
        if (b.Contains("foodbox") || b.Contains("food_box")) return FoodBox;
        if (b.Contains("rarechest") || b.Contains("legendary") || b.Contains("rare_chest")) return Rare;
        if (b.Contains("buried")) return Buried;
        if (b.Contains("spriteposter") || b.Contains("booty")) return PosterChest;
        if (b.Contains("relic") || b.Contains("extraction")) return Extraction;
        if (b.Contains("tiered_chest") || b.Contains("normalchest") || b.Contains("standardchest")) return Normal;
        // Unmatched names still containing "chest" become Other; all else becomes OtherContainer.
        return b.Contains("chest") ? Other : OtherContainer;
    }
}
