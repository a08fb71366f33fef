/*
 * The plug-in class that BepInEx creates. Awake binds the settings, applies every Harmony patch of
 * this assembly and binds the optional CraftFrom add-on; each frame drives the purchase hand-off
 * and the delivery of undelivered purchases; OnDestroy undoes it all. Beside it live the settings
 * (BlueprintConfig), the player-facing texts (HomesteadLocalization) and the YAML helper.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Homestead
{
    /// <summary>
    /// The plug-in's identifier doubles as its Harmony id, so the UnpatchAll call in OnDestroy
    /// removes the patches that Awake applied and leaves other plug-ins' patches alone.
    /// </summary>
    [BepInPlugin(PluginGuid, "Homestead", "1.0.0")]
    public sealed class HomesteadPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zenritor.Homestead";
        /// <summary>
        /// This is static so the static helpers, such as blueprint loading, the purchase confirm
        /// and saving a bought blueprint, can log. It stays null until Awake runs.
        /// </summary>
        internal static ManualLogSource HomesteadLogger;
        private Harmony _harmony;

        /// <summary>
        /// The logger is set first because the later steps may log. The settings are bound before
        /// any patch is applied, so patched code reads the configured values rather than the
        /// fallbacks.
        /// </summary>
        private void Awake()
        {
            HomesteadLogger = Logger;
            BlueprintConfig.Bind(Config);
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(HomesteadPlugin).Assembly);
            CraftFromCompat.Initialize(Logger);
            ZoneBlueprintCommands.Register();
        }

        /// <summary>
        /// These two static helpers have no frame loop of their own. This component drives both of
        /// them once per frame, the hand-off before the delivery.
        /// </summary>
        private void Update()
        {
            ZoneBlueprintPurchaseHandoff.Update();
            ZoneBlueprintPurchaseDelivery.Update();
        }

        private void OnDestroy()
        {
            // _harmony is null when Awake never got as far as creating it, so the call is guarded.
            _harmony?.UnpatchAll(PluginGuid);
            CraftFromCompat.Shutdown();
            ZoneBlueprintDitherShader.Shutdown();
            // The hand-off's Reset also resets the delivery's peers and cursor.
            ZoneBlueprintPurchaseHandoff.Reset();
        }
    }

    /// <summary>
    /// Each getter falls back to the same default its Bind call uses. Code that runs before Bind
    /// therefore sees G, true and true.
    /// </summary>
    internal static class BlueprintConfig
    {
        private static ConfigEntry<KeyboardShortcut> _chestConfirmHotkey;
        private static ConfigEntry<bool> _pullOnOpen;
        private static ConfigEntry<bool> _planPreviewMeshMerge;

        internal static KeyboardShortcut ChestConfirmHotkey => _chestConfirmHotkey?.Value ?? new KeyboardShortcut(KeyCode.G);
        internal static bool AzuCraftyBoxesPullOnOpen => _pullOnOpen?.Value ?? true;
        internal static bool PlanPreviewMeshMerge => _planPreviewMeshMerge?.Value ?? true;
        /// <summary>
        /// This relays the MeshMerge entry's SettingChanged with the original sender and arguments.
        /// Listeners can subscribe before Bind runs, because the event is static.
        /// </summary>
        internal static event EventHandler PlanPreviewMeshMergeChanged;

        internal static void Bind(ConfigFile config)
        {
            _chestConfirmHotkey = config.Bind("Chests", "ConfirmHotkey", new KeyboardShortcut(KeyCode.G),
                "Hold while interacting with a plan or store chest to confirm it.");
            _pullOnOpen = config.Bind("Chests", "PullMaterialsOnOpen", true,
                "Move missing materials from the player into a plan or purchase chest when it is opened.");
            _planPreviewMeshMerge = config.Bind("Preview", "MeshMerge", true,
                "Merge the meshes of plan previews into batches.");
            _planPreviewMeshMerge.SettingChanged += (sender, args) => PlanPreviewMeshMergeChanged?.Invoke(sender, args);
        }
    }

    internal static class HomesteadLocalization
    {
        /// <summary>
        /// A key that is not listed passes through Text unchanged. For example, Text("hs_other")
        /// returns "hs_other", and Text(null) returns null.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["hs_store_purchase_recovered"] = "A paid blueprint purchase was recovered.",
            ["hs_blueprint_confirmation_incomplete"] = "The blueprint confirmation could not be completed.",
            ["hs_store_payout_deposit_blocked"] = "Payout chests only give out.",
            ["hs_plan_unset"] = "No blueprint is set.",
            ["hs_store_payout"] = "Payout chest",
            ["hs_store_unpriced"] = "No price is set.",
            ["hs_store_no_listing"] = "No priced blueprint is near.",
            ["hs_store_price"] = "Price:",
            ["hs_store_paid"] = "Paid in full.",
            ["hs_store_purchase_confirmed"] = "The blueprint is bought.",
            ["hs_store_offer_changed"] = "The offer has changed.",
            ["hs_store_unpaid"] = "The price is not paid in full.",
            ["hs_store_no_payout"] = "The seller has no payout chest.",
            ["hs_plan_missing"] = "Missing:",
            ["hs_plan_ready"] = "All materials are in place.",
            ["hs_plan_built"] = "The plan is built.",
        };

        /// <summary>The text of the key, or the key itself when it has none.</summary>
        internal static string Text(string key) => key != null && Texts.TryGetValue(key, out string text) ? text : key;
    }

    internal static class HomesteadYaml
    {
        /// <summary>
        /// NullNamingConvention keeps property names as written, so YAML keys such as Pieces,
        /// Prefab and Rotation match the C# names exactly.
        /// </summary>
        private static readonly ISerializer Serializer = new SerializerBuilder()
            .WithNamingConvention(NullNamingConvention.Instance).Build();
        /// <summary>
        /// IgnoreUnmatchedProperties lets text with extra keys load. Those keys are dropped instead
        /// of making the read throw.
        /// </summary>
        private static readonly IDeserializer Deserializer = new DeserializerBuilder()
            .WithNamingConvention(NullNamingConvention.Instance).IgnoreUnmatchedProperties().Build();

        internal static string Serialize(object value) => Serializer.Serialize(value);

        /// <summary>
        /// Callers treat a null result as no data. Blueprint loading then fails, and amount reading
        /// falls back to an empty dictionary.
        /// </summary>
        internal static T Deserialize<T>(string yaml) => Deserializer.Deserialize<T>(yaml);
    }
}
