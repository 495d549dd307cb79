// Small working replacement for Jotunn's managers: the game's prefabs and the Hammer's piece table
// as the host program hands them over, and the two events of a world load. The renderer is a
// plain stand-in: it draws nothing and gives a blank placeholder icon.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public GameObject GetPrefab(string name) => _prefabs.TryGetValue(name, out var go) ? go : null;

        // The game's prefabs of this world load are available.
        public void VanillaPrefabsAvailable(IEnumerable<GameObject> prefabs)
        {
            _prefabs.Clear();
            foreach (var go in prefabs)
                _prefabs[go.name] = go;
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public static event Action OnPiecesRegistered;

        private PieceTable _hammer;

        public PieceTable GetPieceTable(string name) => name == "Hammer" ? _hammer : null;

        // The pieces are registered and the Hammer's table is in place.
        public void PiecesRegistered(PieceTable hammer)
        {
            _hammer = hammer;
            OnPiecesRegistered?.Invoke();
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; }
            public bool UseCache { get; set; }
        }

        public Sprite Render(RenderRequest request) => new Sprite { name = request.Target.name + " icon" };
    }
}
