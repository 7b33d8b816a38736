// Stand-in for the game's Container, Piece, PrivateArea (wards), Ship and Vagon: chests with their
// inventory, who built them and who may open them, written for this project from the bundle's
// callers.
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Vagon m_wagon;
    public Piece m_piece;
    public ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
    }

    // Without a network view (nothing synced) the chest is this client's own.
    public bool IsOwner()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview == null || m_nview.IsOwner();
    }

    // A public chest is open to all; a private one only to the player who built it. Inside an
    // active ward, only to the players that ward permits.
    public bool CheckAccess(long playerID)
    {
        if (!PrivateArea.Permits(transform.position, 0f, playerID)) return false;
        if (m_privacy == PrivacySetting.Public) return true;
        if (m_piece == null) m_piece = GetComponentInParent<Piece>();
        return m_piece != null && m_piece.GetCreator() == playerID;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    private long m_creator;

    public long GetCreator() => m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0;
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    public Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsEnabled() => m_enabled;

    public bool IsPermitted(long playerID)
    {
        if (m_piece == null) m_piece = GetComponent<Piece>();
        return (m_piece != null && m_piece.GetCreator() == playerID) || m_permitted.Contains(playerID);
    }

    // Whether the local player may act at point: every active ward that reaches it must permit them.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        Permits(point, radius, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);

    // No active ward covering the point (within radius) shuts the player out.
    internal static bool Permits(Vector3 point, float radius, long playerID)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled()) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.IsPermitted(playerID)) return false;
        }
        return true;
    }
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}
