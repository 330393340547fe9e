// Stand-in for the game (Valheim): syncs a character's animator over the network (nothing to sync in one process).
public class ZSyncAnimation : UnityEngine.MonoBehaviour { }
