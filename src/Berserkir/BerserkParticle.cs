using UnityEngine;

namespace Berserkir
{
    /// <summary>
    /// Small hit splash played where a berserk hit lands, facing along the hit direction.
    /// </summary>
    public static class BerserkParticle
    {
        private const string SplashPrefab = "vfx_HitSparks";

        public static void SpawnHitSplash(Vector3 hitPoint, Vector3 hitDir)
        {
            // Any prefab name not in ZNetScene is skipped without an effect.
            GameObject prefab = ZNetScene.instance?.GetPrefab(SplashPrefab);
            if (prefab == null) return;

            // Same inactive-holder pattern as SpawnVfxAt: prefab scripts stay dormant while the
            // network components are removed, then the bare effect is detached and activated.
            GameObject holder = new GameObject("_vfxHolder");
            holder.SetActive(false);

            GameObject vfx = Object.Instantiate(prefab, holder.transform);
            vfx.transform.position = hitPoint;
            vfx.transform.rotation = hitDir != Vector3.zero ? Quaternion.LookRotation(-hitDir) : Quaternion.identity;

            foreach (var zn in vfx.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(zn);
            foreach (var zs in vfx.GetComponentsInChildren<ZSyncTransform>(true))
                Object.DestroyImmediate(zs);

            vfx.transform.SetParent(null);
            Object.DestroyImmediate(holder);
            vfx.SetActive(true);
            Object.Destroy(vfx, 2f);
        }
    }
}
