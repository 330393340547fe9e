using AuroraEventManager.Core;
using UnityEngine;

namespace RenriVan.Episode3.Capital
{
    /// <summary>
    /// Tier-up reward: each tier gained puts one random resource stack, scaled by the tier, into the
    /// player's activity crate and shows a short top-left note.
    /// </summary>
    public static class TierReward
    {
        // reward pool: one entry is picked per tier gained; its quantity is scaled by the new tier.
        private static readonly (string prefab, int qty)[] Pool =
        {
            ("Coins", 100),
            ("Wood", 50),
            ("Stone", 50),
            ("FineWood", 25),
            ("Coal", 20),
            ("Iron", 4),
            ("Bronze", 4),
            ("Resin", 15),
            ("DeerHide", 10),
            ("SurtlingCore", 3),
            ("Ruby", 1),
            ("SilverNecklace", 1),
            ("Amber", 3),
            ("ElderBark", 20),
            ("Feathers", 10),
        };

        /// <summary>Picks a random pool entry, scales it by the tier (at least 1) and adds it to the player's activity crate.</summary>
        public static void Grant(Player p, int newTier)
        {
            if (p == null) return;
            // With no crate manager there is nowhere to deliver to, so nothing is granted and no
            // note is shown.
            var crate = AuroraEventManager.Core.ActivityCrateManager.Instance; if (crate == null) return;
            try
            {
                // Random.Range with int bounds excludes the upper bound, so every pool index
                // including the last can be picked and none past it.
                var (pickName, pickQty) = Pool[Random.Range(0, Pool.Length)];
                // The tier is clamped to 1..20 before the integer halving, so the multiplier tops
                // out at tier 20. Example: Iron 4 at tier 3 gives 4*3/2 = 6, and Ruby 1 at tier 1
                // gives 0, which Max lifts to 1.
                int added = System.Math.Max(1, pickQty * Mathf.Clamp(newTier, 1, 20) / 2);
                crate.AddItemToCrate(p.GetPlayerName(), pickName, added);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"<color=#FFD86A>Tier {newTier} reward</color> delivered to your Activity Crate!");
            }
            catch (System.Exception e) { Episode3Core.Log?.LogWarning("[TierReward] " + e.Message); }
        }
    }

    /// <summary>Level-up FX: top-left note in the union color + tinted sparkle burst + sfx.</summary>
    public static class TierUpEffect
    {
        public static void Trigger(Player p, int newTier, Color unionColor)
        {
            if (p == null) return;
            try
            {
                // ToHtmlStringRGB drops alpha and returns six hex digits without '#', which the
                // rich-text color tag needs.
                string hex = "#" + ColorUtility.ToHtmlStringRGB(unionColor);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"<color={hex}>You have reached Tier {newTier}</color>");

            }
            catch { }
            // This sits outside the message try, so a failure in the HUD note still lets the
            // sparkles and sound play.
            SpawnSparkles(p.transform.position, unionColor);
            // local sfx: best-effort, just don't throw.
            try { var aud = p.GetComponent<AudioSource>(); if (aud != null && aud.clip != null) aud.PlayOneShot(aud.clip, 0.6f); } catch { }
        }

        private static void SpawnSparkles(Vector3 pos, Color tint)
        {
            try
            {
                // borrow a vanilla effect prefab; fall back to a second one; skip if unavailable.
                var src = ZNetScene.instance?.GetPrefab("fx_GP_Player")
                          ?? ZNetScene.instance?.GetPrefab("vfx_Place_workbench");
                if (src == null) return;

                // clone inside an inactive holder so Awake/OnEnable don't run yet, then strip the
                // networked components so the clone is purely visual.
                var holder = new GameObject("_tierfx");
                // The holder is inactive before Instantiate, so the clone starts inactive and none
                // of its Awake or OnEnable code runs while networked parts are still attached.
                holder.SetActive(false);
                var go = Object.Instantiate(src, holder.transform);
                go.transform.position = pos;
                // DestroyImmediate is used because Destroy is deferred, and the parts would still
                // exist when the clone is activated.
                foreach (var nv in go.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(nv);
                foreach (var st in go.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(st);
                foreach (var sa in go.GetComponentsInChildren<ZSyncAnimation>(true)) Object.DestroyImmediate(sa);
                // tint the burst with the union color.
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // ps.main is a struct handle, and setting startColor through it writes
                    // straight into the particle system.
                    var m = ps.main;
                    m.startColor = tint;
                }
                // The clone must be unparented before the holder is destroyed, or it would be
                // destroyed along with it.
                go.transform.SetParent(null);                 // detach from the holder while still inactive
                Object.DestroyImmediate(holder);              // remove the holder (clone has no parent)
                go.SetActive(true);                           // now awakens with only the visual components left
                // The visual clone is never synced, so it is removed locally after 5 seconds.
                Object.Destroy(go, 5f);
            }
            catch { /* FX are best-effort; never break the game for them */ }
        }
    }

    /// <summary>World-space text that pops in, floats up ~1.4m over 2.2s while fading out, then destroys itself.</summary>
    public class WorldFadeText : MonoBehaviour
    {
        private const float Lifetime = 2.2f, RiseDistance = 1.4f;
        private float _age;
        private Vector3 _start;
        private UnityEngine.UI.Text _text;
        private CanvasGroup _group;

        public static void Show(Vector3 worldPos, string text, Color color)
        {
            var go = new GameObject("CapitalFadeText");
            go.transform.position = worldPos;
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 5500;
            var rt = canvas.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(2.4f, 0.6f);
            // With a 0.0045 scale the 300x80 text rect shows at about 1.35m by 0.36m in the world.
            rt.localScale = Vector3.one * 0.0045f;
            var tgo = new GameObject("Text");
            tgo.transform.SetParent(go.transform, false);
            var t = tgo.AddComponent<UnityEngine.UI.Text>();
            t.text = text;
            t.alignment = TextAnchor.MiddleCenter;
            t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = 28;
            t.color = color;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.fontStyle = FontStyle.Bold;
            var trt = tgo.GetComponent<RectTransform>();
            trt.sizeDelta = new Vector2(300f, 80f);
            // black outline so the text reads on bright ground.
            var olColor = new Color(0f, 0f, 0f, 0.85f);
            var ol = tgo.gameObject.AddComponent<UnityEngine.UI.Outline>();
            ol.effectColor = olColor;
            ol.effectDistance = new Vector2(1.5f, -1.5f);
            var cg = go.AddComponent<CanvasGroup>();
            // The group starts fully transparent, and Update fades it in so there is no one-frame
            // flash at full alpha.
            cg.alpha = 0f;
            cg.blocksRaycasts = cg.interactable = false;
            var fadeText = go.AddComponent<WorldFadeText>();
            fadeText._start = worldPos;
            fadeText._text = t;
            fadeText._group = cg;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = _age / Lifetime;
            if (t >= 1f) { Destroy(gameObject); return; }
            transform.position = _start + Vector3.up * (t * RiseDistance);
            // Alpha rises to full in the first 8% of the lifetime, holds until 40%, then falls to
            // 0 linearly. At t=0.7 it is 1-(0.3/0.6)=0.5.
            _group.alpha = (t < 0.08f) ? (t / 0.08f) : Mathf.Clamp01(1f - ((t - 0.4f) / 0.6f));
            var cam = Utils.GetMainCamera();
            // The text faces away from the camera, which is the direction that shows UI text
            // unmirrored.
            if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }
}
