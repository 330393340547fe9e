/*
 * Adds a page to the Texts dialog that lists the pacts taken this session and sums their stat
 * changes. A Harmony postfix runs after the dialog fills its private list and inserts the page
 * there. BuildBody reads the taken list, draw-pending flag, idle state and countdown from
 * HelsSpellManager. It uses AppendPct and AppendFlat to print the summed effect rows. Any
 * exception is logged as a warning. The list is changed only if the insert is reached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace RenriVan.Episode3.HelsSpell
{
    // The pinned pacts show as their own chapter in the Texts dialog. We Postfix its private
    // UpdateTextsList() to slot a "Hel's Spells" page in near the top, reading the live session
    // taken-list, and "none yet" if no pact was taken. Any failure just leaves the book as it was.
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    public static class HelsSpellCompendium
    {
        /// <summary>
        /// Harmony fills ___m_texts from the dialog's private m_texts field by name, so changing
        /// this list in place changes what the dialog shows.
        /// </summary>
        static void Postfix(List<TextsDialog.TextInfo> ___m_texts)
        {
            try
            {
                // A missing config entry counts as enabled; only an explicit false hides the page.
                if (Episode3Config.HelsSpellEnabled != null && !Episode3Config.HelsSpellEnabled.Value) return;
                if (___m_texts == null) return;
                var page = new TextsDialog.TextInfo("<color=#B07FD0>Hel's Spells</color>", BuildBody());
                // With an empty list the page goes at index 0; with five entries it goes at index
                // 1 and becomes the second page.
                int idx = Mathf.Min(1, ___m_texts.Count); // keep the first page first when present
                ___m_texts.Insert(idx, page);
            }
            catch (Exception e)
            {
                // The null-conditional call keeps a missing logger from throwing inside the catch
                // block.
                Episode3Core.Log?.LogWarning("[HelsSpell] compendium page failed: " + e.Message);
            }
        }

        private static string BuildBody()
        {
            List<HelsSpellCards.Spell> taken = HelsSpellManager.Taken;
            var sb = new System.Text.StringBuilder(1024);
            sb.AppendLine("<color=#B07FD0>Hel's bargains stacked this session.</color>");
            sb.AppendLine("<color=#9A9380><i>Pacts last until logout — every login is a fresh run.</i></color>");
            sb.AppendLine();

            // A pending draw takes priority over the countdown. The countdown is shown only when
            // pacts exist or the manager is not idle. For example, 61 seconds remaining gives
            // 61/60 ≈ 1.02, which rounds up to "~2 min".
            if (HelsSpellManager.DrawPending)
                sb.AppendLine("<color=#D8A0FF>A bargain awaits — open the draw and choose.</color>").AppendLine();
            else if (taken.Count > 0 || !HelsSpellManager.IsIdle)
                sb.AppendLine("<color=#9A9380>Next pact in ~" + Mathf.CeilToInt(HelsSpellManager.SecondsRemaining / 60f) + " min of active play.</color>").AppendLine();

            if (taken.Count == 0)
            {
                sb.AppendLine("No pacts taken yet.");
                sb.AppendLine();
                sb.AppendLine("<color=#9A9380>Keep playing and Hel will make you an offer:");
                sb.AppendLine("three spells, each a real boon tied to a real bane.</color>");
                return sb.ToString();
            }

            // The number shown comes from the list index, so a skipped null entry leaves a gap in
            // the numbering.
            for (int i = 0; i < taken.Count; i++)
            {
                var s = taken[i];
                if (s == null) continue;
                sb.AppendLine("<color=#B07FD0><b>" + (i + 1) + ".  " + s.Name + "</b></color>");
                if (!string.IsNullOrEmpty(s.Desc)) sb.AppendLine("<color=#8A8674><i>" + s.Desc + "</i></color>");
                sb.AppendLine("<color=#9FE0A0>" + s.Boon + "</color>   <color=#FF8A5A>" + s.Bane + "</color>");
                sb.AppendLine();
            }

            // Net effect of the stack in player terms, so the page also reads as ongoing status.
            float net_ms = 0f, net_carry = 0f, reg = 0f, sta = 0f, eit = 0f, arm = 0f, noise = 0f, stealth = 0f, run = 0f, skill = 0f, fall = 0f, dmg = 0f, dmgTaken = 0f;
            // Each field is summed over the non-null pacts. Rows printed with AppendPct treat the
            // sum as a fraction, so 0.1 shows as +10%. Carry weight and armour are printed as
            // whole units.
            foreach (var s in taken)
            {
                if (s == null) continue;
                net_ms += s.Speed; net_carry += s.CarryWeight; reg += s.HpRegen; sta += s.StamRegen; eit += s.EitrRegen; arm += s.Armor;
                noise += s.Noise; stealth += s.Stealth; run += s.RunStamDrain; skill += s.RaiseSkill; fall += s.FallDamage;
                dmg += s.DamageDealt; dmgTaken += s.DamageTaken;
            }
            sb.AppendLine("<color=#FFD86A><b>Net effect of the stack</b></color>");
            AppendPct(sb, "Movement speed", net_ms);
            AppendFlat(sb, "Carry weight", net_carry);
            AppendPct(sb, "Health regen", reg);
            AppendPct(sb, "Stamina regen", sta);
            AppendPct(sb, "Eitr regen", eit);
            AppendFlat(sb, "Armour", arm);
            AppendPct(sb, "Damage dealt", dmg);
            AppendPct(sb, "Damage taken", dmgTaken, badWhenPositive: true);
            AppendPct(sb, "Noise", noise, badWhenPositive: true);
            AppendPct(sb, "Stealth", stealth);
            AppendPct(sb, "Run stamina cost", run, badWhenPositive: true);
            AppendPct(sb, "Skill gain", skill);
            AppendPct(sb, "Fall damage", fall, badWhenPositive: true);
            return sb.ToString();
        }

        /// <summary>
        /// With badWhenPositive false, v = 0.15 prints a green "+15%". With it true, such as for
        /// damage taken, the same value prints orange. Sums whose absolute value is below 0.001 are
        /// left out, and the "0" format rounds to a whole percent.
        /// </summary>
        private static void AppendPct(System.Text.StringBuilder sb, string label, float v, bool badWhenPositive = false)
        {
            if (Mathf.Abs(v) < 0.001f) return;
            bool good = badWhenPositive ? v < 0f : v > 0f;
            sb.AppendLine(label + ": <color=" + (good ? "#9FE0A0" : "#FF8A5A") + ">" + (v >= 0f ? "+" : "") + (v * 100f).ToString("0") + "%</color>");
        }
        private static void AppendFlat(System.Text.StringBuilder sb, string label, float v)
        {
            if (Mathf.Abs(v) < 0.001f) return;
            // Unlike AppendPct, a positive flat value is always shown as good.
            sb.AppendLine(label + ": <color=" + (v > 0f ? "#9FE0A0" : "#FF8A5A") + ">" + (v >= 0f ? "+" : "") + v.ToString("0") + "</color>");
        }
    }
}
