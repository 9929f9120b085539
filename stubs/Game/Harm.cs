// Stands in for the game's harm: a hit and its kind, things that can be destroyed, a melee
// swing's hit points, trees and other destructibles with health that leave the world through
// the scene, fire and sparks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Burning, Impact, Tree, Structural, Turret, Catapult, CinderFire }
    public HitType m_hitType;
    public float m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public class Attack
{
    public Humanoid m_character;
    private readonly List<GameObject> m_hitPoints = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddHitPoint(GameObject go, Collider collider, Vector3 point)
    {
        m_hitPoints.Add(go);
    }

    // Each object the swing lands on takes a player's hit from what is in hand.
    internal void DoMeleeAttack(GameObject go, Collider collider, Vector3 point)
    {
        m_hitPoints.Clear();
        AddHitPoint(go, collider, point);
        ItemDrop.ItemData weapon = m_character.GetRightItem();
        foreach (GameObject hit in m_hitPoints)
            hit.GetComponentInParent<IDestructible>()?.Damage(new HitData
            {
                m_hitType = HitData.HitType.PlayerHit, m_damage = weapon != null ? weapon.m_shared.m_damage : 5f, m_attacker = m_character
            });
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Unlike the game, the hit's damage comes off whole, with no tool tier or damage modifier
        // checked.
        m_health -= hit.m_damage;
        if (m_health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 20f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public DestructibleType GetDestructibleType() => m_destructibleType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_health -= hit.m_damage;
        if (m_health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Fire : MonoBehaviour
{
    public float m_damage = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(IDestructible toHit)
    {
        toHit.Damage(new HitData { m_hitType = HitData.HitType.Burning, m_damage = m_damage });
    }
}

public static class Cinder
{
    // A spark can light what can be destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanBurn(Collider collider, Vector3 point)
    {
        return collider != null && collider.GetComponentInParent<IDestructible>() != null;
    }
}
