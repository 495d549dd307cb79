/*
 * Runs the plug-in end to end through the host program's World. The static Game class builds one
 * plug-in and one world on first use, runs a first load with one prefab missing and others
 * altered, keeps that load's console output, repairs the prefabs and loads twice more. Each test
 * then changes settings through the plug-in's config entries, triggers loads or removals, and
 * checks the console text from Game.Run or the prefabs and the Hammer's table. Tests that change
 * settings or prefabs set them back before returning, because every test shares this world, cfg
 * file and patch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DvergrPieces.Tests
{
    // One world and one plug-in for every test, as in the game: the plug-in's set of patched
    // prefabs and Harmony's patches are process-wide.
    internal static class Game
    {
        /// <summary>
        /// The same path BaseUnityPlugin builds from the plug-in's GUID, so the tests read the file
        /// the plug-in writes.
        /// </summary>
        public static readonly string CfgPath = Path.Combine("BepInEx", "config", DvergrPiecesPlugin.Guid + ".cfg");
        public static readonly StringWriter Log = new StringWriter();
        public static readonly World World;
        public static DvergrPiecesPlugin Plugin;
        public static readonly string FirstLoad;
        public static readonly int FirstCount;

        static Game()
        {
            // All console output, including the plug-in's log, goes into Log from here on; Run and
            // FirstLoad read it back.
            Console.SetOut(Log);
            // Bind lets a value saved in the file win over the default, so a file left by an
            // earlier run would change the starting settings.
            if (File.Exists(CfgPath)) File.Delete(CfgPath);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<DvergrPiecesPlugin>();
            World = new World();

            // The first load: one prefab missing, one with no WearNTear, one away from the origin, one
            // with an authored snap point and one with its own Piece and place effect.
            var crateLong = World.Prefab("dvergrprops_crate_long");
            var crate = World.Prefab("dvergrprops_crate");
            World.Prefabs.Remove(crateLong);
            Object.Destroy(crate.GetComponent<WearNTear>());
            var snap = new GameObject("_snappoint") { tag = "snappoint" };
            snap.transform.SetParent(World.Prefab("dvergrprops_table").transform, false);
            snap.transform.localPosition = new Vector3(0f, 1f, 0f);
            World.Prefab("dvergrprops_wood_floor").transform.localPosition = new Vector3(5f, 0f, 0f);
            World.Prefab("dvergrprops_banner").AddComponent<Piece>().m_placeEffect.m_effectPrefabs =
                new[] { new GameObject("vfx_banner") };
            // The first load sees dvergrprops_crate_long missing and dvergrprops_crate without
            // WearNTear; its output and the Hammer's count are kept for
            // MissingPrefabAndPrefabWithoutWearNTearAreSkipped.
            World.Load();
            FirstLoad = Log.ToString();
            FirstCount = World.Hammer.m_pieces.Count;

            // With both prefabs repaired, two more loads let the tests check that repeated loads
            // do not add pieces or snap points twice.
            World.Prefabs.Add(crateLong);
            crate.AddComponent<WearNTear>();
            World.Load();
            World.Load();
        }

        // What the console shows while the action runs.
        public static string Run(Action action)
        {
            // Only text written after this point is returned, since Log holds everything since the
            // class was set up.
            int start = Log.GetStringBuilder().Length;
            action();
            return Log.ToString().Substring(start);
        }

        /// <summary>
        /// The pair must name a bound setting; a wrong section or key gives a null entry here.
        /// SetSerializedValue goes through Value, so the cfg file is saved and SettingChanged fires
        /// when the value really changes.
        /// </summary>
        public static void Set(string section, string key, string value) =>
            Plugin.Config[section, key].SetSerializedValue(value);

        public static Piece Piece(string prefab) => World.Prefab(prefab).GetComponent<Piece>();

        /// <summary>
        /// Puts the piece's current requirements back into cost text, so they can be compared with
        /// the catalog's FormatCost output or a setting's text.
        /// </summary>
        public static string Cost(string prefab) => DvergrCatalog.FormatCost(
            Piece(prefab).m_resources.Select(r => new Req(r.m_resItem.name, r.m_amount)).ToArray());
    }

    public class PluginTests
    {
        private static World World => Game.World;

        [Fact]
        public void LoadBindsSettingsAndRegistersEveryCatalogPiece()
        {
            var cfg = File.ReadAllText(Game.CfgPath);
            foreach (var section in new[] { "[General]", "[Debug]", "[Pieces]", "[Cost]" })
                Assert.Contains(section, cfg);
            // The patch counts as applied when a prefix on Piece.DropResources is owned by the
            // plug-in's Guid.
            Assert.Contains(DvergrPiecesPlugin.Guid,
                Harmony.GetPatchInfo(typeof(Piece).GetMethod("DropResources")).Prefixes.Select(p => p.owner));

            foreach (var spec in DvergrCatalog.Pieces)
            {
                var go = World.Prefab(spec.Prefab);
                var piece = go.GetComponent<Piece>();
                Assert.Single(World.Hammer.m_pieces, go);
                Assert.Equal(spec.Name, piece.m_name);
                Assert.Equal(spec.Group == Group.Furniture ? Piece.PieceCategory.Furniture : Piece.PieceCategory.BuildingWorkbench,
                    piece.m_category);
                Assert.Equal(DvergrCatalog.Station, piece.m_craftingStation.name);
                Assert.Equal(DvergrCatalog.FormatCost(spec.Cost), Game.Cost(spec.Prefab));
                Assert.Equal(Enum.Parse<Piece.UsageTagFlags>(string.Join(",", spec.Tags)), piece.m_usage);
                Assert.NotNull(piece.m_icon);
            }

            var pole = World.Prefab("dvergrprops_wood_pole");
            Assert.True(pole.GetComponent<Piece>().m_allowRotatedOverlap);
            Assert.True(pole.GetComponent<Piece>().m_allowedInDungeons);
            Assert.True(pole.GetComponent<Piece>().m_randomTarget);
            Assert.Equal(LayerMask.NameToLayer("piece"), pole.layer);
        }

        [Fact]
        public void SnapPointsAreExplicitCornersOrOriginAndAddedOnce()
        {
            // The floor prefab was moved to (5,0,0) in the setup, yet its corners stay at ±2: the
            // model child's box is 2 x 0.5 x 2 scaled by (2,1,2), that is 4 x 0.5 x 4, with its
            // centre at y 0.25, so y runs 0 to 0.5. The corners come in the same order as
            // BoxCorners gives.
            Assert.Equal(new[] { "(0.0, 2.0, 0.0)", "(0.0, -2.0, 0.0)" }, World.Snaps(World.Prefab("dvergrprops_wood_pole")));
            Assert.Equal(new[]
            {
                "(-2.0, 0.0, -2.0)", "(2.0, 0.0, -2.0)", "(-2.0, 0.0, 2.0)", "(2.0, 0.0, 2.0)",
                "(-2.0, 0.5, -2.0)", "(2.0, 0.5, -2.0)", "(-2.0, 0.5, 2.0)", "(2.0, 0.5, 2.0)",
            }, World.Snaps(World.Prefab("dvergrprops_wood_floor")));
            Assert.Equal(new[] { "(0.0, 0.0, 0.0)" }, World.Snaps(World.Prefab("dvergrprops_chair")));
            // The table's own snap point is kept and nothing is added to it; after three loads
            // every list still has no doubles.
            Assert.Equal(new[] { "(0.0, 1.0, 0.0)" }, World.Snaps(World.Prefab("dvergrprops_table")));
        }

        [Fact]
        public void TurnedOffPieceLeavesTheHammerAndComesBackOnce()
        {
            var bed = World.Prefab("dvergrprops_bed");
            // A turned-off piece is taken out of the Hammer on the next load; turning it back on
            // and loading twice must leave exactly one entry.
            Game.Set("Pieces", "dvergrprops_bed", "false");
            World.Load();
            Assert.DoesNotContain(bed, World.Hammer.m_pieces);

            Game.Set("Pieces", "dvergrprops_bed", "true");
            World.Load();
            World.Load();
            Assert.Single(World.Hammer.m_pieces, bed);
        }

        [Fact]
        public void CostSettingIsUsedOrFallsBackWithOneWarning()
        {
            const string stool = "dvergrprops_stool";
            Game.Set("Cost", stool, "FineWood,5");
            World.Load();
            Assert.Equal("FineWood,5", Game.Cost(stool));

            // "Wood" has no amount, so the catalog cost is used, and two loads still give a single
            // warning.
            var log = Game.Run(() => { Game.Set("Cost", stool, "Wood"); World.Load(); World.Load(); });
            Assert.Equal("YggdrasilWood,1", Game.Cost(stool));
            Assert.Single(Regex.Matches(log, stool + " cost config ignored"));

            log = Game.Run(() => { Game.Set("Cost", stool, "Unobtainium,2"); World.Load(); World.Load(); });
            Assert.Equal("YggdrasilWood,1", Game.Cost(stool));
            Assert.Single(Regex.Matches(log, "item Unobtainium not found"));

            // The catalog cost cannot be resolved either: the piece is free.
            var wood = World.Prefab("YggdrasilWood");
            World.Prefabs.Remove(wood);
            World.Load();
            Assert.Empty(Game.Piece(stool).m_resources);

            World.Prefabs.Add(wood);
            Game.Set("Cost", stool, "YggdrasilWood,1");
            World.Load();
        }

        [Fact]
        public void FreePiecesEmptiesAndRestoresEveryCostAtOnce()
        {
            // No load happens between setting and checking, so the change reaches every piece
            // through the setting's change event alone; turning it off restores each catalog cost
            // the same way.
            Game.Set("General", "FreePieces", "true");
            Assert.All(DvergrCatalog.Pieces, spec => Assert.Empty(Game.Piece(spec.Prefab).m_resources));

            Game.Set("General", "FreePieces", "false");
            Assert.All(DvergrCatalog.Pieces, spec => Assert.Equal(DvergrCatalog.FormatCost(spec.Cost), Game.Cost(spec.Prefab)));
        }

        [Fact]
        public void PlayerPiecesRefundAndWorldPiecesOnlyWhenSet()
        {
            // A piece with a creator drops its cost; a piece generated with the world drops
            // nothing unless WorldPiecesRefund is true.
            Assert.Contains("drops 3 YggdrasilWood", Game.Run(() => World.Remove("dvergrprops_chair", true)));
            Assert.DoesNotContain("drops", Game.Run(() => World.Remove("dvergrprops_wood_wall", false)));

            Game.Set("General", "WorldPiecesRefund", "true");
            Assert.Contains("drops 2 Copper", Game.Run(() => World.Remove("dvergrprops_wood_wall", false)));
            Game.Set("General", "WorldPiecesRefund", "false");

            // A piece that is not from the catalog drops as before.
            var copper = World.Prefab("Copper").GetComponent<ItemDrop>();
            // woodwall is not in the catalog, so its recoverable requirement is dropped even for a
            // world piece; its empty requirements are set back afterwards.
            Game.Piece("woodwall").m_resources = new[] { new Piece.Requirement { m_resItem = copper, m_amount = 1, m_recover = true } };
            Assert.Contains("drops 1 Copper", Game.Run(() => World.Remove("woodwall", false)));
            Game.Piece("woodwall").m_resources = new Piece.Requirement[0];
        }

        [Fact]
        public void MissingPrefabAndPrefabWithoutWearNTearAreSkipped()
        {
            Assert.Contains("prefab dvergrprops_crate_long not found; skipped", Game.FirstLoad);
            Assert.Contains("dvergrprops_crate has no WearNTear; skipped", Game.FirstLoad);
            // The rest and the wood wall.
            Assert.Equal(DvergrCatalog.Pieces.Length - 1, Game.FirstCount);
        }

        [Fact]
        public void EffectlessPieceTakesTheWoodWallsPlaceEffect()
        {
            // Assert.Same shows that a piece without its own effect gets the wood wall's
            // EffectList object itself, so a change to one shows in both, while the banner keeps
            // its own effect.
            Assert.Same(Game.Piece("woodwall").m_placeEffect, Game.Piece("dvergrprops_wood_pole").m_placeEffect);
            Assert.Equal("vfx_banner", Game.Piece("dvergrprops_banner").m_placeEffect.m_effectPrefabs.Single().name);
        }

        [Fact]
        public void DebugLogDescribesEachPieceAndTheHammer()
        {
            Assert.DoesNotContain("Hammer: added", Game.Run(World.Load));

            Game.Set("Debug", "DebugLog", "true");
            var log = Game.Run(World.Load);
            Game.Set("Debug", "DebugLog", "false");
            foreach (var spec in DvergrCatalog.Pieces)
                Assert.Contains(spec.Prefab + " '" + spec.Name + "' cost [" + string.Join(", ", spec.Cost.Select(r => r.Amount + " " + r.Item)) + "]", log);
            Assert.Contains("snaps [(0.0, 2.0, 0.0) (0.0, -2.0, 0.0)]", log);
            // "added 0" because every catalog piece is already in the Hammer from earlier loads.
            Assert.Contains("Hammer: added 0 dvergr pieces; place effect donor found", log);
        }

        [Fact]
        public void DestroyDropsTheHandlersAndThePatch()
        {
            var pole = World.Prefab("dvergrprops_wood_pole");
            // With the handlers gone a load no longer puts the pole back, and with the patch gone
            // a world-generated wall drops its Copper although WorldPiecesRefund is false.
            Object.Destroy(Game.Plugin);
            try
            {
                World.Hammer.m_pieces.Remove(pole);
                World.Load();
                Assert.DoesNotContain(pole, World.Hammer.m_pieces);
                Assert.Contains("drops 2 Copper", Game.Run(() => World.Remove("dvergrprops_wood_wall", false)));
            }
            finally
            {
                // A new plug-in reads back the cfg file the old one wrote, so the settings carry
                // over; Game.Plugin is replaced so that Game.Set reaches the new config.
                Game.Plugin = new GameObject("BepInEx_Manager").AddComponent<DvergrPiecesPlugin>();
                World.Load();
            }
            Assert.Contains(pole, World.Hammer.m_pieces);
        }
    }
}
