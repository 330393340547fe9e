// Stand-in for the game (Valheim): syncs an object's transform over the network (nothing to sync in one process).
public class ZSyncTransform : UnityEngine.MonoBehaviour { }
