// 替身(stand-in):游戏 Dyson Sphere Program 自己的程序集(Assembly-CSharp)中 CollectorDeployer 用到的部分,
// 按自身的状态做最简单的真实工作;不是游戏本身。界面只把显示的内容打印出来,音效不出声。
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static Player mainPlayer;
    public static PlanetData localPlanet;

    public static GalaxyData galaxy { get { return data?.galaxy; } }
}

public class GameData
{
    public GalaxyData galaxy;
    public PlanetFactory[] factories = new PlanetFactory[64];
    public int factoryCount;

    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        if (planet.factory == null) factories[factoryCount++] = planet.factory = new PlanetFactory { planet = planet };
        return planet.factory;
    }
}

public class GalaxyData
{
    public StarData[] stars;
    public PlanetFactory[] astrosFactory;
}

public class StarData
{
    public PlanetData[] planets;
}

public enum EPlanetType
{
    None,
    Ocean,
    Gas,
}

public class PlanetData
{
    public int id;
    public EPlanetType type;
    public string displayName;
    public float radius = 200f;
    public float scale = 1f;
    public Vector3 uPosition;
    public PlanetFactory factory;
    public PlanetAuxData aux;
    public int[] gasItems;
    public double gasTotalHeat;

    public float realRadius { get { return radius * scale; } }
    // 只有玩家所在星球的工厂是加载着的
    public bool factoryLoaded { get { return factory != null && GameMain.localPlanet == this; } }
}

public class PlanetAuxData
{
    public PlanetGrid mainGrid;
}

// 星球表面的格点:每段 5 个格点,纬度行从赤道往两极,经度段数随纬度减少
public class PlanetGrid
{
    public int segment;

    public static int DetermineLongitudeSegmentCount(int latitudeIndex, int segment)
    {
        return Math.Max(1, (int)Math.Ceiling(Math.Cos(latitudeIndex * Math.PI * 2.0 / segment) * segment));
    }

    // 最近的格点的方向
    public Vector3 SnapTo(float longitude, float latitude)
    {
        double latStep = Math.PI * 2.0 / (segment * 5);
        double lat = Math.Round(latitude / latStep) * latStep;
        double lonStep = Math.PI * 2.0 / (DetermineLongitudeSegmentCount((int)Math.Round(Math.Abs(lat) / latStep) / 5, segment) * 5);
        double lon = Math.Round(longitude / lonStep) * lonStep;
        return new Vector3((float)(Math.Sin(lon) * Math.Cos(lat)), (float)Math.Sin(lat), (float)(-Math.Cos(lon) * Math.Cos(lat)));
    }
}

public static class Maths
{
    // 把 y 轴转到 pos 的方向(星球表面朝上),再绕它转 angle 度
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        Vector3 n = pos.normalized;
        float k = 1f / (float)Math.Sqrt(2f + 2f * n.y);
        float x = n.z * k, z = -n.x * k, w = (1f + n.y) * k;
        float s = Mathf.Sin(angle * 0.008726646f), c = Mathf.Cos(angle * 0.008726646f);
        return new Quaternion(x * c - z * s, w * s, z * c + x * s, w * c);
    }
}

public class ItemProto
{
    public int ID;
    public string Name;        // 翻译用的键
    public string name;        // 显示名,替身中不填,由 Localization 翻译 Name
    public int StackSize;
    public PrefabDesc prefabDesc;
}

public class PrefabDesc
{
    public bool isCollectStation;
    public int modelIndex;
    public long workEnergyPerTick;
    public float stationCollectSpeed;
}

public class ItemProtoSet
{
    readonly Dictionary<int, ItemProto> items = new Dictionary<int, ItemProto>();

    public ItemProtoSet(params ItemProto[] protos)
    {
        foreach (ItemProto proto in protos) items[proto.ID] = proto;
    }

    public ItemProto Select(int id)
    {
        ItemProto proto;
        return items.TryGetValue(id, out proto) ? proto : null;
    }
}

public static class LDB
{
    public static readonly ItemProtoSet items = new ItemProtoSet(
        new ItemProto { ID = 2105, Name = "轨道采集器", StackSize = 30, prefabDesc = new PrefabDesc
            { isCollectStation = true, modelIndex = 117, workEnergyPerTick = 500000, stationCollectSpeed = 8f } },
        new ItemProto { ID = 1099, Name = "沙土", StackSize = 1000 },
        new ItemProto { ID = 5001, Name = "物流运输机", StackSize = 100 },
        new ItemProto { ID = 5002, Name = "星际物流运输船", StackSize = 20 },
        new ItemProto { ID = 1210, Name = "空间翘曲器", StackSize = 100 },
        new ItemProto { ID = 1120, Name = "氢", StackSize = 100 },
        new ItemProto { ID = 1121, Name = "重氢", StackSize = 100 },
        new ItemProto { ID = 1011, Name = "可燃冰", StackSize = 50 });
}

