// Plain stand-in for the game's own classes: the fields and calls that the plug-in and its host
// program use. The game itself (world, players, saving) is not here.
using System;
using System.Collections.Generic;
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public bool m_randomTarget;
}

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc, BuildingWorkbench, Furniture }

    [Flags]
    public enum UsageTagFlags
    {
        Misc = 1, Building = 2, Floor = 4, Wall = 8, Roof = 16, Architecture = 32,
        Furniture = 64, Lighting = 128, Decor = 256, Storage = 512, Defense = 1024, Stairs = 2048,
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }

    public string m_name;
    public string m_description;
    public bool m_enabled;
    public bool m_canBeRemoved;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public UsageTagFlags m_usage;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public bool m_clipEverything;
    public bool m_clipGround;
    public bool m_allowRotatedOverlap;
    public bool m_repairPiece;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_targetNonPlayerBuilt;

    private long m_creator;

    public void SetCreator(long uid) => m_creator = uid;

    // A piece the world generated has no creator.
    public bool IsPlacedByPlayer() => m_creator != 0;

    // Deconstruction: each recoverable requirement drops its amount of the item.
    public void DropResources()
    {
        foreach (var req in m_resources)
            if (req.m_recover)
                Console.WriteLine("  drops " + req.m_amount + " " + req.m_resItem.name);
    }
}

public class WearNTear : MonoBehaviour { }

public class CraftingStation : MonoBehaviour { }

public class ItemDrop : MonoBehaviour { }

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
}

public static class Utils
{
    // A placed copy is named "<prefab>(Clone)" by the engine.
    public static string GetPrefabName(GameObject go)
    {
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? go.name : go.name.Substring(0, clone);
    }
}
