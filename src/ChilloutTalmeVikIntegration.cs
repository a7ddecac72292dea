/*
 * Three groups of static patch handlers, named in Harmony's parameter conventions, adjust
 * TalmeVik's crafting behaviour. The first group records the recipe chosen by an outer call in a
 * thread-static field, so a nested count handler can work out nearby-chest materials for that
 * recipe. The second group rewrites a requirement row's text to name the first material the player
 * lacks. The third group sets a static dirty flag. Every reflection handle must be assigned before
 * its handler runs, and each group stops acting after its first exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace ChilloutTalmeVikIntegration
{
    /// <summary>
    /// Capture and Restore wrap an outer call, so Count can see that call's recipe argument and
    /// answer for it.
    /// </summary>
    internal static class RecipeAwareChestCounterPatch
    {
        // The selected recipe is saved and restored around each call, so nested
        // calls keep their own recipe.
        [ThreadStatic]
        internal static Recipe CurrentRecipe;
        /// <summary>
        /// Each handle is invoked as a static method; a null handle throws inside the try, which
        /// sets _failed.
        /// </summary>
        internal static MethodInfo RecipeAllowsChestsMethod;
        internal static MethodInfo PathChestsMethod;
        internal static MethodInfo CountEverywhereMethod;
        /// <summary>
        /// Makes sure the success message is written to the log only once.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// Once set, Count always returns true and the upstream counter runs unchanged.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// The previous recipe goes out through __state, and the third argument of the wrapped call
        /// becomes current.
        /// </summary>
        public static void Capture(Recipe __2, out Recipe __state)
        {
            __state = CurrentRecipe;
            CurrentRecipe = __2;
        }

        /// <summary>
        /// Puts the saved recipe back even when the wrapped call throws, and returns the exception
        /// unchanged so it still propagates.
        /// </summary>
        public static Exception Restore(
            Exception __exception,
            Recipe __state
        )
        {
            CurrentRecipe = __state;
            return __exception;
        }

        /// <summary>
        /// Returning true lets the original counter run; returning false makes __result the final
        /// answer.
        /// </summary>
        public static bool Count(
            Player __0,
            string __1,
            ref int __result
        )
        {
            Recipe recipe = CurrentRecipe;
            // Without a recipe context, a player or a material name, the upstream counter handles
            // the call.
            if (
                _failed
                || recipe == null
                || __0 == null
                || string.IsNullOrEmpty(__1)
            )
            {
                return true;
            }

            try
            {
                // The handle must return a boxed bool; any other type makes the cast throw, which
                // is caught below.
                bool recipeAllowsChests = (
                    bool
                )RecipeAllowsChestsMethod.Invoke(
                    null,
                    new object[] { recipe }
                );
                if (!recipeAllowsChests)
                {
                    // A recipe that does not allow chests counts none of them.
                    __result = 0;
                    return false;
                }

                List<Container> pathChests = PathChestsMethod.Invoke(
                    null,
                    new object[] { __0 }
                ) as List<Container>;

                // A missing chest list is not treated as zero, so the upstream count is used
                // instead.
                if (pathChests == null)
                {
                    return true;
                }

                int nearbyCount = (int)CountEverywhereMethod.Invoke(
                    null,
                    new object[] { __0, __1, pathChests }
                );
                // Example: with 12 found across the player and the chests and 5 in the inventory,
                // __result becomes 7; with 3 found and 5 held, it is clamped to 0.
                int materialInInventory = __0
                    .GetInventory()
                    .CountItems(__1);

                // Only the amount not already in the player's inventory is reported.
                __result = Math.Max(0, nearbyCount - materialInInventory);

                if (!_logged)
                {
                    _logged = true;
                    Plugin.PluginLog.LogInfo(
                        "Corrected an initial TalmeVik crafting-table material count using the selected Path recipe context."
                    );
                }

                return false;
            }
            catch (Exception ex)
            {
                // One failure turns the patch off for the rest of the session.
                _failed = true;
                Plugin.PluginLog.LogError(
                    "The selected-recipe nearby-chest count could not be read; "
                        + "TalmeVik will keep its upstream counter: "
                        + ex
                );
                return true;
            }
        }
    }

    /// <summary>
    /// Replaces a "Not unlocked" requirement row with the first missing material
    /// when the local player already knows the recipe.
    /// </summary>
    internal static class KnownRecipeRequirementReasonPatch
    {
        /// <summary>
        /// This is the text field of the requirement row; it is read for comparison and overwritten
        /// with the new message.
        /// </summary>
        internal static FieldInfo RowSubField;
        internal static PropertyInfo NotUnlockedProperty;
        internal static PropertyInfo MissingProperty;
        internal static MethodInfo ItemDisplayNameMethod;
        internal static MethodInfo PackMethod;
        private static bool _logged;
        private static bool _failed;

        /// <summary>
        /// __0 is the row object, __1 may be null, and __3 is the quality level passed to
        /// GetAmount.
        /// </summary>
        public static void Postfix(
            object __0,
            CraftingStation __1,
            Recipe __2,
            int __3
        )
        {
            // Recipes that need only one ingredient are never rewritten.
            if (
                _failed
                || __0 == null
                || __2 == null
                || Player.m_localPlayer == null
                || __2.m_requireOnlyOneIngredient
            )
            {
                return;
            }

            try
            {
                // Only rows whose text matches the "Not unlocked" string exactly, with ordinal
                // comparison, are candidates.
                if (
                    !string.Equals(
                        RowSubField.GetValue(__0) as string,
                        NotUnlockedProperty.GetValue(null, null) as string,
                        StringComparison.Ordinal
                    )
                )
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                if (
                    __2.m_item == null
                    || __2.m_item.m_itemData == null
                    || __2.m_item.m_itemData.m_shared == null
                )
                {
                    return;
                }

                string recipeItemName = __2.m_item.m_itemData.m_shared.m_name;
                // The row is rewritten only when the local player already knows the recipe's item.
                if (
                    string.IsNullOrEmpty(recipeItemName)
                    || !player.IsRecipeKnown(recipeItemName)
                )
                {
                    return;
                }

                Inventory inventory = player.GetInventory();
                // The pack inventory may be null; in that case only the main inventory is counted.
                Inventory packInventory = PackMethod.Invoke(
                    null,
                    new object[] { player }
                ) as Inventory;

                foreach (Piece.Requirement requirement in __2.m_resources)
                {
                    if (
                        requirement == null
                        || requirement.m_resItem == null
                    )
                    {
                        continue;
                    }
                    // With a station, only requirements whose upgrader flag equals the station's
                    // flag count; without one, upgrader requirements are skipped.
                    if (
                        __1 != null
                        && __1.m_upgrader != requirement.m_upgraderResource
                    )
                    {
                        continue;
                    }
                    if (
                        __1 == null
                        && requirement.m_upgraderResource
                    )
                    {
                        continue;
                    }

                    // This is the amount needed at level __3; requirements needing nothing are
                    // ignored.
                    int total = requirement.GetAmount(__3);
                    if (total <= 0)
                    {
                        continue;
                    }

                    string item = requirement.m_resItem.m_itemData.m_shared.m_name;
                    int owned = inventory == null
                        ? 0
                        : inventory.CountItems(item);
                    // The reference check stops the same inventory from being counted twice.
                    if (
                        packInventory != null
                        && !object.ReferenceEquals(packInventory, inventory)
                    )
                    {
                        owned += packInventory.CountItems(item);
                    }
                    // Example: with 10 needed and 4 owned, the row shows the missing-format text
                    // with the item's display name and 6.
                    if (owned >= total)
                    {
                        continue;
                    }

                    string missing = MissingProperty.GetValue(
                        null,
                        null
                    ) as string;
                    string displayItem = ItemDisplayNameMethod.Invoke(
                        null,
                        new object[] { item }
                    ) as string;

                    // A malformed format string throws here, and the catch then disables the
                    // patch.
                    RowSubField.SetValue(
                        __0,
                        string.Format(
                            missing,
                            displayItem,
                            total - owned
                        )
                    );

                    if (!_logged)
                    {
                        _logged = true;
                        Plugin.PluginLog.LogInfo(
                            "Corrected TalmeVik's misleading 'Not unlocked' fallback for an already-known recipe with missing personal materials."
                        );
                    }

                    // Only the first short requirement is reported; if none is short, the row
                    // keeps its "Not unlocked" text.
                    return;
                }
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.PluginLog.LogError(
                    "TalmeVik's known-recipe requirement label could not be corrected; "
                        + "its original text remains active: "
                        + ex
                );
            }
        }
    }

    /// <summary>
    /// Marks TalmeVik's material-count cache as dirty.
    /// </summary>
    internal static class RecipeCacheInvalidationPatch
    {
        /// <summary>
        /// This is a static field, so it is set with a null target.
        /// </summary>
        internal static FieldInfo DirtyField;
        private static bool _failed;

        /// <summary>
        /// Has no parameters and sets the flag to true whenever it runs, unless it has failed
        /// before or no field is set.
        /// </summary>
        public static void Postfix()
        {
            if (_failed || DirtyField == null)
            {
                return;
            }

            try
            {
                DirtyField.SetValue(null, true);
            }
            catch (Exception ex)
            {
                // After one failure, later calls return straight away without touching the flag.
                _failed = true;
                Plugin.PluginLog.LogError(
                    "TalmeVik's crafting cache could not be invalidated; "
                        + "its original behavior remains active: "
                        + ex
                );
            }
        }
    }
}
