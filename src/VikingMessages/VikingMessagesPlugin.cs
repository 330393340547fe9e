using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RenriVan;
using UnityEngine;

namespace VikingMessages
{
    /// <summary>
    /// Viking Messages: players spend a Message Glyph to leave a templated message on a glowing
    /// stone; others read it, see the author's phantom and appraise or disparage it, and the
    /// best-rated authors top the leaderboard (F7).
    /// </summary>
    public class VikingMessagesPlugin : MonoBehaviour
    {
        public const string PluginGUID = "aurora.vikingmessages";
        public const string PluginName = "VikingMessages";
        public const string GlyphPrefabName = "MessageGlyph";

        public static VikingMessagesPlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        /// <summary>A message whose reputation falls to this value or below is removed.</summary>
        public static ConfigEntry<int> MinReputation;

        /// <summary>
        /// Template of the stone that stands for one message. It is not networked: every machine
        /// instantiates its own copy per synced message and activates it.
        /// </summary>
        public static GameObject MessageStonePrefab { get; private set; }

        internal ConfigFile Config;
        private Harmony _harmony;
        private static bool _glyphRegistered;

        public void Boot(CoreContext ctx)
        {
            Instance = this;
            Log = BepInEx.Logging.Logger.CreateLogSource(PluginName);
            Config = new ConfigFile(AuroraPaths.ConfigFile(PluginGUID + ".cfg"), true);

            MinReputation = Config.Bind("General", "MinReputation", -5,
                "A message whose reputation falls to this value or below is removed.");

            _harmony = new Harmony(PluginGUID);
            HarmonyUtil.PatchAllInNamespace(_harmony, PluginName);

            // Templates first: MessageUI reads them in its Awake.
            MessageTemplates.Initialize();
            MessageManagerAlt.Initialize();

            MessageStonePrefab = CreateMessageStonePrefab();
            PrefabManager.OnVanillaPrefabsAvailable += RegisterGlyphItem;

            // The create/read panels only exist where there is a screen.
            if (!ctx.IsDedicatedServer) gameObject.AddComponent<MessageUI>();

            Log.LogInfo($"{PluginName} loaded.");
        }

        private void Update()
        {
            // Also without any peer joining (a solo host) the message RPCs must exist; this does
            // nothing once they are registered on the current routed-RPC instance.
            MessageManagerAlt.RegisterRPCs();
            // LeaderboardManager is static, so its key handling runs from here.
            LeaderboardManager.Update();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// A stone body with a collider (so it can be hovered and interacted with), a child light
        /// that MessageStone pulses, and the MessageStone itself. Kept inactive as a template.
        /// </summary>
        private static GameObject CreateMessageStonePrefab()
        {
            GameObject stone = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            stone.name = "MessageStone";
            // Inactive, so the template itself never shows, pulses or is found as a placed stone.
            stone.SetActive(false);
            DontDestroyOnLoad(stone);
            stone.transform.localScale = new Vector3(0.5f, 0.4f, 0.5f);

            // The light must exist before MessageStone wakes, because its Awake looks it up.
            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(stone.transform, false);
            glow.transform.localPosition = new Vector3(0f, 2f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.7f, 0.85f, 1f);
            light.intensity = 1.38f;
            light.range = 4.4f;

            stone.AddComponent<MessageStone>();
            return stone;
        }

        /// <summary>
        /// The glyph a player uses to place a message. Cloned from a vanilla item once the vanilla
        /// prefabs are available; its prefab name is what the glyph patches look for.
        /// </summary>
        private static void RegisterGlyphItem()
        {
            if (_glyphRegistered) return;
            try
            {
                var cfg = new ItemConfig
                {
                    Name = "Message Glyph",
                    Description = "A rune-carved glyph. Use it to leave a message on a stone for other vikings to read and rate.",
                };
                var ci = new CustomItem(GlyphPrefabName, "Thunderstone", cfg);
                if (ci.ItemPrefab == null) { Log?.LogError("[MessageGlyph] clone failed."); return; }
                ci.ItemPrefab.AddComponent<MessageGlyphItem>();
                ItemManager.Instance.AddItem(ci);
                _glyphRegistered = true;
                Log?.LogInfo($"[MessageGlyph] item registered (prefab '{GlyphPrefabName}').");
            }
            catch (Exception e) { Log?.LogError($"[MessageGlyph] register failed: {e}"); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= RegisterGlyphItem; }
        }
    }
}
