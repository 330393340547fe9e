// Stand-in for the game (Valheim): NpcTalk — an NPC's (the trader's) greeting chatter; the code only finds and removes it by type.
using UnityEngine;

public class NpcTalk : MonoBehaviour { }
