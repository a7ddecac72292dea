// Stand-in for TalmeVik, the crafting mod that the plug-in corrects: only the members that Plugin
// resolves and patches. Its counter ignores the selected recipe, and its row shows the not-unlocked
// text for any shortage: the faults that the plug-in corrects.
using System.Collections.Generic;

namespace TalmeVik
{
    public class RequirementRow
    {
        public string Sub;
    }

    public static class Crafting
    {
        public static readonly List<Container> PathChestList = new List<Container>();
        public static readonly Dictionary<Player, Inventory> Packs = new Dictionary<Player, Inventory>();
        public static bool CacheDirty;
        private static readonly Dictionary<string, int> NearbyCache = new Dictionary<string, int>();

        public static string NotUnlocked => "Not unlocked";

        public static string Missing => "Missing {1} {0}";

        /// <summary>
        /// The nearby-material counter: the amount of an item in the chests on the player's path.
        /// </summary>
        public static int CountNearby(Player player, string item) =>
            CountEverywhere(player, item, PathChests(player)) - player.GetInventory().CountItems(item);

        /// <summary>
        /// Writes the row's text: empty when the local player has every requirement at the quality
        /// from the inventory plus the cached nearby amount, else the not-unlocked text.
        /// </summary>
        public static void SetupRow(RequirementRow row, CraftingStation station, Recipe recipe, int quality)
        {
            if (CacheDirty)
            {
                NearbyCache.Clear();
                CacheDirty = false;
            }
            Player player = Player.m_localPlayer;
            row.Sub = "";
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                string item = requirement.m_resItem.m_itemData.m_shared.m_name;
                if (!NearbyCache.TryGetValue(item, out int nearby))
                {
                    NearbyCache[item] = nearby = CountNearby(player, item);
                }
                if (player.GetInventory().CountItems(item) + nearby < requirement.GetAmount(quality))
                {
                    row.Sub = NotUnlocked;
                }
            }
        }

        public static bool RecipeAllowsChests(Recipe recipe) => recipe.m_craftingStation != null;

        public static List<Container> PathChests(Player player) => PathChestList;

        public static int CountEverywhere(Player player, string item, List<Container> chests)
        {
            int count = player.GetInventory().CountItems(item);
            foreach (Container chest in chests)
            {
                count += chest.GetInventory().CountItems(item);
            }
            return count;
        }

        public static Inventory Pack(Player player) =>
            Packs.TryGetValue(player, out Inventory pack) ? pack : null;

        /// <summary>An item's display name: its name without the "$item_" token prefix.</summary>
        public static string ItemDisplayName(string item) => item.Replace("$item_", "");
    }
}
