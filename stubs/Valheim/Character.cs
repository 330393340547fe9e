// Stand-in for the game (Valheim): a living creature or player — health, faction, level, status effects, damage and death.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    // Monsters: the stand-in's single faction for every creature that is not a player.
    public enum Faction { Monsters, Players }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 2f;
    public float m_runSpeed = 4f;
    public float m_swimSpeed = 2f;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    private float m_currentHealth = -1f;
    private int m_level = 1;
    private bool m_tamed;
    private bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start() { }

    protected virtual void Update()
    {
        if (!m_dead) m_seman?.Update(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

    public ZDOID GetZDOID() => Zdo != null ? Zdo.m_uid : ZDOID.None;
    public long GetOwner() => Zdo != null ? Zdo.GetOwner() : 0L;
    public bool IsOwner() => m_nview == null || Zdo == null || m_nview.IsOwner();
    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan(this, m_nview));
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; Zdo?.Set("tamed", tamed); }
    public virtual bool InInterior() => transform.position.y > 3000f;
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public virtual bool IsAttached() => false;
    public virtual bool IsTeleporting() => false;

    public int GetLevel() => Zdo != null ? Zdo.GetInt("level", m_level) : m_level;
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        Zdo?.Set("level", m_level);
    }

    public virtual float GetMaxHealth() => m_health;

    public float GetHealth()
    {
        if (m_currentHealth < 0f) m_currentHealth = GetMaxHealth();
        return Zdo != null ? Zdo.GetFloat("health", m_currentHealth) : m_currentHealth;
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        Zdo?.Set("health", m_currentHealth);
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public bool IsDead() => m_dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        // This stub applies the hit locally and at once, whereas the game sends it through the
        // network view as an RPC to the character's owner.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_dead) return;
        Character attacker = hit.GetAttacker();
        m_seman?.OnDamaged(hit, attacker);
        m_seman?.ApplyDamageMods(ref hit.m_damage);
        OnDamaged(hit);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        if (IsPlayer() && ((Player)this).InGodMode()) return;
        SetHealth(GetHealth() - damage);
    }

    protected virtual void OnDamaged(HitData hit) { }

    // At zero health: the creature's drops, then the object is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        GetComponent<CharacterDrop>()?.OnDeath();
        if (IsPlayer()) return;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
    }

    // A hit's push makes the character stumble; the stand-in has no animation to play.
    public void Stagger(Vector3 forceDirection) { }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetNoiseRange() => 10f;

    // In water the character moves at its swim speed times its status effects' speed factors.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSwimSpeed()
    {
        float speed = m_swimSpeed;
        m_seman?.ModifySpeed(m_swimSpeed, ref speed);
        return speed;
    }
}
