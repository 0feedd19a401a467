// 示例宿主:代替游戏和 BepInEx 做宿主的那一份工作。在替身游戏里摆好一个小银河,像 BepInEx 一样创建插件并运行 Awake,
// 然后逐行读标准输入:键名(KeyCode 的写法)按下一帧并运行 Update,yes / no 按下打开着的对话框的「是」/「否」。
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace CollectorDeployer.Example
{
    /// <summary>
    /// Main builds the galaxy first, then starts the plugin, then reads commands. The static fields
    /// below are shared by all of these steps, so BuildGalaxy must run before anything reads them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// This one id is used as the backpack item and as the protoId of collector prebuilds and
        /// entities, and Collectors counts by it.
        /// </summary>
        public const int CollectorItemId = 2105;

        /// <summary>
        /// BuildGalaxy fills these fields. Report lists A to E and leaves Rocky out.
        /// </summary>
        public static PlanetData A, B, C, Rocky, D, E;
        static MonoBehaviour _plugin;

        // 第一个参数:背包里轨道采集器的个数
        public static void Main(string[] args)
        {
            // With no argument the backpack gets 150 collectors; an argument that is not a number
            // makes int.Parse throw.
            BuildGalaxy(args.Length > 0 ? int.Parse(args[0]) : 150);
            StartPlugin();
            Report();
            // The loop runs until ReadLine returns null at the end of input.
            for (string line; (line = Console.ReadLine()) != null;)
            {
                line = line.Trim();
                KeyCode key;
                Console.WriteLine("> " + line);
                // yes and no are checked before key names, so they never reach Enum.TryParse.
                if (line == "yes" || line == "no") Answer(line == "yes");
                else if (Enum.TryParse(line, out key)) Frame(key);
                else Console.WriteLine("Type a key such as F8 or F9, or yes / no");
                // The state is reported after every line, even one that was not understood.
                Report();
            }
        }

        // 星 1:A(玩家所在)、B(太小)、C(气体驱动不了采集器)、岩石星球;星 2:D(还没有工厂)、E(有工厂但未加载)
        public static void BuildGalaxy(int collectors)
        {
            int[] gas = { 1120, 1121 };
            // The last argument is the x position. A sits at 0, the player's own position. B, C
            // and Rocky are a few thousand units away, while D and E are about 400000 away around
            // the second star.
            A = Planet(1, "A", EPlanetType.Gas, 80f, gas, 6.4e6, 0f);
            B = Planet(2, "B", EPlanetType.Gas, 60f, gas, 6.4e6, 3000f);
            C = Planet(3, "C", EPlanetType.Gas, 80f, new[] { 1011 }, 1e6, 6000f);
            Rocky = Planet(4, "Rocky", EPlanetType.Ocean, 200f, null, 0d, 9000f);
            D = Planet(5, "D", EPlanetType.Gas, 80f, gas, 6.4e6, 400000f);
            E = Planet(6, "E", EPlanetType.Gas, 80f, gas, 6.4e6, 420000f);
            GameMain.data = new GameData
            {
                galaxy = new GalaxyData
                {
                    stars = new[] { new StarData { planets = new[] { A, B, C, Rocky } }, new StarData { planets = new[] { D, E } } },
                    astrosFactory = new PlanetFactory[7],
                },
            };
            // Only A, the local planet, gets aux data with a grid of 80 segments.
            GameMain.localPlanet = A;
            A.aux = new PlanetAuxData { mainGrid = new PlanetGrid { segment = 80 } };

            // 背包:采集器之外的格子塞满可燃冰;物流背包的氢格子还有 20 个空位
            var player = GameMain.mainPlayer = new Player { package = new StorageComponent(20), uPosition = A.uPosition };
            player.deliveryPackage = new DeliveryPackage
            {
                unlocked = true,
                gridLength = 1,
                grids = new[] { new DeliveryPackage.GRID { itemId = 1120, count = 80, stackSizeModified = 100 } },
            };
            int inc;
            // The collectors go in first; the loop then adds item 1011 until a call returns 0,
            // which fills every remaining slot.
            player.package.AddItemStacked(CollectorItemId, collectors, 0, out inc);
            while (player.package.AddItemStacked(1011, 50, 0, out inc) > 0) { }

            // A:三个不在格点上的采集器,站里有气体;一个还在建造中
            foreach (float angle in new[] { 0.5f, 2.5f, 4.5f })
            {
                StationComponent station = AddCollector(A, angle);
                station.storage[0].count = 150;
                station.storage[1].count = 40;
            }
            // This prebuild still needs one item, so it stays in prebuildPool and Collectors
            // counts it along with the built stations.
            GameMain.data.GetOrCreateFactory(A).AddPrebuildDataWithComponents(new PrebuildData
                { protoId = CollectorItemId, pos = EquatorPoint(A, 1f), itemRequired = 1 });

            // E:两个不在格点上的采集器,站里有气体、物流运输机和空间翘曲器
            foreach (float angle in new[] { 0.5f, 2.5f })
            {
                StationComponent station = AddCollector(E, angle);
                station.storage[0].count = 100;
                station.storage[1].count = 30;
                station.idleDroneCount = 10;
                station.warperCount = 5;
            }
        }

        static PlanetData Planet(int id, string name, EPlanetType type, float radius, int[] gas, double heat, float x)
        {
            // Gas planets get a scale of 10 and all others a scale of 1.
            return new PlanetData
            {
                id = id, displayName = name, type = type, radius = radius, scale = type == EPlanetType.Gas ? 10f : 1f,
                gasItems = gas, gasTotalHeat = heat, uPosition = new Vector3(x, 0f, 0f),
            };
        }

        // 赤道上经度 angle 处、采集器高度上的一点
        public static Vector3 EquatorPoint(PlanetData planet, float angle)
        {
            // y is always 0. For example, angle 0 gives (0, 0, -h) and angle π/2 gives about (h,
            // 0, 0), where h is realRadius × 1.025 + 0.2.
            return new Vector3(Mathf.Sin(angle), 0f, -Mathf.Cos(angle)) * (planet.realRadius * 1.025f + 0.2f);
        }

        public static StationComponent AddCollector(PlanetData planet, float angle)
        {
            PlanetFactory factory = GameMain.data.GetOrCreateFactory(planet);
            // astrosFactory has 7 entries, so the planet ids 1 to 6 index it directly.
            GameMain.galaxy.astrosFactory[planet.id] = factory;
            int id = factory.AddPrebuildDataWithComponents(new PrebuildData { protoId = CollectorItemId, pos = EquatorPoint(planet, angle) });
            factory.BuildFinally(GameMain.mainPlayer, id, false, false);
            // The station is found through the last entity in the pool, which relies on
            // BuildFinally having just appended the collector's entity.
            return factory.transport.stationPool[factory.entityPool[factory.entityCursor - 1].stationId];
        }

        // 像 BepInEx 一样:找出带 BepInPlugin 的类,创建它,引擎调用 Awake
        public static void StartPlugin()
        {
            // Only the plugin's own assembly is searched; First throws if no class there carries
            // BepInPlugin.
            Type type = typeof(CollectorDeployerPlugin).Assembly.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin), false));
            _plugin = (MonoBehaviour)Activator.CreateInstance(type);
            Call("Awake");
        }

        // 按住一个键一帧:引擎调用 Update
        public static void Frame(KeyCode key)
        {
            // The key counts as down only while Update runs and is cleared right after, so
            // GetKeyDown is true for exactly one frame.
            Input.keysDown.Add(key);
            Call("Update");
            Input.keysDown.Clear();
        }

        static void Call(string message)
        {
            // NonPublic lets this find a private Awake or Update, as Unity does.
            _plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(_plugin, null);
        }

        public static void Answer(bool yes)
        {
            if (UIMessageBox.current == null) Console.WriteLine("No dialog is open");
            else UIMessageBox.current.Press(yes ? 2 : 1);
        }

        public static int Collectors(PlanetData planet)
        {
            PlanetFactory factory = planet.factory;
            if (factory == null) return 0;
            // Slots with id 0 or less are skipped as unused.
            return factory.entityPool.Count(e => e.id > 0 && e.protoId == CollectorItemId)
                + factory.prebuildPool.Count(p => p.id > 0 && p.protoId == CollectorItemId);
        }

        static void Report()
        {
            Player player = GameMain.mainPlayer;
            foreach (var drop in player.dropped)
                Console.WriteLine("dropped: {0} ×{1}", Localization.Translate(LDB.items.Select(drop.Key).Name), drop.Value);
            // Dropped items are cleared once printed, so each drop is reported once.
            player.dropped.Clear();
            Console.WriteLine("collectors: {0} | inventory: {1}",
                string.Join("  ", new[] { A, B, C, D, E }.Select(p => p.displayName + " " + Collectors(p)).ToArray()),
                player.package.GetItemCount(CollectorItemId));
        }
    }
}
