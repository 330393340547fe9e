using System.Collections.Generic;
using RenriVan.Episode3.SkillTree;
using RenriVan.Episode3.Unions;
using UnityEngine;
using UnityEngine.UI;

namespace RenriVan.Episode3.UI;

/// <summary>
/// Brightens the route of the hovered skill node: its ring and the rings of every node it needs
/// (its prerequisites, back to the branch root) switch to their lit colour; all other rings show
/// their normal state (lit when unlocked, dim otherwise). <see cref="SkillHoverWatcher"/> sets
/// <see cref="HoveredNodeId"/>.
/// </summary>
public class SkillTreeHoverController : MonoBehaviour
{
    public Episode3HUD Hud;
    public RectTransform Content;

    /// <summary>The node under the pointer, or null.</summary>
    public static string HoveredNodeId;

    private class Ring
    {
        public UnionType Union;
        public Image Image;
        public Color Lit, Dim;
        public bool Unlocked;
    }

    private readonly Dictionary<string, Ring> _rings = new Dictionary<string, Ring>();
    private string _applied;

    public void Add(string id, UnionType union, Image ring, Color lit, Color dim, bool unlocked)
    {
        if (string.IsNullOrEmpty(id) || ring == null) return;
        _rings[id] = new Ring { Union = union, Image = ring, Lit = lit, Dim = dim, Unlocked = unlocked };
    }

    private void Update()
    {
        if (HoveredNodeId == _applied) return;
        _applied = HoveredNodeId;
        var route = Route(_applied);
        foreach (var kv in _rings)
        {
            var r = kv.Value;
            if (r.Image == null) continue;
            r.Image.color = route.Contains(kv.Key) || r.Unlocked ? r.Lit : r.Dim;
        }
    }

    /// <summary>The node and, transitively, all its prerequisites.</summary>
    private static HashSet<string> Route(string id)
    {
        var set = new HashSet<string>();
        var stack = new Stack<string>();
        if (!string.IsNullOrEmpty(id)) stack.Push(id);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            if (!set.Add(cur)) continue;
            var node = SkillTreeRegistry.Get(cur);
            if (node?.Prereqs == null) continue;
            foreach (var p in node.Prereqs) if (!string.IsNullOrEmpty(p)) stack.Push(p);
        }
        return set;
    }
}
