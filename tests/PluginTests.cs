/*
 * xUnit tests that load the plug-in once, then drive TalmeVik's SetupRow and the game's SetRecipe
 * and check the row text, the cache flag and the console log. Each test instance clears the bool
 * fields of the three patch classes and captures Console in its own writer. It also rebuilds a
 * shared world of 2 wood in hand and one path chest holding 20. Failures are caused by swapping a
 * resolved member for null or a wrong field and then putting it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ChilloutTalmeVikIntegration;
using TalmeVik;
using UnityEngine;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// These are the non-public static fields of the three patch classes: the bool ones are reset
    /// per test and the reflection-member ones are checked for null.
    /// </summary>
    private static readonly IEnumerable<FieldInfo> PatchFields = new[]
    {
        typeof(RecipeAwareChestCounterPatch),
        typeof(KnownRecipeRequirementReasonPatch),
        typeof(RecipeCacheInvalidationPatch),
    }.SelectMany(type => type.GetFields(BindingFlags.NonPublic | BindingFlags.Static));
    private readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh local player.
    /// </summary>
    private readonly Player _player = Player.m_localPlayer = new Player();

    /// <summary>
    /// A static constructor runs once for the class, so Awake and its patching happen once for all
    /// tests.
    /// </summary>
    static PluginTests() => new GameObject().AddComponent<Plugin>();

    // The failure and logged-once flags are static: each test starts with them cleared.
    public PluginTests()
    {
        // The member fields are left as Awake resolved them.
        foreach (FieldInfo field in PatchFields.Where(field => field.FieldType == typeof(bool)))
        {
            field.SetValue(null, false);
        }
        // The log source writes to Console, so capturing it per test lets Lines count only this
        // test's entries.
        Console.SetOut(_log);
        _player.GetInventory().AddItem("$item_wood", 2);
        // These collections are static and outlive a test, so they are emptied each time.
        Crafting.Packs.Clear();
        Crafting.PathChestList.Clear();
        Container chest = new Container();
        chest.GetInventory().AddItem("$item_wood", 20);
        Crafting.PathChestList.Add(chest);
    }

    private static ItemDrop Item(string name) =>
        new ItemDrop { m_itemData = { m_shared = { m_name = name } } };

    /// <summary>
    /// Ten wood at quality 1; a null station is the case where the tests expect path chests not to
    /// count.
    /// </summary>
    private static Recipe MakeRecipe(CraftingStation station, bool onlyOne = false) => new Recipe
    {
        m_item = Item("$item_club"),
        m_craftingStation = station,
        m_requireOnlyOneIngredient = onlyOne,
        m_resources = new[] { new Piece.Requirement { m_resItem = Item("$item_wood"), m_amount = 10 } },
    };

    // Selects the recipe and writes its requirement row, as the game and TalmeVik do.
    private static string Row(Recipe recipe)
    {
        // SetRecipe comes first because its postfix marks the nearby cache dirty, so SetupRow
        // recounts instead of reusing a count from an earlier row or test.
        InventoryGui.SetRecipe(recipe);
        RequirementRow row = new RequirementRow();
        Crafting.SetupRow(row, recipe.m_craftingStation, recipe, 1);
        return row.Sub;
    }

    /// <summary>
    /// Counts entries by the "[" + level prefix the log source writes, for example "[Info". Split
    /// yields one piece more than there are matches, so an empty log gives 1 - 1 = 0.
    /// </summary>
    private int Lines(string level) => _log.ToString().Split("[" + level).Length - 1;

    [Fact]
    public void LoadingResolvesEveryTalmeVikMember()
    {
        // Any lookup that Awake failed to resolve would be null here.
        Assert.All(
            PatchFields.Where(field => typeof(MemberInfo).IsAssignableFrom(field.FieldType)),
            field => Assert.NotNull(field.GetValue(null))
        );
    }

    [Fact]
    public void PathChestsCountOnlyForRecipesThatAllowThem()
    {
        // Ten wood are needed with 2 in hand and 20 in the chest. With a station the chest counts
        // and the row is empty; without one, only 2 count and the not-unlocked text stays. Three
        // rows still leave one Info line, so the patch logs its message once.
        Assert.Equal("", Row(MakeRecipe(new CraftingStation())));
        Assert.Equal("", Row(MakeRecipe(new CraftingStation())));
        Assert.Equal(Crafting.NotUnlocked, Row(MakeRecipe(null)));
        Assert.Equal(1, Lines("Info"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void KnownRecipeRowNamesTheShortfallOfInventoryAndPack(bool packIsInventory)
    {
        // For a known recipe, 2 in hand plus 3 in the pack make 5 of 10, so 5 are missing. When
        // the pack is the inventory, the 3 land there instead (5 in all), and the same text shows
        // that the pack is not counted twice.
        _player.m_knownRecipes.Add("$item_club");
        Crafting.Packs[_player] = packIsInventory ? _player.GetInventory() : new Inventory();
        Crafting.Packs[_player].AddItem("$item_wood", 3);
        Assert.Equal("Missing 5 wood", Row(MakeRecipe(null)));
    }

    [Fact]
    public void SelectingARecipeMarksTheNearbyCacheDirty()
    {
        // Cleared first so the check cannot pass on a value left by an earlier row.
        Crafting.CacheDirty = false;
        InventoryGui.SetRecipe(MakeRecipe(null));
        Assert.True(Crafting.CacheDirty);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void RowOfAOneIngredientOrUnknownRecipeIsLeftAsItIs(bool onlyOne, bool known)
    {
        if (known)
        {
            _player.m_knownRecipes.Add("$item_club");
        }
        // Only 2 of 10 count without a station, yet the row keeps TalmeVik's own text for a
        // one-ingredient recipe or one the player does not know.
        Assert.Equal(Crafting.NotUnlocked, Row(MakeRecipe(null, onlyOne)));
    }

    [Fact]
    public void RecipeIsRestoredWhenTheRowThrows()
    {
        Recipe outer = MakeRecipe(null);
        // Set as if an outer row were still running.
        RecipeAwareChestCounterPatch.CurrentRecipe = outer;
        // An empty Recipe makes the row throw; the outer recipe must still be back afterwards.
        Assert.Throws<NullReferenceException>(() => Row(new Recipe()));
        Assert.Same(outer, RecipeAwareChestCounterPatch.CurrentRecipe);
        // Cleared so this static value does not carry into later tests.
        RecipeAwareChestCounterPatch.CurrentRecipe = null;
    }

    // Trips a patch twice by a member that fails, then puts the member back: the error is logged
    // once and the patch stays off, leaving TalmeVik's original behaviour.
    private void FailTwice(Action trip, Action restore)
    {
        // The member is broken before both rows, so each row meets the failure, yet only one Error
        // line may appear.
        trip();
        try
        {
            Row(MakeRecipe(new CraftingStation()));
            Row(MakeRecipe(new CraftingStation()));
        }
        finally
        {
            // Restored in finally so that a throwing row still leaves the member intact for later
            // tests.
            restore();
        }
        Assert.Equal(1, Lines("Error"));
    }

    [Fact]
    public void EachPatchLogsItsFailureOnceThenLeavesTheOriginal()
    {
        MethodInfo countEverywhere = RecipeAwareChestCounterPatch.CountEverywhereMethod;
        FailTwice(
            () => RecipeAwareChestCounterPatch.CountEverywhereMethod = null,
            () => RecipeAwareChestCounterPatch.CountEverywhereMethod = countEverywhere
        );
        // With the member back, the stationless row still reads empty: the patch stays off, so the
        // original counter adds the chest's 20 to the 2 in hand.
        Assert.Equal("", Row(MakeRecipe(null)));

        _log.GetStringBuilder().Clear();
        // A known recipe and no chests leave only the 2 in hand, so the reason patch is the one
        // that would rewrite the row.
        _player.m_knownRecipes.Add("$item_club");
        Crafting.PathChestList.Clear();
        MethodInfo itemDisplayName = KnownRecipeRequirementReasonPatch.ItemDisplayNameMethod;
        FailTwice(
            () => KnownRecipeRequirementReasonPatch.ItemDisplayNameMethod = null,
            () => KnownRecipeRequirementReasonPatch.ItemDisplayNameMethod = itemDisplayName
        );
        // With the reason patch off, the known recipe keeps the not-unlocked text instead of a
        // Missing line.
        Assert.Equal(Crafting.NotUnlocked, Row(MakeRecipe(null)));

        _log.GetStringBuilder().Clear();
        FieldInfo dirty = RecipeCacheInvalidationPatch.DirtyField;
        FailTwice(
            () => RecipeCacheInvalidationPatch.DirtyField = typeof(string).GetField(nameof(string.Empty)),
            () => RecipeCacheInvalidationPatch.DirtyField = dirty
        );
        // Cleared so the check below shows that the disabled patch no longer sets the flag, even
        // with DirtyField restored.
        Crafting.CacheDirty = false;
        InventoryGui.SetRecipe(MakeRecipe(null));
        Assert.False(Crafting.CacheDirty);
    }
}
