// The start: plays the loader's, Jotunn's and the game's part around the plug-in, with commands
// from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Linq;
using DvergrPieces;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

// As the loader: the plug-in's Awake binds its settings and applies its patch.
var plugin = new GameObject("BepInEx_Manager").AddComponent<DvergrPiecesPlugin>();
var world = new World();

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "load":
            world.Load();
            break;
        case "hammer":
            foreach (var go in world.Hammer.m_pieces.Where(go => DvergrCatalog.Find(go.name) != null))
                Console.WriteLine(World.Describe(go));
            break;
        case "set" when words.Length == 4:
            var entry = plugin.Config[words[1], words[2]];
            if (entry == null) Console.WriteLine("no setting " + words[1] + " " + words[2]);
            else entry.SetSerializedValue(words[3]);
            break;
        case "remove" when words.Length == 3 && (words[2] == "player" || words[2] == "world"):
            world.Remove(words[1], words[2] == "player");
            break;
        default:
            Console.WriteLine("commands: load | hammer | set <Section> <Key> <value> | " +
                              "remove <prefab> player|world | quit");
            break;
    }
}
Object.Destroy(plugin);

// The game's prefabs, made from the catalog's own names, and the Hammer's piece table.
public class World
{
    public readonly List<GameObject> Prefabs = new List<GameObject>();
    public readonly PieceTable Hammer = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();

    public World()
    {
        foreach (var spec in DvergrCatalog.Pieces)
        {
            var go = Add(spec.Prefab);
            go.AddComponent<WearNTear>();
            // The model's collider sits on a child, moved up and stretched: a 4 x 0.5 x 4 box.
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.transform.localPosition = new Vector3(0f, 0.25f, 0f);
            model.transform.localScale = new Vector3(2f, 1f, 2f);
            model.AddComponent<BoxCollider>().size = new Vector3(2f, 0.5f, 2f);
            foreach (var req in spec.Cost)
                if (Prefab(req.Item) == null)
                    Add(req.Item).AddComponent<ItemDrop>();
        }
        Add(DvergrCatalog.Station).AddComponent<CraftingStation>();
        var wall = Add(DvergrCatalog.PlaceEffectDonor).AddComponent<Piece>();
        wall.m_placeEffect.m_effectPrefabs = new[] { new GameObject("vfx_Place_wood_wall") };
        Add(DvergrCatalog.FallbackIconDonor).AddComponent<Piece>().m_icon = new Sprite { name = "door icon" };
        Hammer.m_pieces.Add(wall.gameObject);
    }

    private GameObject Add(string name)
    {
        var go = new GameObject(name);
        Prefabs.Add(go);
        return go;
    }

    public GameObject Prefab(string name) => Prefabs.Find(go => go.name == name);

    // A world load: Jotunn's two events.
    public void Load()
    {
        PrefabManager.Instance.VanillaPrefabsAvailable(Prefabs);
        PieceManager.Instance.PiecesRegistered(Hammer);
    }

    // A placed copy of the prefab, built by a player or generated with the world, is deconstructed.
    public void Remove(string prefab, bool byPlayer)
    {
        var piece = Prefab(prefab)?.GetComponent<Piece>();
        if (piece == null)
        {
            Console.WriteLine("no piece " + prefab);
            return;
        }
        var placed = new GameObject(prefab + "(Clone)").AddComponent<Piece>();
        placed.m_resources = piece.m_resources;
        if (byPlayer) placed.SetCreator(1);
        Console.WriteLine("removing " + placed.name + (byPlayer ? ", built by a player" : ", generated with the world"));
        placed.DropResources();
    }

    // The local positions of the piece's snap points.
    public static string[] Snaps(GameObject go) => go.GetComponentsInChildren<Transform>(true)
        .Where(t => t.CompareTag("snappoint")).Select(t => t.localPosition.ToString()).ToArray();

    // Prefab, name, tab, station, cost, usage tags, snap points and icon of a piece.
    public static string Describe(GameObject go)
    {
        var piece = go.GetComponent<Piece>();
        var cost = piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name).ToArray();
        return go.name + " '" + piece.m_name + "' " + piece.m_category + " at " +
               (piece.m_craftingStation ? piece.m_craftingStation.name : "no station") + ", cost " +
               (cost.Length == 0 ? "free" : string.Join(", ", cost)) + ", tags " + piece.m_usage +
               ", snaps " + string.Join(" ", Snaps(go)) + ", icon " + (piece.m_icon ? piece.m_icon.name : "none");
    }
}
