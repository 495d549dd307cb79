using System.Collections.Generic;
using System.Globalization;

namespace DvergrPieces
{
    public readonly struct Req
    {
        public readonly string Item;
        public readonly int Amount;

        public Req(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        // "Item,amount" — the cfg text form.
        public override string ToString() =>
            Item + "," + Amount.ToString(CultureInfo.InvariantCulture);
    }

    // Collider corner / snap point: local offset from the object origin, metres.
    public readonly struct Point
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public Point(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    // Pieces land in the Hammer's Building tab or Furniture tab.
    public enum Group { Building, Furniture }

    // How the plugin derives a piece's snap points.
    public enum SnapRule { Explicit, ColliderCorners, Origin }

    // Authoring shape: one row per dvergr prefab. Where a spec uses ColliderCorners the snap points
    // are derived from the prefab's collider at registration.
    public sealed class PieceSpec
    {
        public string Prefab;          // prefab name
        public string Name;            // Hammer label
        public string Description;     // Hammer tooltip
        public Group Group;            // Building or Furniture tab
        public string[] Tags;          // UsageTagFlags member names, e.g. "Building", "Furniture"
        public Req[] Cost;             // recipe: ingredient prefab names + amounts
        public SnapRule Snap;          // how to derive snap points (see AddSnapPoints)
        public Point[] SnapPoints;     // explicit points used when Snap == Explicit
    }

    public static class DvergrCatalog
    {
        // Vanilla prefabs used as the crafting station and as the place-effect donor.
        public const string Station = "piece_workbench";
        public const string PlaceEffectDonor = "woodwall";

        // Fallback icon for pieces whose own icon cannot be rendered.
        public const string FallbackIconDonor = "piece_hexagonal_door";

        // Known UsageTagFlags names; unknown names log a warning and are skipped for that piece.
        public static readonly string[] KnownTags =
        {
            "Misc", "Building", "Floor", "Wall", "Roof", "Architecture",
            "Furniture", "Lighting", "Decor", "Storage", "Defense", "Stairs",
        };

        /// <summary>
        /// This empty requirement array can be shared because nothing writes to its elements.
        /// </summary>
        private static readonly Req[] NoCost = new Req[0];

        public static readonly PieceSpec[] Pieces =
        {
            Building("dvergrprops_wood_pole", "Dvergr Wood Pole 4m",
                "A sturdy dvergr post of Yggdrasil wood.", new[] { "Building" },
                Cost("YggdrasilWood", 1),
                SnapRule.Explicit, new Point(0f, 2f, 0f), new Point(0f, -2f, 0f)),

            Building("dvergrprops_wood_beam", "Dvergr Wood Beam 6m",
                "A long dvergr beam of Yggdrasil wood.", new[] { "Building" },
                Cost("YggdrasilWood", 2),
                SnapRule.Explicit, new Point(3f, 0f, 0f), new Point(-3f, 0f, 0f)),

            Building("dvergrprops_wood_wall", "Dvergr Wood Wall 4x4",
                "Dvergr timber wall, braced with copper.", new[] { "Building", "Wall" },
                Cost("YggdrasilWood", 2, "Copper", 2),
                SnapRule.Explicit, new Point(2.2f, 2f, 0f), new Point(-2.2f, 2f, 0f),
                new Point(2.2f, -2f, 0f), new Point(-2.2f, -2f, 0f)),

            Building("dvergrprops_wood_floor", "Dvergr Wood Floor",
                "Dvergr floor planks of Yggdrasil wood.", new[] { "Building", "Floor" },
                Cost("YggdrasilWood", 2),
                SnapRule.ColliderCorners),

            Building("dvergrprops_wood_stair", "Dvergr Wood Stairs",
                "Dvergr stairs, copper-shod.", new[] { "Building", "Stairs" },
                Cost("YggdrasilWood", 3, "Copper", 1),
                SnapRule.ColliderCorners),

            Building("dvergrtown_stair_corner_wood_left", "Dvergr Corner Stairs",
                "A dvergr quarter-turn stair with landing.", new[] { "Building", "Stairs" },
                Cost("YggdrasilWood", 3, "Copper", 1),
                SnapRule.Explicit, new Point(0.25f, 0f, -0.25f), new Point(0.25f, 0f, 0.25f),
                new Point(0.25f, 1.1f, -0.25f), new Point(0.25f, 1.1f, 0.25f),
                new Point(0.25f, 0f, 2f), new Point(-0.25f, 1.1f, -0.25f), new Point(-2f, 1.1f, -0.25f)),

            Building("dvergrprops_wood_stakewall", "Dvergr Stake Wall",
                "Iron-tipped dvergr stakes. They hurt.", new[] { "Building", "Defense" },
                Cost("YggdrasilWood", 4, "Iron", 1),
                SnapRule.ColliderCorners),

            Building("dvergrtown_wood_crane", "Dvergr Crane",
                "A dvergr loading crane. Decorative, but imposing.", new[] { "Building", "Decor" },
                Cost("YggdrasilWood", 8, "Chain", 2, "Iron", 2),
                SnapRule.Explicit, new Point(0f, -3f, 0f)),

            Furniture("dvergrprops_bed", "Dvergr Bed",
                "A dvergr bunk. Too short to sleep in; fine to look at.", new[] { "Furniture" },
                Cost("YggdrasilWood", 8, "ScaleHide", 2)),

            Furniture("dvergrprops_chair", "Dvergr Chair",
                "A dvergr chair of Yggdrasil wood.", new[] { "Furniture" },
                Cost("YggdrasilWood", 3)),

            Furniture("dvergrprops_stool", "Dvergr Stool",
                "A dvergr stool of Yggdrasil wood.", new[] { "Furniture" },
                Cost("YggdrasilWood", 1)),

            Furniture("dvergrprops_table", "Dvergr Table",
                "A dvergr work table.", new[] { "Furniture" },
                Cost("YggdrasilWood", 3)),

            Furniture("dvergrprops_shelf", "Dvergr Shelf",
                "Dvergr shelving with copper brackets.", new[] { "Furniture", "Storage" },
                Cost("YggdrasilWood", 2, "Copper", 2)),

            Furniture("dvergrprops_banner", "Dvergr Banner",
                "A blue dvergr banner.", new[] { "Furniture", "Decor" },
                Cost("JuteBlue", 3, "FineWood", 2)),

            Furniture("dvergrprops_curtain", "Dvergr Curtain",
                "A heavy blue dvergr curtain.", new[] { "Furniture", "Decor" },
                Cost("JuteBlue", 3, "FineWood", 2)),

            Furniture("dvergrprops_hooknchain", "Dvergr Hook and Chain",
                "A hanging iron hook on a chain.", new[] { "Furniture", "Decor" },
                Cost("Chain", 2, "Iron", 2)),

            Furniture("dvergrprops_crate", "Dvergr Crate",
                "A sealed dvergr crate. Purely decorative.", new[] { "Furniture", "Decor" },
                Cost("YggdrasilWood", 2)),

            Furniture("dvergrprops_crate_long", "Dvergr Long Crate",
                "A long sealed dvergr crate. Purely decorative.", new[] { "Furniture", "Decor" },
                Cost("YggdrasilWood", 3)),
        };

        /// <summary>
        /// Matching is exact and case-sensitive, and the first match wins. A name not in the
        /// catalog returns null.
        /// </summary>
        public static PieceSpec Find(string prefab)
        {
            foreach (var spec in Pieces)
            {
                if (spec.Prefab == prefab) return spec;
            }
            return null;
        }

        // "Item,amount;Item,amount" → requirements. Null on any malformed entry (including an empty
        // string) so the plugin falls back to the spec default rather than free-ing the piece. Item
        // names are not validated here — the plugin resolves them against prefabs at registration.
        public static Req[] ParseCost(string text, out string error)
        {
            error = null;
            // A null or whitespace-only text counts as empty, so the caller falls back to the
            // default cost instead of making the piece free.
            if (text == null || text.Trim().Length == 0)
            {
                error = "empty";
                return null;
            }

            var parts = text.Split(';');
            var reqs = new List<Req>(parts.Length);
            foreach (var raw in parts)
            {
                var part = raw.Trim();
                // Empty segments are skipped, so "Wood,2;;" parses the same as "Wood,2".
                if (part.Length == 0) continue; // tolerate trailing/doubled separators

                var pair = part.Split(',');
                // A part must split into exactly two fields. "Wood" alone and "Wood,2,3" are both
                // rejected.
                if (pair.Length != 2)
                {
                    error = "expected Item,amount in '" + part + "'";
                    return null;
                }

                var item = pair[0].Trim();
                if (item.Length == 0)
                {
                    error = "missing item name in '" + part + "'";
                    return null;
                }

                // Invariant culture keeps amount parsing the same under every system locale. Zero
                // and negative amounts are rejected, so a parsed cost never has a zero-amount
                // ingredient.
                if (!int.TryParse(pair[1].Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int amount) || amount < 1)
                {
                    error = "amount must be a whole number of at least 1 in '" + part + "'";
                    return null;
                }

                reqs.Add(new Req(item, amount));
            }

            // Text made only of separators, such as ";;", gets past the first empty check and ends
            // up here with no entries.
            if (reqs.Count == 0)
            {
                error = "empty";
                return null;
            }

            return reqs.ToArray();
        }

        /// <summary>
        /// This writes the same "Item,amount;Item,amount" form that ParseCost reads. For example,
        /// Cost("YggdrasilWood", 2, "Copper", 2) becomes "YggdrasilWood,2;Copper,2".
        /// </summary>
        public static string FormatCost(Req[] cost) =>
            string.Join(";", System.Array.ConvertAll(cost, r => r.ToString()));

        // Eight corners of a collider box, in collider-local space — corner order:
        // (-x,-y,-z), (+x,-y,-z), (-x,-y,+z), (+x,-y,+z), (-x,+y,-z), (+x,+y,-z), (-x,+y,+z), (+x,+y,+z).
        public static Point[] BoxCorners(Point center, Point size)
        {
            // Halving the size gives the offset from the center to each face. A 4 x 1 x 2 box
            // centered at the origin has corners at x = ±2, y = ±0.5 and z = ±1.
            float hx = size.X / 2f, hy = size.Y / 2f, hz = size.Z / 2f;
            var corners = new Point[8];
            int i = 0;
            // y is the outer loop, so the four bottom corners come before the four top ones, in
            // the order given above.
            for (int sy = -1; sy <= 1; sy += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    for (int sx = -1; sx <= 1; sx += 2)
                        corners[i++] = new Point(center.X + sx * hx, center.Y + sy * hy, center.Z + sz * hz);
            return corners;
        }

        // A piece keeps its own place effect; only effect-less pieces inherit the wood donor's.
        public static bool NeedsPlaceEffect(int effectCount) => effectCount <= 0;

        // Recipe cost applies unless FreePieces is on.
        public static bool ChargesCost(bool freePieces) => !freePieces;

        // Player-placed pieces refund on deconstruction; world-generated pieces refund only with
        // WorldPiecesRefund.
        public static bool RefundsCost(bool placedByPlayer, bool worldRefundSetting) =>
            placedByPlayer || worldRefundSetting;

        // --- Authoring helpers. ---

        private static PieceSpec Building(string prefab, string name, string desc, string[] tags,
            Req[] cost, SnapRule snap, params Point[] points) =>
            new PieceSpec
            {
                Prefab = prefab,
                Name = name,
                Description = desc,
                Group = Group.Building,
                Tags = tags,
                Cost = cost,
                Snap = snap,
                SnapPoints = points,
            };

        /// <summary>
        /// Furniture always snaps at the origin, so any explicit points are ignored.
        /// </summary>
        private static PieceSpec Furniture(string prefab, string name, string desc, string[] tags,
            Req[] cost) =>
            new PieceSpec
            {
                Prefab = prefab,
                Name = name,
                Description = desc,
                Group = Group.Furniture,
                Tags = tags,
                Cost = cost,
                Snap = SnapRule.Origin, // decorative single anchor
                SnapPoints = new Point[0],
            };

        /// <summary>
        /// Arguments alternate between a string item name and an int amount. An odd count or a
        /// wrong type throws while the static Pieces array is being built.
        /// </summary>
        private static Req[] Cost(params object[] pairs)
        {
            var list = new List<Req>();
            for (int i = 0; i < pairs.Length; i += 2)
                list.Add(new Req((string)pairs[i], (int)pairs[i + 1]));
            return list.ToArray();
        }
    }
}
