/*
 * Charges coins to move a player to another union, subject to a cooldown and a crowding lock.
 * TrySwitch runs every check before changing anything and reports the first failure through msg.
 * It then takes the fee, writes the new union to both UnionMembership and the Episode3Manager
 * record, clears the record's unlocked skills and spent points, and saves.
 */
using System;
using UnityEngine;
using RenriVan.Episode3.War;

namespace RenriVan.Episode3.Unions
{
    /// <summary>Switch unions for a coin fee + cooldown.
    /// Resets the skill tree (points refunded).</summary>
    public static class UnionSwitch
    {
        /// <summary>
        /// Uses 5000 when the config entry is not bound.
        /// </summary>
        public static int Cost => Episode3Config.UnionSwitchCost != null
            ? Episode3Config.UnionSwitchCost.Value : 5000;

        /// <returns>true on success</returns>
        public static bool TrySwitch(Player p, UnionType target, out string msg)
        {
            msg = "";
            var mgr = Episode3Manager.Instance;
            if (p == null || mgr == null) { msg = "Not ready."; return false; }

            var cur = UnionMembership.GetUnion(p);
            if (target == UnionType.None)     { msg = "Pick a union."; return false; }
            if (target == cur)                { msg = "You're already in that union."; return false; }
            if (UnionBalance.IsLocked(target))
            { msg = "That union is too crowded right now."; return false; }

            var rec = mgr.GetOrCreateRecord(p.GetPlayerName());
            if (rec == null) { msg = "No record."; return false; }

            // Cooldown
            int cdDays = Episode3Config.UnionSwitchCooldownDays != null
                ? Episode3Config.UnionSwitchCooldownDays.Value : 7;
            // Zero ticks means this record has never switched, so no cooldown applies. Otherwise,
            // with a 7-day cooldown and a switch 2.5 days ago, left = 4.5 and the message reads
            // 4.5 day(s) left.
            if (rec.LastUnionSwitchTicks > 0)
            {
                var last = new DateTime(rec.LastUnionSwitchTicks, DateTimeKind.Utc);
                double left = cdDays - (DateTime.UtcNow - last).TotalDays;
                if (left > 0)
                {
                    msg = $"Union switch on cooldown — {left:F1} day(s) left.";
                    return false;
                }
            }

            // The coin count happens before any change, so a player who is short keeps everything.
            int coins = CountCoins(p);
            if (coins < Cost)
            { msg = $"You need {Cost:N0} coins (you have {coins:N0}).";
              return false; }

            // ---- Commit: remove fee, flip union, reset skill tree ----
            RemoveCoins(p, Cost);

            UnionMembership.SetUnion(p, target);
            mgr.SetUnion(p.GetPlayerName(), target);

            // Stored as UTC ticks, which is how the cooldown check rebuilds the time.
            rec.LastUnionSwitchTicks = DateTime.UtcNow.Ticks;
            if (rec.Capital != null)
            {
                rec.Capital.UnlockedSkills?.Clear();
                rec.Capital.SpentSkillPoints = 0; // refund points
            }
            mgr.MarkDirty();
            mgr.Save();

            var def = UnionRegistry.Get(target);
            msg = $"Switched to {def?.Name ?? target.ToString()}. -{Cost:N0} coins. " +
                  "Skill tree reset & points refunded.";
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, def != null ? "<color=" + def.ColorHex + ">You have joined the " + def.Name + "!</color>\n<size=14>Skill tree reset.</size>" : "Union switched.", 0, null, false);
            return true;
        }

        // ---- coin helpers ----

        public static int CountCoins(Player p)
        {
            // Sums m_stack over every item whose shared name is the coin token, so stacks of 999,
            // 999 and 2 count as 2000. A null player or inventory counts as zero.
            var inv = p?.GetInventory();
            if (inv == null) return 0;
            int n = 0;
            foreach (var item in inv.GetAllItems())
                if (item?.m_shared != null && item.m_shared.m_name == "$item_coins")
                    n += item.m_stack;
            return n;
        }

        public static void RemoveCoins(Player p, int amount)
        {
            var inv = p?.GetInventory();
            // Does nothing for a null inventory or an amount of zero or less.
            if (inv == null || amount <= 0) return;
            inv.RemoveItem("$item_coins", amount);
        }
    }
}
