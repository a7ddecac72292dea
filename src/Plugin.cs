/*
 * Loads as a BepInEx plug-in that finds TalmeVik's Crafting and RequirementRow members by name
 * through reflection, stores each one in a static field of one of three patch classes, and then
 * hooks three methods with Harmony. TalmeVik's SetupRow gets a prefix, a postfix and a finalizer,
 * its CountNearby gets a prefix, and the game's InventoryGui.SetRecipe gets a postfix. All lookups
 * finish before the first patch goes in. Internals are opened to the Tests assembly so tests can
 * read and swap those fields.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

[assembly: InternalsVisibleTo("Tests")]

namespace ChilloutTalmeVikIntegration
{
    [BepInPlugin(Guid, "Chillout TalmeVik Integration", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plug-in ID and the Harmony instance ID, so the patches are recorded
        /// under the same owner as the plug-in.
        /// </summary>
        private const string Guid = "chillout.talmevik.integration";
        /// <summary>
        /// Static so it can be reached without a Plugin instance; it stays null until Awake sets
        /// it.
        /// </summary>
        internal static ManualLogSource PluginLog;

        /// <summary>
        /// Resolves TalmeVik's members for the patch classes, then patches its requirement row and
        /// nearby counter and the game's recipe selection.
        /// </summary>
        private void Awake()
        {
            // Set first, so the static log exists before any patch is installed.
            PluginLog = Logger;

            // Every member below is looked up by name on this type at run time, so a renamed
            // TalmeVik member shows up as a null lookup rather than a build error.
            Type crafting = AccessTools.TypeByName("TalmeVik.Crafting");
            RecipeAwareChestCounterPatch.RecipeAllowsChestsMethod = AccessTools.Method(
                crafting,
                "RecipeAllowsChests"
            );
            RecipeAwareChestCounterPatch.PathChestsMethod = AccessTools.Method(crafting, "PathChests");
            RecipeAwareChestCounterPatch.CountEverywhereMethod = AccessTools.Method(
                crafting,
                "CountEverywhere"
            );
            // The only lookup made on RequirementRow instead of Crafting.
            KnownRecipeRequirementReasonPatch.RowSubField = AccessTools.Field(
                AccessTools.TypeByName("TalmeVik.RequirementRow"),
                "Sub"
            );
            // NotUnlocked and Missing are properties, so they are found with AccessTools.Property
            // rather than Field.
            KnownRecipeRequirementReasonPatch.NotUnlockedProperty = AccessTools.Property(
                crafting,
                "NotUnlocked"
            );
            KnownRecipeRequirementReasonPatch.MissingProperty = AccessTools.Property(crafting, "Missing");
            KnownRecipeRequirementReasonPatch.ItemDisplayNameMethod = AccessTools.Method(
                crafting,
                "ItemDisplayName"
            );
            KnownRecipeRequirementReasonPatch.PackMethod = AccessTools.Method(crafting, "Pack");
            RecipeCacheInvalidationPatch.DirtyField = AccessTools.Field(crafting, "CacheDirty");

            // Patching starts only after every field above is filled, so the fields are set by the
            // time any patched method first runs.
            Harmony harmony = new Harmony(Guid);
            // Harmony runs the finalizer after SetupRow whether it returns or throws, which lets
            // Restore run after a failed row; the tests check that CurrentRecipe survives a
            // throwing row.
            harmony.Patch(
                AccessTools.Method(crafting, "SetupRow"),
                prefix: new HarmonyMethod(typeof(RecipeAwareChestCounterPatch), "Capture"),
                postfix: new HarmonyMethod(typeof(KnownRecipeRequirementReasonPatch), "Postfix"),
                finalizer: new HarmonyMethod(typeof(RecipeAwareChestCounterPatch), "Restore")
            );
            harmony.Patch(
                AccessTools.Method(crafting, "CountNearby"),
                prefix: new HarmonyMethod(typeof(RecipeAwareChestCounterPatch), "Count")
            );
            // InventoryGui is reached by a direct type reference, unlike the two TalmeVik methods
            // found by name.
            harmony.Patch(
                AccessTools.Method(typeof(InventoryGui), "SetRecipe"),
                postfix: new HarmonyMethod(typeof(RecipeCacheInvalidationPatch), "Postfix")
            );
        }
    }
}
