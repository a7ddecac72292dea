// The host's part: loads the plug-in as the mod loader does, sets up the game's player, pack and path
// chests, then selects three recipes in turn and prints each one's requirement row.
using System;
using ChilloutTalmeVikIntegration;
using TalmeVik;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Nested object initializers fill the ItemData and SharedData objects that ItemDrop already
    /// creates, so only the name needs setting.
    /// </summary>
    static ItemDrop Item(string name) => new ItemDrop { m_itemData = { m_shared = { m_name = name } } };

    static Recipe MakeRecipe(string item, CraftingStation station) => new Recipe
    {
        m_item = Item(item),
        m_craftingStation = station,
        m_resources = new[] { new Piece.Requirement { m_resItem = Item("$item_wood"), m_amount = 10 } },
    };

    static void Main()
    {
        // Adding the component runs Plugin.Awake, so the patches are in place before any recipe is
        // selected.
        new GameObject().AddComponent<Plugin>();

        // The row code reads the static Player.m_localPlayer, so it must point at this player.
        Player player = Player.m_localPlayer = new Player();
        player.m_knownRecipes.Add("$item_club");
        player.m_knownRecipes.Add("$item_torch");
        player.GetInventory().AddItem("$item_wood", 2);
        Inventory pack = new Inventory();
        pack.AddItem("$item_wood", 3);
        Crafting.Packs[player] = pack;
        Container chest = new Container();
        chest.GetInventory().AddItem("$item_wood", 20);
        Crafting.PathChestList.Add(chest);

        Recipe[] recipes =
        {
            MakeRecipe("$item_club", new CraftingStation()),
            MakeRecipe("$item_torch", null),
            MakeRecipe("$item_bow", null),
        };
        // Each recipe needs 10 wood. With the same setup, the tests expect the club, which has a
        // station, to count the chest's 20 and get an empty row. They expect the known torch,
        // which has no station, to show "Missing 5 wood" from 2 in hand plus 3 in the pack. They
        // expect the unknown bow to keep "Not unlocked".
        foreach (Recipe recipe in recipes)
        {
            InventoryGui.SetRecipe(recipe);
            RequirementRow row = new RequirementRow();
            // m_selectedRecipe was just set by SetRecipe, whose patched postfix has also run, so
            // this is the same recipe.
            Crafting.SetupRow(row, recipe.m_craftingStation, InventoryGui.m_selectedRecipe, 1);
            Console.WriteLine($"{recipe.m_item.m_itemData.m_shared.m_name}: \"{row.Sub}\"");
        }
    }
}
