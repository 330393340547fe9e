// ============================================================
//  RENRIVAN — Discord message formatter (Norse)
//  All user-facing text goes through here.
// ============================================================

using System;
using System.Collections.Generic;

namespace RenriVan.Episode3.Integrations
{
    /// <summary>
    /// Norse-flavoured message pools. Each event type has several templates;
    /// we round-robin so the feed doesn't feel copy-pasted.
    /// </summary>
    public static class DiscordMessages
    {
        /// <summary>
        /// A single Random instance serves every pool, so picks for different event types draw from
        /// one shared sequence.
        /// </summary>
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Maps each pool key to the index it returned last time, so the next pick for that key can
        /// avoid repeating it.
        /// </summary>
        private static readonly Dictionary<string, int> _last = new Dictionary<string, int>();

        /// <summary>
        /// With a pool of 8 and a stored last index of 3, Next(8) is redrawn until the result is
        /// not 3, and the new index then replaces 3. A null or empty pool returns "", which Enqueue
        /// drops. A one-element pool returns early because the retry loop could never end if last
        /// were 0.
        /// </summary>
        private static string Pick(string key, string[] pool)
        {
            if (pool == null || pool.Length == 0) return "";
            if (pool.Length == 1) return pool[0];

            // When the key is absent, last stays 0, so the first pick for a key also avoids index
            // 0.
            _last.TryGetValue(key, out int last);
            int idx;
            do { idx = _rng.Next(pool.Length); } while (idx == last);
            _last[key] = idx;
            return pool[idx];
        }

        /// <summary>
        /// The template array is rebuilt on every call, and {0} is replaced with the player name.
        /// </summary>
        public static string Login(string name) => string.Format(Pick("login", new[]
        {
            "🛡️ **{0}** has sailed into the realm.",
            "⚓ A longship lands — **{0}** steps ashore.",
            "🔥 **{0}** stokes the hearth and joins the saga.",
            "🌅 The gods stir: **{0}** has awoken in Midgard.",
            "🪓 **{0}** answers the horn and enters the world.",
            "⚔️ **{0}** has joined the fray.",
            "🐺 The wolves howl — **{0}** is among us again.",
            "✨ **{0}** materialises by the eternal flame."
        }), name);

        public static string Logout(string name) => string.Format(Pick("logout", new[]
        {
            "🌙 **{0}** retires to the mead hall.",
            "⚓ **{0}** sets sail for distant shores.",
            "💤 **{0}** fades into the mist.",
            "🚪 **{0}** has left the realm.",
            "🍺 **{0}** logs off to drink with the ancestors.",
            "🌫️ The fog takes **{0}** — until next time.",
            "🛶 **{0}** rows off into the night."
        }), name);

        public static string Death(string name) => string.Format(Pick("death", new[]
        {
            "💀 **{0}** has fallen. Valhalla awaits… maybe.",
            "⚰️ **{0}** met a grisly end. The crows feast.",
            "🪦 Here lies **{0}**, slain in the wilds.",
            "😵 **{0}** was sent to meet Hel.",
            "🩸 **{0}** has died — go fetch your gravestone, Viking.",
            "🔥 **{0}** burns on the pyre. F.",
            "⚡ Odin frowns: **{0}** has perished.",
            "🦴 **{0}** is no more. Skål to a short life."
        }), name);

        /// <summary>
        /// The shout text goes in as a format argument rather than into the format string, so
        /// braces typed by a player cannot break string.Format.
        /// </summary>
        public static string Shout(string name, string text) => string.Format(Pick("shout", new[]
        {
            "📣 **{0}** shouts: \"{1}\"",
            "🗣️ **{0}** bellows across the land: \"{1}\"",
            "📢 From the rooftops, **{0}**: \"{1}\"",
            "💬 **{0}** raises their voice: \"{1}\"",
            "🔊 **{0}** cries out: \"{1}\""
        }), name, text);

        /// <summary>
        /// Produces a string such as "🎺 Horns sound: **X** has started!" for an event named X.
        /// </summary>
        public static string Event(string eventName) => string.Format(Pick("event", new[]
        {
            "🌀 **{0}** has begun! Seek your fortune.",
            "⚡ The world trembles — **{0}** is underway!",
            "🎺 Horns sound: **{0}** has started!",
            "🔥 **{0}** ignites across the realm!",
            "🌟 A new happening: **{0}**! Don't miss it.",
            "🗺️ **{0}** stirs in the wilds — gather your kin!"
        }), eventName);

        /// <summary>
        /// The tier number fills {1}, so Tier("X", 3) yields text such as "**X** has reached **Tier
        /// 3**".
        /// </summary>
        public static string Tier(string name, int tier) => string.Format(Pick("tier", new[]
        {
            "📈 **{0}** ascends to **Tier {1}**! The jarls take note.",
            "👑 **{0}** has reached **Tier {1}** — power grows.",
            "🏆 Capital triumph: **{0}** hits **Tier {1}**!",
            "⭐ **{0}** climbs to **Tier {1}** on the ledger.",
            "💰 **{0}** banks enough glory for **Tier {1}**!",
            "🔱 **{0}** is now **Tier {1}**. Hel's Ledger approves."
        }), name, tier);
    }
}
