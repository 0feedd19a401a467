/*
 * Runs the deployer end to end against the game classes and checks both the tips and dialogs it
 * prints and the planets and inventory it leaves. Most tests rebuild the galaxy and restart the
 * plugin, press a hotkey with Program.Frame and answer any dialog with Program.Answer. Run
 * captures everything the game writes to the console. Snapshot turns collector counts and
 * inventory into one string, so a test can show that a refusal or a No answer changed nothing.
 */
using System;
using System.IO;
using System.Linq;
using CollectorDeployer.Example;
using UnityEngine;
using Xunit;

// 替身游戏是全局状态,测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollectorDeployer.Tests
{
    public class DeployTests
    {
        // 运行宿主的操作,返回游戏打印的提示和对话框
        static string Run(Action action)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            // The finally block restores the real console even when the action throws, so a failed
            // assertion does not leave later output going into a discarded writer.
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        static string Deploy(KeyCode key, bool answer)
        {
            // Presses the key and then answers the dialog it opened with the given choice,
            // capturing the output of both steps.
            return Run(() => { Program.Frame(key); Program.Answer(answer); });
        }

        static void StandOn(PlanetData planet)
        {
            // factoryLoaded is true only when the planet has a factory and is also
            // GameMain.localPlanet, so both steps are needed for the planet to count as loaded.
            GameMain.data.GetOrCreateFactory(planet);
            GameMain.localPlanet = planet;
        }

        static void AddCollectors(PlanetData planet, int count)
        {
            // k × 2π / count spreads the collectors evenly by longitude. For 37 collectors the
            // step is about 0.17 rad.
            for (int k = 0; k < count; k++) Program.AddCollector(planet, k * 2f * (float)Math.PI / count);
        }

        static int Inventory(int itemId)
        {
            int dropped;
            // When the item was never dropped, TryGetValue leaves dropped at 0, so only the
            // package count is returned.
            GameMain.mainPlayer.dropped.TryGetValue(itemId, out dropped);
            return GameMain.mainPlayer.package.GetItemCount(itemId) + dropped;
        }

        // 各气态巨星的采集器个数、背包和物流背包的每一格、掉落物
        static string Snapshot()
        {
            Player player = GameMain.mainPlayer;
            // The order is fixed (planets A to E, then package grids, delivery grids, dropped
            // items), so two equal strings mean the same state.
            return string.Join(" ", new[] { Program.A, Program.B, Program.C, Program.D, Program.E }
                .Select(p => Program.Collectors(p).ToString())
                .Concat(player.package.grids.Select(g => g.itemId + "x" + g.count))
                .Concat(player.deliveryPackage.grids.Select(g => g.count.ToString()))
                .Concat(player.dropped.Select(d => d.Key + "x" + d.Value)).ToArray());
        }

        [Fact]
        public void LocalHotkeyReachesDeployWhenNoGameIsLoaded()
        {
            GameMain.data = null;
            GameMain.mainPlayer = null;
            string output = Run(() => { Program.StartPlugin(); Program.Frame(KeyCode.F8); });
            Assert.Contains("[tip] Game data is not loaded yet", output);
        }

        [Fact]
        public void LocalHotkeyDeploys40CollectorsEvenlyOnTheEquator()
        {
            Program.BuildGalaxy(150);
            Program.StartPlugin();
            Assert.Contains("40 orbital collectors deployed", Deploy(KeyCode.F8, true));

            // 旧的 3 个和建造中的 1 个都拆掉了
            Assert.Equal(40, Program.Collectors(Program.A));
            // Live entities have id > 0. DismantleFinally resets a removed slot to default, so its
            // id becomes 0 and it is filtered out here.
            var angles = Program.A.factory.entityPool.Where(e => e.id > 0).Select(e =>
            {
                Assert.Equal(0f, e.pos.y);
                // 80 × 10 × 1.025 + 0.2 = 820.2 is the expected distance from the planet centre,
                // checked to 2 decimals.
                Assert.Equal(80f * 10f * 1.025f + 0.2f, (float)Math.Sqrt(e.pos.sqrMagnitude), 2);
                // Atan2(x, −z) inverts SnapTo's x = sin(lon)·cos(lat) and z = −cos(lon)·cos(lat),
                // so it yields the longitude.
                return Math.Atan2(e.pos.x, -e.pos.z);
            }).OrderBy(a => a).ToArray();
            // π/20 is 2π/40, so the 40 sorted longitudes must be one even step apart.
            for (int i = 1; i < angles.Length; i++) Assert.Equal(Math.PI / 20, angles[i] - angles[i - 1], 4);
            Assert.Equal(150 + 3 - 40, GameMain.mainPlayer.package.GetItemCount(Program.CollectorItemId));
        }

        [Fact]
        public void CollectorWithinOneMetreOfAGridPointStays()
        {
            Program.BuildGalaxy(150);
            Program.StartPlugin();
            // 赤道格点 37(共 400 个)旁 0.5 m
            Program.AddCollector(Program.A, 37 * 2f * (float)Math.PI / 400 + 0.5f / 820.2f);
            int id = Program.A.factory.entityCursor - 1;
            Vector3 pos = Program.A.factory.entityPool[id].pos;

            Deploy(KeyCode.F8, true);
            Assert.Equal(id, Program.A.factory.entityPool[id].id);
            Assert.Equal(pos, Program.A.factory.entityPool[id].pos);
            Assert.Equal(40, Program.Collectors(Program.A));
            // Only 39 collectors are taken from the inventory, because the kept one counts toward
            // the 40.
            Assert.Equal(150 + 3 - 39, GameMain.mainPlayer.package.GetItemCount(Program.CollectorItemId));
        }

        [Fact]
        public void RefusalsTipAndLeavePlanetsAndInventoryUntouched()
        {
            // Each case gives the number of collectors in the inventory, the setup, the hotkey and
            // the tip it must print. F9 needs 120 because three gas giants take 40 each.
            var cases = new (int collectors, Action setup, KeyCode key, string tip)[]
            {
                (150, () => GameMain.localPlanet = Program.Rocky, KeyCode.F8, "Only available on gas giants"),
                (150, () => GameMain.localPlanet = Program.D, KeyCode.F8, "Planet data is not loaded yet"),
                (150, () => StandOn(Program.C), KeyCode.F8, "This planet cannot power orbital collectors"),
                (150, () => StandOn(Program.B), KeyCode.F8, "Planet is too small to fit 40 orbital collectors"),
                (150, () => AddCollectors(Program.A, 37), KeyCode.F8, "This planet already has 41 orbital collectors"),
                (150, () => { AddCollectors(Program.D, 40); StandOn(Program.D); }, KeyCode.F8,
                    "40 orbital collectors are already deployed on the equator"),
                (30, () => { }, KeyCode.F8, "Not enough orbital collectors: need 40, have 30 in inventory + 3 from removal"),
                (100, () => { }, KeyCode.F9, "Not enough orbital collectors: need 120, have 100 in inventory + 5 from removal"),
            };
            foreach (var c in cases)
            {
                Program.BuildGalaxy(c.collectors);
                Program.StartPlugin();
                c.setup();
                string before = Snapshot();
                // A refusal must print the tip, leave no dialog open and leave the snapshot
                // exactly as before.
                Assert.Contains("[tip] " + c.tip, Run(() => Program.Frame(c.key)));
                Assert.Null(UIMessageBox.current);
                Assert.Equal(before, Snapshot());
            }
        }

        [Fact]
        public void OverflowQuestionListsWhatWontFitAndNoChangesNothing()
        {
            Program.BuildGalaxy(150);
            Program.StartPlugin();
            // Puts 500 sand into storage slot 1 of station 1 on planet A.
            Program.A.factory.transport.stationPool[1].storage[1] = new StationStore { itemId = 1099, count = 500 };
            string before = Snapshot();

            // 一个空格子放 100 个氢,物流背包的氢格子再放 20 个;沙土不占格子
            string output = Deploy(KeyCode.F8, false);
            // Sand never appears in the list because TryAddItemToPackage adds it to sandCount,
            // which has no grid and cannot overflow.
            Assert.Contains("will drop:\nHydrogen ×330, Deuterium ×80\n", output);
            Assert.DoesNotContain("Sand", output);
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void GalaxyHotkeyDeploysOnEveryUsableGasGiant()
        {
            Program.BuildGalaxy(150);
            Program.StartPlugin();
            // D has no factory before the run. The check below shows the deploy created one and
            // registered it in astrosFactory under D's id.
            Assert.Null(Program.D.factory);
            string output = Run(() => Program.Frame(KeyCode.F9));
            Assert.Contains("deployed on 3 gas giant(s): 120 built, 6 off-grid removed.\n2 skipped (collectors can't work there)", output);

            Assert.Contains("Deployed on 3 gas giants, 120 orbital collectors built", Run(() => Program.Answer(true)));
            foreach (PlanetData planet in new[] { Program.A, Program.D, Program.E }) Assert.Equal(40, Program.Collectors(planet));
            Assert.Same(Program.D.factory, GameMain.galaxy.astrosFactory[Program.D.id]);
            Assert.Equal(150 + 5 - 120, GameMain.mainPlayer.package.GetItemCount(Program.CollectorItemId));
        }

        [Fact]
        public void GalaxySkipsPlanetsWithTooManyAndUnloadedPlanetsGiveBackTheirStations()
        {
            Program.BuildGalaxy(150);
            Program.StartPlugin();
            AddCollectors(Program.D, 41);
            Assert.Contains("2 gas giant(s): 80 built, 6 off-grid removed.\n1 skipped (more than 40 collectors)",
                Deploy(KeyCode.F9, true));

            // D already had 41 collectors, so it is skipped and keeps them all.
            Assert.Equal(41, Program.Collectors(Program.D));
            Assert.Equal(40, Program.Collectors(Program.E));
            // Station slots 1 and 2 on E are null after the run, so the stations of E's old
            // collectors were dismantled.
            Assert.Equal(new StationComponent[2], Program.E.factory.transport.stationPool.Skip(1).Take(2));
            // 返还进背包,放不下的掉在玩家身边
            Assert.Equal(150 + 5 - 80, Inventory(Program.CollectorItemId));
            Assert.Equal(20, Inventory(5001));
            Assert.Equal(10, Inventory(1210));
            // Hydrogen is counted across package, dropped items and delivery grid 0 together,
            // since returned items go to whichever has room.
            Assert.Equal(3 * 150 + 2 * 100, Inventory(1120) + GameMain.mainPlayer.deliveryPackage.grids[0].count - 80);
        }
    }
}
