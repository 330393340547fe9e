using UnityEngine;

namespace AuroraEventManager.Core
{
    /// <summary>
    /// Base of every scheduled event. EventManagerCore checks CanStart, sets the target for
    /// player events, checks CanTrigger, then calls Start; while active it calls Update each frame.
    /// </summary>
    public abstract class BaseEvent
    {
        public abstract string EventId { get; }
        public abstract string EventName { get; }

        // Events that never set a config still get the defaults, so the scheduler can read it.
        public EventConfig Config { get; protected set; } = new EventConfig();
        public bool IsActive { get; protected set; }
        public Vector3 TargetPosition { get; set; } = Vector3.zero;
        public string TargetPlayerName { get; set; }

        /// <summary>
        /// IsActive is set before OnEventStart, so instant events may call Stop from inside it.
        /// </summary>
        public void Start()
        {
            IsActive = true;
            Debug.Log($"[AuroraEventManager] Event started: {EventName}");
            OnEventStart();
        }

        /// <summary>
        /// Runs OnEventStop once per run; a second Stop does nothing.
        /// </summary>
        public void Stop()
        {
            if (!IsActive) return;
            IsActive = false;
            OnEventStop();
        }

        public void Update()
        {
            if (!IsActive) return;
            OnEventUpdate();
        }

        public virtual bool CanStart()
        {
            if (Config == null || !Config.Enabled) return false;
            if (IsActive) return false;
            return HasMinPlayers(Config.MinPlayers);
        }

        public virtual bool CanTrigger()
        {
            if (Config != null && Config.RequiresTargetPlayer && string.IsNullOrEmpty(TargetPlayerName))
                return false;
            return true;
        }

        public virtual void OnPlayerChat(string playerName, string message)
        {
        }

        protected abstract void OnEventStart();
        protected abstract void OnEventStop();
        protected abstract void OnEventUpdate();

        /// <summary>
        /// Announces to every player; a colour (name or #hex) wraps the whole text.
        /// </summary>
        protected void SendEventShout(string message, string color = null)
        {
            if (!string.IsNullOrEmpty(color))
                message = $"<color={color}>{message}</color>";
            RewardHandler.SendGlobalMessage(message);
        }

        /// <summary>
        /// Players online: the remote peers plus the host's own player, which GetPeers does not list.
        /// </summary>
        protected bool HasMinPlayers(int count)
        {
            int players = ZNet.instance?.GetPeers()?.Count ?? 0;
            if (Player.m_localPlayer != null) players++;
            return players >= count;
        }

        /// <summary>
        /// Monsters are not spawned beside a workbench.
        /// </summary>
        protected bool IsValidMonsterEventLocation(Vector3 position)
        {
            return !CraftingStation.HaveBuildStationInRange("$piece_workbench", position);
        }

        protected void GiveRewardToPlayer(string playerName, string itemName, int amount)
        {
            RewardHandler.GiveItemToPlayer(playerName, itemName, amount);
        }
    }
}
