// Stand-in for the game's drops: CharacterDrop (a creature's loot), DropTable, DropOnDestroyed,
// RandomFlyingBird and SpawnAbility (a staff's summons), written for this project from the
// bundle's callers.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_levelMultiplierNotAmount;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    // Rolls each drop at its chance; a drop that scales with level doubles its chance per star,
    // and its amount too unless it is set not to, and a one-per-player drop gives one for each player.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        if (m_character == null) m_character = GetComponent<Character>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            int factor = drop.m_levelMultiplier ? 1 << Mathf.Clamp(level - 1, 0, 10) : 1;
            if (drop.m_chance * factor < 1f && Random.value >= drop.m_chance * factor) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (!drop.m_levelMultiplierNotAmount) amount *= factor;
            if (drop.m_onePerPlayer) amount = Mathf.Max(1, Player.GetAllPlayers().Count);
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }
}

[System.Serializable]
public class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        return GetDropList(Random.Range(m_dropMin, m_dropMax + 1));
    }

    // amount picks by weight, each giving its stack of the item; with m_oneOfEach an entry is
    // picked at most once.
    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> result = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        List<DropData> pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData data in pool) total += Mathf.Max(0f, data.m_weight);
            float roll = Random.Range(0f, total);
            int pick = pool.Count - 1;
            for (int j = 0; j < pool.Count; j++)
            {
                roll -= Mathf.Max(0f, pool[j].m_weight);
                if (roll <= 0f)
                {
                    pick = j;
                    break;
                }
            }
            DropData picked = pool[pick];
            int stack = Random.Range(Mathf.Max(1, picked.m_stackMin), Mathf.Max(1, picked.m_stackMax) + 1);
            for (int k = 0; k < stack; k++) result.Add(picked.m_item);
            if (m_oneOfEach) pool.RemoveAt(pick);
        }
        return result;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    // Places the drop table's items where the object was.
    public void OnDestroyed()
    {
        Vector3 position = transform.position + Vector3.up * m_spawnYOffset;
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
        {
            if (item != null) Object.Instantiate(item, position, Quaternion.identity);
        }
    }
}

public class RandomFlyingBird : MonoBehaviour
{
}

public class SpawnAbility : MonoBehaviour
{
    public int m_maxSpawned;
    public Character m_owner;
    public Vector3 m_velocity;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;

    public void Setup(Character owner, Vector3 velocity, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_velocity = velocity;
        m_weapon = item;
        m_ammo = ammo;
    }
}