public static class Localization
{
    public static bool isZHCN;   // 游戏语言是否为简体中文

    static readonly Dictionary<string, string> english = new Dictionary<string, string>
    {
        { "否", "No" }, { "是", "Yes" }, { "轨道采集器", "Orbital Collector" }, { "沙土", "Sand" },
        { "物流运输机", "Logistics Drone" }, { "星际物流运输船", "Logistics Vessel" }, { "空间翘曲器", "Space Warper" },
        { "氢", "Hydrogen" }, { "重氢", "Deuterium" }, { "可燃冰", "Fire Ice" },
    };

    public static string Translate(string key)
    {
        string en;
        return !isZHCN && english.TryGetValue(key, out en) ? en : key;
    }
}

public class Player
{
    public StorageComponent package;
    public DeliveryPackage deliveryPackage;
    public Vector3 uPosition;
    public int sandCount;
    public PlayerController controller;
    public readonly Dictionary<int, int> dropped = new Dictionary<int, int>();   // 放不下而掉落的物品,留给宿主显示

    public Player() { controller = new PlayerController { actionBuild = new PlayerAction_Build { player = this } }; }

    public PlanetFactory factory { get { return GameMain.localPlanet?.factory; } }

    // 沙土不占格子;其他物品先放进背包,再放进物流背包里同种物品的格子,其余掉落;返回放进去的个数
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId, bool useBan)
    {
        if (itemId == 1099)
        {
            sandCount += count;
            return count;
        }
        int remainInc;
        int added = package.AddItemStacked(itemId, count, inc, out remainInc);
        for (int g = 0; deliveryPackage != null && deliveryPackage.unlocked && g < deliveryPackage.gridLength; g++)
        {
            if (deliveryPackage.grids[g].itemId != itemId) continue;
            int fit = Math.Max(0, Math.Min(count - added, deliveryPackage.grids[g].stackSizeModified - deliveryPackage.grids[g].count));
            deliveryPackage.grids[g].count += fit;
            added += fit;
        }
        if (added < count && throwTrash)
        {
            int old;
            dropped.TryGetValue(itemId, out old);
            dropped[itemId] = old + count - added;
        }
        return added;
    }
}

public class PlayerController
{
    public PlayerAction_Build actionBuild;
}

public class PlayerAction_Build
{
    public Player player;

    // 游戏自带的拆除:返还建筑本身和物流站里的物品,再拆掉
    public bool DoDismantleObject(int objId)
    {
        PlanetFactory factory = player.factory;
        int protoId;
        if (objId > 0)
        {
            EntityData entity = factory.entityPool[objId];
            if (entity.id != objId) return false;
            protoId = entity.protoId;
            Give(protoId, 1);
            StationComponent station = factory.transport.stationPool[entity.stationId];
            if (station != null)
            {
                foreach (StationStore store in station.storage) Give(store.itemId, store.count);
                Give(5001, station.idleDroneCount);
                Give(5002, station.idleShipCount);
                Give(1210, station.warperCount);
            }
        }
        else
        {
            PrebuildData prebuild = factory.prebuildPool[-objId];
            if (prebuild.id != -objId) return false;
            protoId = prebuild.protoId;
            if (prebuild.itemRequired == 0) Give(protoId, 1);
        }
        factory.DismantleFinally(player, objId, ref protoId);
        return true;
    }

    void Give(int itemId, int count)
    {
        if (itemId > 0 && count > 0) UIItemup.Up(itemId, player.TryAddItemToPackage(itemId, count, 0, true, 0, false));
    }
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int count;
    }

    public int size;
    public int type;
    public GRID[] grids;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public int GetItemCount(int itemId)
    {
        int count = 0;
        foreach (GRID grid in grids) if (grid.itemId == itemId) count += grid.count;
        return count;
    }

    // 先补满同种物品的堆,再占空格子;返回放进去的个数。替身不记增产点数
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        int stackSize = LDB.items.Select(itemId).StackSize;
        int added = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < size && added < count; i++)
            {
                if (grids[i].itemId != (pass == 0 ? itemId : 0)) continue;
                int fit = Math.Min(stackSize - grids[i].count, count - added);
                grids[i].itemId = itemId;
                grids[i].count += fit;
                added += fit;
            }
        }
        remainInc = inc;
        return added;
    }

    // 从最后的格子往前取,count 变为实际取到的个数
    public void TakeTailItems(ref int itemId, ref int count, ref int inc, bool useBan)
    {
        int taken = 0;
        for (int i = size - 1; i >= 0 && taken < count; i--)
        {
            if (grids[i].itemId != itemId) continue;
            int take = Math.Min(grids[i].count, count - taken);
            grids[i].count -= take;
            taken += take;
            if (grids[i].count == 0) grids[i].itemId = 0;
        }
        count = taken;
        // This stub always reports zero proliferator points and ignores useBan. The game's version
        // reports the points carried by the items it took.
        inc = 0;
    }
}

