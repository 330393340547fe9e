using UnityEngine;
using UnityEngine.UI;

namespace RenriVan.Episode3.UI;

/// <summary>A live turntable of the local Viking rendered into a RenderTexture
/// shown on a RawImage. We keep re-showing the renderers and give the camera a light.</summary>
public class CharacterPreview : MonoBehaviour {
    private Camera _cam; private RenderTexture _rt; private RawImage _img;
    public void Init(RawImage target) {
        _img = target;
        try {
            _rt = new RenderTexture(300, 600, 16, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
            GameObject go = new("AuroraCharCam");
            _cam = go.AddComponent<Camera>();
            _cam.targetTexture = _rt;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0, 0, 0, 0);
            _cam.cullingMask = MaskFor(new[] { "character", "item", "character_net", "character_ghost" });
            _cam.fieldOfView = 26f; _cam.nearClipPlane = 0.05f; _cam.farClipPlane = 14f; _cam.depth = -2f;
            // The camera is disabled so it draws only once per LateUpdate, after the avatar's
            // renderers have been forced on.
            _cam.enabled = false; // render explicitly, after the player is forced visible
            var l = go.AddComponent<Light>(); l.type = LightType.Point;
            l.range = 6f; l.intensity = 4.5f; l.color = new Color(1f, 0.96f, 0.85f);
            // Lights the same layers the camera draws, so the point light does not also brighten
            // the surrounding scene.
            l.cullingMask = _cam.cullingMask;
            if (_img != null) { _img.texture = _rt; _img.color = Color.white; }
        } catch { /* preview must never break the menu */ }
    }
    private static int MaskFor(params string[] names) {
        int m = 0;
        foreach (var n in names) { int l = LayerMask.NameToLayer(n); if (l >= 0) m |= 1 << l; }
        // If none of the named layers exist, everything is drawn rather than an empty frame.
        return m == 0 ? -1 : m;
    }
    private void LateUpdate() {
        var p = Player.m_localPlayer; if (p == null || _cam == null) return;
        // Force the avatar's renderers back on and onto the player's own layer,
        // and make sure the camera renders that layer.
        int lyr = p.gameObject.layer;
        // Includes inactive children so renderers the game hid this frame are switched back on
        // before the explicit render.
        foreach (var smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            if (smr.gameObject.layer != lyr) smr.gameObject.layer = lyr;
            smr.updateWhenOffscreen = true; smr.forceRenderingOff = false; smr.enabled = true;
        }
        foreach (var mr in p.GetComponentsInChildren<MeshRenderer>(true)) {
            if (mr.gameObject.layer != lyr) mr.gameObject.layer = lyr;
            mr.forceRenderingOff = false; mr.enabled = true;
        }
        // The player's own layer may not be among the named layers, so it is added every frame.
        _cam.cullingMask |= (1 << lyr);
        Vector3 c = p.transform.position + Vector3.up * 0.95f;
        Vector3 fwd = p.transform.forward;
        // Camera sits 5 units in front of the player's facing, at about chest height plus 0.1,
        // looking back at the body centre.
        _cam.transform.position = c + fwd * 5.0f + Vector3.up * 0.10f;
        _cam.transform.rotation = Quaternion.LookRotation(c - _cam.transform.position, Vector3.up);
        _cam.Render();
    }
    private void OnDestroy() {
        if (_cam != null) Destroy(_cam.gameObject);
        // Release frees the GPU memory now; Destroy removes the texture object itself.
        if (_rt != null) { _rt.Release(); Destroy(_rt); }
    }
}
