/*
 * Hooks into two Jotunn load events. When vanilla prefabs are available, PatchPrefabs turns each
 * catalog prefab into a Hammer piece by setting its Piece, category, tags, station, snap points,
 * cost and icon, and records it in the static Patched set. When pieces are registered,
 * UpdateHammer adds or removes those patched prefabs from the Hammer table according to per-piece
 * config. Costs come from per-piece config strings with the catalog default as fallback, and are
 * recomputed on each prefab pass and whenever FreePieces changes. A Harmony prefix on
 * Piece.DropResources uses Patched and the static refund flag to decide refunds, so PatchPrefabs
 * must run before UpdateHammer or the prefix can act on a prefab.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrPieces
{
    // Registers the dvergr building pieces into the vanilla Hammer. Each prefab is taken from the
    // game's prefab database and given a Piece, cost, snap points and icon.
    [BepInPlugin(Guid, "Dvergr Pieces", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class DvergrPiecesPlugin : BaseUnityPlugin
    {
        public const string Guid = "modauthor.dvergrpieces";
        public const string Version = "1.0.4";

        private const string HammerTable = "Hammer";
        private const string SnapTag = "snappoint";
        private const string SnapName = "_snappoint";

        /// <summary>
        /// Lets the static helpers (ParseTags, RenderIcon) reach the instance's WarnOnce. It is
        /// assigned first in Awake, before any callback can fire.
        /// </summary>
        private static DvergrPiecesPlugin _instance;
        /// <summary>
        /// Static copy of WorldPiecesRefund, so the static Harmony prefix can read it without an
        /// instance. The SettingChanged handler in Awake keeps it in sync.
        /// </summary>
        private static bool _worldRefund;

        private ConfigEntry<bool> _worldRefundEntry;
        private ConfigEntry<bool> _free;
        private ConfigEntry<bool> _debugLog;
        /// <summary>
        /// Keyed by prefab name and filled for every catalog spec in Awake. Later code indexes them
        /// directly with spec.Prefab, which relies on that one-to-one binding.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<bool>> _enabled = new Dictionary<string, ConfigEntry<bool>>();
        private readonly Dictionary<string, ConfigEntry<string>> _cost = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Warning keys already logged; each key logs once per plugin instance, so repeated prefab
        /// passes stay quiet. Keys carry prefixes such as "cost:", "item:", "icon:" and "tag:" so
        /// different problems on one prefab do not hide each other.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Prefabs that have had their one-time setup. It is shared with RefundPatch and
        /// ReapplyCosts, and it stops a second PatchPrefabs pass from adding snap-point children a
        /// second time.
        /// </summary>
        private static readonly HashSet<string> Patched = new HashSet<string>();

        private Harmony _harmony;

        private void Awake()
        {
            _instance = this;

            _worldRefundEntry = Config.Bind("General", "WorldPiecesRefund", false,
                "Deconstructing a dvergr piece the world generated (an outpost you did not build) " +
                "refunds its build cost. Off = only vanilla drops (BEH-2-2).");
            _free = Config.Bind("General", "FreePieces", false,
                "Dvergr pieces cost nothing while this is on. Applies immediately. Pieces built for " +
                "free refund the normal cost if you deconstruct them after turning it off (BEH-3-7).");
            // FreePieces rewrites the cost of already-patched prefabs at once instead of waiting
            // for the next prefab pass.
            _free.SettingChanged += (_, __) => ReapplyCosts();
            _debugLog = Config.Bind("Debug", "DebugLog", false,
                "Log each registered piece with its cost and snap points.");

            foreach (var spec in DvergrCatalog.Pieces)
            {
                _enabled[spec.Prefab] = Config.Bind("Pieces", spec.Prefab, true,
                    spec.Name + ": show in the Hammer. Off keeps it repairable only. Applies on next world load.");
                // The default string is FormatCost of the catalog cost, for example
                // "YggdrasilWood,2;Copper,2" for the wood wall.
                _cost[spec.Prefab] = Config.Bind("Cost", spec.Prefab, DvergrCatalog.FormatCost(spec.Cost),
                    spec.Name + " cost as Item,amount;Item,amount (item prefab names). " +
                    "Bad values fall back to the default.");
            }

            _worldRefund = _worldRefundEntry.Value;
            _worldRefundEntry.SettingChanged += (_, __) => _worldRefund = _worldRefundEntry.Value;

            // Both subscriptions are undone in OnDestroy.
            PrefabManager.OnVanillaPrefabsAvailable += PatchPrefabs;
            PieceManager.OnPiecesRegistered += UpdateHammer;

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(RefundPatch));
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= PatchPrefabs;
            PieceManager.OnPiecesRegistered -= UpdateHammer;
            _harmony?.UnpatchSelf();
        }

        // Called when the vanilla prefabs become available.
        private void PatchPrefabs()
        {
            // The null-conditional chain yields null for a missing prefab instead of throwing. A
            // null station is still passed on to ApplySpec, so m_craftingStation stays null.
            var station = GetPrefab(DvergrCatalog.Station)?.GetComponent<CraftingStation>();
            var donor = GetPrefab(DvergrCatalog.PlaceEffectDonor)?.GetComponent<Piece>();
            // Fallback Hammer icon when rendering the prefab fails.
            Sprite fallbackIcon = GetPrefab(DvergrCatalog.FallbackIconDonor)?.GetComponent<Piece>()?.m_icon;
            if (station == null)
                WarnOnce("station", "crafting station " + DvergrCatalog.Station + " not found; pieces will need no station");

            foreach (var spec in DvergrCatalog.Pieces)
            {
                try
                {
                    var go = GetPrefab(spec.Prefab);
                    if (go == null)
                    {
                        // This warning and the WearNTear one share the prefab-name key, so only
                        // the first of the two is logged for a prefab.
                        WarnOnce(spec.Prefab, "prefab " + spec.Prefab + " not found; skipped");
                        continue;
                    }

                    // WearNTear is mandatory for repair and save.
                    if (go.GetComponent<WearNTear>() == null)
                    {
                        WarnOnce(spec.Prefab, spec.Prefab + " has no WearNTear; skipped");
                        continue;
                    }

                    // Read before Patched.Add below, so it is true only on the first pass that
                    // reaches this prefab.
                    bool firstEncounter = !Patched.Contains(spec.Prefab);

                    // Piece is mandatory for the Hammer; prefabs without one get it added.
                    var piece = go.GetComponent<Piece>();
                    if (piece == null)
                        piece = AddPieceComponent(go);

                    if (firstEncounter)
                    {
                        ApplySpec(piece, spec, station, donor);
                        // Layer 0 is Unity's Default layer. A prefab that already has another
                        // layer keeps it.
                        if (go.layer == 0)
                            go.layer = LayerMask.NameToLayer("piece");
                        AddSnapPoints(go, spec);
                        Patched.Add(spec.Prefab);
                    }

                    // Cost is config, so it is reapplied every time.
                    piece.m_resources = ResolveCost(spec);
                    // A rendered or fallback icon stays on the prefab, so later passes skip
                    // rendering. If both are null, the icon stays null and rendering is tried
                    // again on the next pass.
                    if (piece.m_icon == null)
                        piece.m_icon = RenderIcon(go) ?? fallbackIcon;

                    if (_debugLog.Value)
                        Logger.LogInfo(Describe(go, piece));
                }
                catch (Exception ex)
                {
                    // The catch is per spec, so one failing prefab does not stop the others.
                    WarnOnce(spec.Prefab + ":ex", "failed to patch " + spec.Prefab + ": " + ex);
                }
            }
        }

        // Adds the enabled pieces to the Hammer table and removes the disabled ones.
        private void UpdateHammer()
        {
            var table = PieceManager.Instance.GetPieceTable(HammerTable);
            if (table == null)
            {
                WarnOnce("hammer", "Hammer piece table not found; nothing added");
                return;
            }

            // The donor is looked up among the table's entries rather than through GetPrefab. The
            // copy below also covers pieces that were still without a place effect after
            // ApplySpec.
            Piece donor = FindDonor(table);
            if (donor == null)
                WarnOnce("donor", "no " + DvergrCatalog.PlaceEffectDonor + " in the Hammer; place/repair effects stay silent");

            int added = 0;
            foreach (var spec in DvergrCatalog.Pieces)
            {
                if (!Patched.Contains(spec.Prefab)) continue; // no piece: never patched, cannot enter

                var go = GetPrefab(spec.Prefab);
                if (go == null) continue;

                var piece = go.GetComponent<Piece>();
                if (donor != null && piece != null && DvergrCatalog.NeedsPlaceEffect(EffectCount(piece)))
                    piece.m_placeEffect = donor.m_placeEffect;

                // A disabled piece is only removed from the table and stays in Patched, so
                // RefundPatch still governs copies already built.
                bool wanted = _enabled[spec.Prefab].Value;
                bool present = table.m_pieces.Contains(go);
                // The Contains check keeps the table free of duplicates when this event fires more
                // than once.
                if (wanted && !present) { table.m_pieces.Add(go); added++; }
                else if (!wanted && present) { table.m_pieces.Remove(go); }
            }

            if (_debugLog.Value)
                Logger.LogInfo("Hammer: added " + added + " dvergr pieces; place effect donor " +
                               (donor ? "found" : "missing"));
        }

        private static GameObject GetPrefab(string name) =>
            PrefabManager.Instance.GetPrefab(name);

        // First vanilla wood wall in the Hammer table (the place/repair VFX donor).
        private static Piece FindDonor(PieceTable table)
        {
            foreach (var go in table.m_pieces)
            {
                // The match is exact, so a renamed or cloned instance, whose name differs, is not
                // taken as the donor.
                if (go != null && go.name == DvergrCatalog.PlaceEffectDonor)
                    return go.GetComponent<Piece>();
            }
            return null;
        }

        /// <summary>
        /// Gives 0 when either the effect or its prefab array is null. NeedsPlaceEffect treats 0 as
        /// needing the donor's effect.
        /// </summary>
        private static int EffectCount(Piece piece) =>
            piece.m_placeEffect != null && piece.m_placeEffect.m_effectPrefabs != null
                ? piece.m_placeEffect.m_effectPrefabs.Length
                : 0;

        // Adds a Piece with every placement restriction cleared.
        private static Piece AddPieceComponent(GameObject go)
        {
            var piece = go.AddComponent<Piece>();
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            piece.m_cultivatedGroundOnly = false;
            piece.m_waterPiece = false;
            piece.m_noInWater = false;
            piece.m_notOnWood = false;
            piece.m_notOnTiltingSurface = false;
            piece.m_inCeilingOnly = false;
            piece.m_notOnFloor = false;
            piece.m_onlyInTeleportArea = false;
            piece.m_allowedInDungeons = true;
            piece.m_clipEverything = false;
            piece.m_clipGround = false;
            piece.m_allowRotatedOverlap = true;
            piece.m_repairPiece = false;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_randomTarget = true;
            piece.m_targetNonPlayerBuilt = false;
            return piece;
        }

        private static void ApplySpec(Piece piece, PieceSpec spec, CraftingStation station, Piece donor)
        {
            piece.m_name = spec.Name;
            piece.m_description = spec.Description;
            piece.m_enabled = true;
            piece.m_canBeRemoved = true;
            // Any group other than Furniture maps to BuildingWorkbench.
            piece.m_category = spec.Group == Group.Furniture
                ? Piece.PieceCategory.Furniture
                : Piece.PieceCategory.BuildingWorkbench;
            piece.m_craftingStation = station;
            piece.m_usage = ParseTags(spec);

            // Only an empty place effect is replaced, so a prefab's own effect is kept.
            if (donor != null && donor.m_placeEffect != null && DvergrCatalog.NeedsPlaceEffect(EffectCount(piece)))
                piece.m_placeEffect = donor.m_placeEffect;
        }

        private static Piece.UsageTagFlags ParseTags(PieceSpec spec)
        {
            // Starts with no flags. If every tag name is unknown, the piece ends up with no usage
            // flags.
            var flags = (Piece.UsageTagFlags)0;
            foreach (var name in spec.Tags)
            {
                // This Enum.TryParse overload is case-sensitive, so a name must match the member
                // exactly, as in KnownTags.
                if (Enum.TryParse(name, out Piece.UsageTagFlags flag))
                    flags |= flag;
                else
                    _instance.WarnOnce("tag:" + name, "unknown hammer tag '" + name + "' on " + spec.Prefab);
            }
            return flags;
        }

        // FreePieces applies immediately by resetting every registered piece's cost in place.
        private void ReapplyCosts()
        {
            foreach (var spec in DvergrCatalog.Pieces)
            {
                // Unpatched prefabs are skipped, matching what PatchPrefabs and UpdateHammer treat
                // as registered.
                if (!Patched.Contains(spec.Prefab)) continue;
                var piece = GetPrefab(spec.Prefab)?.GetComponent<Piece>();
                if (piece != null)
                    piece.m_resources = ResolveCost(spec);
            }
            if (_debugLog.Value)
                Logger.LogInfo("FreePieces " + (_free.Value ? "on" : "off") + "; costs reapplied");
        }

        private Piece.Requirement[] ResolveCost(PieceSpec spec)
        {
            // When the piece is free, an empty array is returned, never null.
            if (!DvergrCatalog.ChargesCost(_free.Value))
                return new Piece.Requirement[0];

            // For example, "YggdrasilWood,3;Copper,1" yields two Req values. "Copper" or an empty
            // string fails, logs once, and the catalog cost is used instead.
            var parsed = DvergrCatalog.ParseCost(_cost[spec.Prefab].Value, out string error);
            if (parsed == null)
            {
                WarnOnce("cost:" + spec.Prefab, spec.Prefab + " cost config ignored (" + error + "); using default");
                parsed = spec.Cost;
            }

            var reqs = ToRequirements(parsed, spec.Prefab);
            // Reference comparison: parsed equals spec.Cost only after the fallback above. So the
            // default is retried only when the configured list named an item that could not be
            // resolved.
            if (reqs == null && parsed != spec.Cost)
            {
                reqs = ToRequirements(spec.Cost, spec.Prefab);
            }
            // If the default items cannot be resolved either, the piece ends up with no cost.
            return reqs ?? new Piece.Requirement[0];
        }

        private Piece.Requirement[] ToRequirements(Req[] cost, string prefab)
        {
            // All or nothing: a single unknown item discards the whole list, and the method
            // returns null instead of a partial cost.
            var reqs = new Piece.Requirement[cost.Length];
            for (int i = 0; i < cost.Length; i++)
            {
                // Each ingredient must be a prefab that carries an ItemDrop. Any other prefab
                // counts as not found.
                var drop = GetPrefab(cost[i].Item)?.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    WarnOnce("item:" + cost[i].Item, "item " + cost[i].Item + " not found (cost of " + prefab + ")");
                    return null;
                }
                reqs[i] = new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = cost[i].Amount,
                    m_amountPerLevel = 0,
                    m_recover = true,
                };
            }
            return reqs;
        }

        // Explicit authored points win; otherwise the rule derives them. Children are inactive,
        // tagged "snappoint", and live in the piece's local space.
        private static void AddSnapPoints(GameObject go, PieceSpec spec)
        {
            // Already authored.
            foreach (var existing in go.GetComponentsInChildren<Transform>(true))
                if (existing != go.transform && existing.CompareTag(SnapTag))
                    return;

            IEnumerable<Point> points;
            switch (spec.Snap)
            {
                case SnapRule.Explicit:
                    points = spec.SnapPoints;
                    break;
                case SnapRule.Origin:
                    points = new[] { new Point(0f, 0f, 0f) };
                    break;
                // Besides ColliderCorners, this also catches any SnapRule value not listed above.
                default: // SnapRule.ColliderCorners
                    points = ColliderCorners(go);
                    break;
            }

            foreach (var point in points)
            {
                var child = new GameObject(SnapName);
                // worldPositionStays is false, so the localPosition set next is measured in the
                // piece's own space.
                child.transform.SetParent(go.transform, false);
                child.transform.localPosition = new Vector3(point.X, point.Y, point.Z);
                child.tag = SnapTag;
                child.SetActive(false);
            }
        }

        // Corners of the first non-trigger box collider, in the prefab's local space. Falls back to
        // the origin when the prefab carries no such collider.
        private static IEnumerable<Point> ColliderCorners(GameObject go)
        {
            // Inactive children are searched too, and the first non-trigger box is used. For a box
            // with center (0,0.5,0) and size (4,1,2), BoxCorners gives x = ±2, y = 0 or 1, and z =
            // ±1.
            foreach (var box in go.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box.isTrigger) continue;

                var center = new Point(box.center.x, box.center.y, box.center.z);
                var size = new Point(box.size.x, box.size.y, box.size.z);
                var corners = DvergrCatalog.BoxCorners(center, size);
                var points = new List<Point>(corners.Length);
                foreach (var corner in corners)
                {
                    // Going through world space and back folds the child box's own offset,
                    // rotation and scale into the piece-local result.
                    Vector3 world = box.transform.TransformPoint(new Vector3(corner.X, corner.Y, corner.Z));
                    Vector3 pieceLocal = go.transform.InverseTransformPoint(world);
                    points.Add(new Point(pieceLocal.x, pieceLocal.y, pieceLocal.z));
                }
                return points;
            }

            // Without a solid box collider, the result matches the Origin rule.
            return new[] { new Point(0f, 0f, 0f) };
        }

        // Jotunn renders the prefab as an isometric icon; a failure costs one icon, never the piece.
        private static Sprite RenderIcon(GameObject go)
        {
            try
            {
                // The caller falls back to the donor icon through ?? if this returns null. The
                // catch below covers a render that throws.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
                {
                    Rotation = RenderManager.IsometricRotation,
                    UseCache = true,
                });
            }
            catch (Exception ex)
            {
                _instance.WarnOnce("icon:" + go.name, "icon render failed for " + go.name + ": " + ex.Message);
                return null;
            }
        }

        private static string Describe(GameObject go, Piece piece)
        {
            var snaps = new List<string>();
            // Lists the snap-point children actually present, including ones the prefab already
            // had.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t != go.transform && t.CompareTag(SnapTag))
                    snaps.Add(t.localPosition.ToString());

            var costs = new List<string>();
            foreach (var req in piece.m_resources)
                costs.Add(req.m_amount + " " + (req.m_resItem ? req.m_resItem.name : "?"));

            return go.name + " '" + piece.m_name + "' cost [" + string.Join(", ", costs) +
                "] tags " + piece.m_usage + " snaps [" + string.Join(" ", snaps) +
                "] icon " + (piece.m_icon ? "yes" : "none") + " placeEffects " + EffectCount(piece);
        }

        private void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present, so that message is skipped.
            if (_warned.Add(key))
                Logger.LogWarning(message);
        }

        // Our pieces drop their resources only when placed by a player or when WorldPiecesRefund
        // is on. Piece.IsPlacedByPlayer is the game's own ownership test.
        [HarmonyPatch(typeof(Piece), "DropResources")]
        private static class RefundPatch
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the original DropResources. Pieces that
            /// are not from this plugin return true and behave as usual.
            /// </summary>
            private static bool Prefix(Piece __instance)
            {
                // Maps the placed instance back to the prefab name, which is the form Patched
                // uses.
                string prefabName = Utils.GetPrefabName(__instance.gameObject);
                if (!Patched.Contains(prefabName)) return true;
                // For example, a world-generated piece with the setting off gives false, so
                // DropResources does not run for it.
                return DvergrCatalog.RefundsCost(__instance.IsPlacedByPlayer(), _worldRefund);
            }
        }
    }
}