public class DeliveryPackage
{
    public struct GRID
    {
        public int itemId;
        public int count;
        public int stackSizeModified;
    }

    public bool unlocked;
    public int gridLength;
    public GRID[] grids;
}

public struct EntityData
{
    public int id;
    public int protoId;
    public Vector3 pos;
    public int stationId;
}

public struct PrebuildData
{
    public int id;
    public bool isDestroyed;
    public short protoId;
    public short modelIndex;
    public Vector3 pos, pos2;
    public Quaternion rot, rot2;
    public int itemRequired;
    public int[] parameters;

    public void InitParametersArray(int len) { parameters = new int[len]; }
}

public struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
}

public class StationComponent
{
    public int id;
    public StationStore[] storage;
    public int idleDroneCount;
    public int idleShipCount;
    public int warperCount;
}

public class PlanetTransport
{
    public StationComponent[] stationPool = new StationComponent[16];
    public int stationCursor = 1;
}

public class PlanetFactory
{
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[16];
    public int entityCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[16];
    public int prebuildCursor = 1;
    public PlanetTransport transport = new PlanetTransport();

    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        prebuild.id = prebuildCursor;
        Add(ref prebuildPool, ref prebuildCursor, prebuild);
        return prebuild.id;
    }

    // 预建变成实体;采集器带一个物流站,存储格放星球的气体
    public void BuildFinally(Player player, int prebuildId, bool autoRefresh, bool flattenTerrain)
    {
        PrebuildData prebuild = prebuildPool[prebuildId];
        prebuildPool[prebuildId] = default(PrebuildData);
        var entity = new EntityData { id = entityCursor, protoId = prebuild.protoId, pos = prebuild.pos };
        if (LDB.items.Select(prebuild.protoId).prefabDesc.isCollectStation)
        {
            entity.stationId = transport.stationCursor;
            var station = new StationComponent { id = entity.stationId, storage = new StationStore[planet.gasItems.Length] };
            for (int s = 0; s < station.storage.Length; s++) station.storage[s].itemId = planet.gasItems[s];
            Add(ref transport.stationPool, ref transport.stationCursor, station);
        }
        Add(ref entityPool, ref entityCursor, entity);
    }

    // 直接拆除,不返还物品;objId 为负是预建
    public void DismantleFinally(Player player, int objId, ref int protoId)
    {
        if (objId < 0)
        {
            protoId = prebuildPool[-objId].protoId;
            prebuildPool[-objId] = default(PrebuildData);
            return;
        }
        protoId = entityPool[objId].protoId;
        transport.stationPool[entityPool[objId].stationId] = null;
        entityPool[objId] = default(EntityData);
    }

    static void Add<T>(ref T[] pool, ref int cursor, T item)
    {
        if (cursor == pool.Length) Array.Resize(ref pool, cursor * 2);
        pool[cursor++] = item;
    }
}

public class VFAudio
{
    // 音效:替身不出声
    public static VFAudio Create(string name, object follow, Vector3 pos, bool play, int channel, int index, long seed)
    {
        return new VFAudio();
    }
}

public static class UIRealtimeTip
{
    public static void Popup(string text) { Popup(text, false); }
    public static void Popup(string text, bool sound) { Console.WriteLine("[tip] " + text); }
}

public static class UIItemup
{
    public static void Up(int itemId, int count)
    {
        if (count > 0) Console.WriteLine("[+] {0} ×{1}", Localization.Translate(LDB.items.Select(itemId).Name), count);
    }
}

public class UIMessageBox
{
    public const int WARNING = 2;

    public delegate void Response();

    public static UIMessageBox current;   // 打开着的对话框,宿主按它的按钮
    public Response response1, response2;

    public static UIMessageBox Show(string title, string message, string button1, string button2, int type,
        Response response1, Response response2)
    {
        Console.WriteLine("[dialog] {0}\n{1}\n[{2}] [{3}]", title, message, button1, button2);
        return current = new UIMessageBox { response1 = response1, response2 = response2 };
    }

    // 按下第 1 或第 2 个按钮:对话框关上,再执行该按钮的回应
    public void Press(int button)
    {
        current = null;
        (button == 1 ? response1 : response2)?.Invoke();
    }
}
