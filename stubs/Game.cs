// Stand-in for the game: only the members that the plug-in, the TalmeVik stand-in and the example call.
using System.Collections.Generic;

public class Inventory
{
    private readonly Dictionary<string, int> _items = new Dictionary<string, int>();

    public void AddItem(string name, int amount) => _items[name] = CountItems(name) + amount;

    public int CountItems(string name) => _items.TryGetValue(name, out int amount) ? amount : 0;
}

public class Player
{
    public static Player m_localPlayer;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly Inventory _inventory = new Inventory();

    public Inventory GetInventory() => _inventory;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
}

public class Container
{
    private readonly Inventory _inventory = new Inventory();

    public Inventory GetInventory() => _inventory;
}

public class CraftingStation
{
    public bool m_upgrader;
}

public class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Piece
{
    /// <summary>
    /// GetAmount here multiplies m_amount by the level, unlike the game's Requirement, which gives
    /// m_amount at level 1 and a separate per-level amount above it.
    /// </summary>
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_upgraderResource;

        /// <summary>The amount at a quality level: the base amount for each level.</summary>
        public int GetAmount(int qualityLevel) => m_amount * qualityLevel;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources;
    public bool m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
}

public class InventoryGui
{
    public static Recipe m_selectedRecipe;

    public static void SetRecipe(Recipe recipe) => m_selectedRecipe = recipe;
}
