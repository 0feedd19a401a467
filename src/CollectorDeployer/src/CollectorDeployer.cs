/*
 * Plans and places 40 orbital collectors evenly around the equator of gas giants, either on the
 * gas giant the player stands on or on every gas giant in the galaxy. A request builds a Batch:
 * each planet gets a PlanetPlan that checks collector power, scans existing collectors and
 * prebuilds, picks equator targets, checks spacing and splits existing collectors into kept and
 * dismantled. CheckEnough then compares the collectors on hand with the number needed, and
 * PredictOverflow simulates the inventory to list items that would drop. After confirmation the
 * batch is rebuilt and Execute reserves collectors, dismantles, builds nearest planets first and
 * returns leftovers. The static _dialogOpen flag keeps a second request from starting while a
 * confirmation dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CollectorDeployer
{
    /// <summary>
    /// Every member is static, and all requests share the single _dialogOpen flag.
    /// </summary>
    internal static class CollectorDeploy
    {
        // 赤道上部署的轨道采集器个数
        public const int CollectorCount = 40;

        /// <summary>
        /// Looked up in LDB.items by TryGetContext, which rejects it unless its prefab is a collect
        /// station.
        /// </summary>
        const int OrbitalCollectorItemId = 2105;
        const int SandItemId = 1099;              // 沙土不占背包格子,不算掉落物品
        /// <summary>
        /// Squared distance, so TargetsAreFarEnough can compare sqrMagnitude values without a
        /// square root; any neighbouring target pair closer than this marks the planet TooSmall.
        /// </summary>
        const float CollectorMinSqrDistance = 14297f; // 相邻两个采集器中心的平方距离下限
        const float MatchSqrDistance = 1f;        // 小于 1 m 算作已有采集器,不拆掉不重建

        /// <summary>
        /// Set by Confirm and cleared by either dialog button, so both Request methods return at
        /// once while a dialog is open.
        /// </summary>
        static bool _dialogOpen;

        // 部署到「当前所在的气态巨星」
        public static void RequestLocal()
        {
            // A click during an open dialog is ignored with no tip shown.
            if (_dialogOpen) return;
            var batch = MakeLocalBatch();
            if (batch == null) return;

            // The local deploy asks for confirmation only when some item would drop; an empty
            // overflow runs Execute straight away with this batch.
            var overflow = PredictOverflow(batch);
            if (overflow.Count == 0) Execute(batch);
            else Confirm(Lang.TipTitle, Lang.T("背包空间不足，拆除旧的轨道采集器后以下物品会掉落：\n"
                + FormatItems(overflow) + "\n\n是否继续？",
                "Not enough inventory space. Removing the old orbital collectors will drop:\n"
                + FormatItems(overflow) + "\n\nContinue?"), MakeLocalBatch);
        }

        // 部署到「所有气态巨星」
        public static void RequestGalaxy()
        {
            if (_dialogOpen) return;
            var batch = MakeGalaxyBatch();
            if (batch == null) return;

            var overflow = PredictOverflow(batch);
            // The galaxy deploy always asks for confirmation, with the plan count, collectors to
            // build and collectors to remove all computed from this batch.
            var message = Lang.T(string.Format("将在 {0} 颗气态巨星上部署轨道采集器：新建 {1} 个，拆除 {2} 个不在格点上的。",
                    batch.plans.Count, batch.NeededCount, batch.DismantleCount),
                string.Format("Orbital collectors will be deployed on {0} gas giant(s): {1} built, {2} off-grid removed.",
                    batch.plans.Count, batch.NeededCount, batch.DismantleCount));
            // Each skipped category is added only when its counter is non-zero, and the parts are
            // joined into one line.
            var skipped = new List<string>();
            if (batch.doneCount > 0)
                skipped.Add(Lang.T(string.Format("已部署完毕 {0} 颗", batch.doneCount),
                    string.Format("{0} already done", batch.doneCount)));
            if (batch.tooManyCount > 0)
                skipped.Add(Lang.T(string.Format("采集器超过 {0} 个，跳过 {1} 颗", CollectorCount, batch.tooManyCount),
                    string.Format("{0} skipped (more than {1} collectors)", batch.tooManyCount, CollectorCount)));
            if (batch.unusableCount > 0)
                skipped.Add(Lang.T(string.Format("无法使用采集器，跳过 {0} 颗", batch.unusableCount),
                    string.Format("{0} skipped (collectors can't work there)", batch.unusableCount)));
            if (skipped.Count > 0) message += "\n" + string.Join(Lang.T("；", "; "), skipped.ToArray());
            if (overflow.Count > 0)
                message += Lang.T("\n\n背包空间不足，以下物品会掉落：\n" + FormatItems(overflow),
                    "\n\nNot enough inventory space. These items will drop:\n" + FormatItems(overflow));
            message += Lang.T("\n\n是否继续？", "\n\nContinue?");

            // The batch built here serves only to produce the message; confirming rebuilds it
            // through MakeGalaxyBatch.
            Confirm(Lang.GalaxyTipTitle, message, MakeGalaxyBatch);
        }

        /// <summary>
        /// The title and message describe the batch from when the dialog opened, but the "yes"
        /// button calls rebuild, so Execute works on the state at confirmation time. The fresh
        /// batch goes through CheckEnough again but not through PredictOverflow.
        /// </summary>
        static void Confirm(string title, string message, Func<Batch> rebuild)
        {
            _dialogOpen = true;
            // The first response belongs to the "no" button and only clears the flag; the second
            // belongs to "yes".
            UIMessageBox.Show(title, message,
                Localization.Translate("否"), Localization.Translate("是"),
                UIMessageBox.WARNING,
                new UIMessageBox.Response(() => { _dialogOpen = false; }),
                new UIMessageBox.Response(() =>
                {
                    _dialogOpen = false;
                    var fresh = rebuild();
                    // rebuild returns null when its checks fail (it has already shown a tip), and
                    // then nothing is deployed.
                    if (fresh != null) Execute(fresh);
                }));
        }

        // ---------- 批次构建 ----------

        static Batch MakeLocalBatch()
        {
            // Every failure path shows a tip and returns null, and callers treat null as "do
            // nothing".
            Player player;
            ItemProto item;
            if (!TryGetContext(out player, out item)) return null;

            var planet = GameMain.localPlanet;
            if (planet == null || planet.type != EPlanetType.Gas)
            {
                UIRealtimeTip.Popup(Lang.T("只能在气态巨星上使用", "Only available on gas giants"), true);
                return null;
            }
            // The player's factory must be this planet's factory, because Dismantle uses the
            // in-game dismantle action for local plans.
            if (player.factory == null || player.factory.planet != planet)
            {
                UIRealtimeTip.Popup(Lang.T("星球数据尚未加载", "Planet data is not loaded yet"), true);
                return null;
            }

            // Ok and any status not listed in the switch fall through to the IsDone and supply
            // checks.
            PlanetStatus status;
            var plan = PlanPlanet(player, planet, item, out status);
            switch (status)
            {
                case PlanetStatus.NoPower:
                    UIRealtimeTip.Popup(Lang.T("该星球的资源不足以驱动轨道采集器", "This planet cannot power orbital collectors"), true);
                    return null;
                case PlanetStatus.TooSmall:
                    UIRealtimeTip.Popup(Lang.T(string.Format("星球太小，赤道上放不下 {0} 个轨道采集器", CollectorCount),
                        string.Format("Planet is too small to fit {0} orbital collectors on the equator", CollectorCount)), true);
                    return null;
                case PlanetStatus.TooMany:
                    UIRealtimeTip.Popup(Lang.T(string.Format("本星球已有 {0} 个轨道采集器，超过 {1} 个，不进行部署",
                            plan.existingCount, CollectorCount),
                        string.Format("This planet already has {0} orbital collectors (more than {1}); nothing deployed",
                            plan.existingCount, CollectorCount)), true);
                    return null;
            }
            // IsDone means no target is missing and nothing needs dismantling, so the planet
            // already has exactly the grid layout.
            if (plan.IsDone)
            {
                UIRealtimeTip.Popup(Lang.T(string.Format("赤道上已部署 {0} 个轨道采集器", CollectorCount),
                    string.Format("{0} orbital collectors are already deployed on the equator", CollectorCount)));
                return null;
            }

            // packageCount is read once here, and later supply checks and reservations in Execute
            // use this snapshot.
            var batch = new Batch { player = player, item = item, packageCount = player.package.GetItemCount(item.ID) };
            batch.plans.Add(plan);
            return CheckEnough(batch) ? batch : null;
        }

        /// <summary>
        /// Builds one plan per usable gas giant. Planets that are done, unusable or over the limit
        /// are only counted for the confirmation message.
        /// </summary>
        static Batch MakeGalaxyBatch()
        {
            Player player;
            ItemProto item;
            if (!TryGetContext(out player, out item)) return null;
            var galaxy = GameMain.galaxy;
            if (galaxy == null || galaxy.stars == null) return null;

            var batch = new Batch { player = player, item = item, packageCount = player.package.GetItemCount(item.ID) };
            foreach (StarData star in galaxy.stars)
            {
                if (star == null || star.planets == null) continue;
                foreach (PlanetData planet in star.planets)
                {
                    if (planet == null || planet.type != EPlanetType.Gas) continue;
                    PlanetStatus status;
                    var plan = PlanPlanet(player, planet, item, out status);
                    if (status == PlanetStatus.TooMany) { batch.tooManyCount++; continue; }
                    // Both NoPower and TooSmall land here, so the message cannot tell them apart.
                    if (status != PlanetStatus.Ok) { batch.unusableCount++; continue; } // 采集器无法工作的气态巨星跳过
                    if (plan.IsDone) { batch.doneCount++; continue; }
                    batch.plans.Add(plan);
                }
            }
            // When nothing is left to do, the tip says "all done" only if at least one planet
            // counted as done; otherwise it says there is nothing to deploy.
            if (batch.plans.Count == 0)
            {
                UIRealtimeTip.Popup(batch.doneCount > 0
                    ? Lang.T(string.Format("全银河 {0} 颗气态巨星均已部署完毕", batch.doneCount),
                        string.Format("All {0} gas giants in the galaxy are already deployed", batch.doneCount))
                    : Lang.T("没有可以部署的气态巨星", "No gas giant to deploy on"));
                return null;
            }
            // 离玩家近的星球先部署
            var playerPos = player.uPosition;
            // Execute stops building when it runs out of collectors, so this order makes any
            // shortfall land on the farthest planets.
            batch.plans.Sort((a, b) => (a.planet.uPosition - playerPos).sqrMagnitude
                .CompareTo((b.planet.uPosition - playerPos).sqrMagnitude));
            return CheckEnough(batch) ? batch : null;
        }

        /// <summary>
        /// The item is looked up before the player check, so both out values are assigned even when
        /// false is returned.
        /// </summary>
        static bool TryGetContext(out Player player, out ItemProto item)
        {
            player = GameMain.mainPlayer;
            item = LDB.items.Select(OrbitalCollectorItemId);
            if (player?.package == null || GameMain.data == null)
            {
                UIRealtimeTip.Popup(Lang.T("游戏数据尚未加载", "Game data is not loaded yet"), true);
                return false;
            }
            if (item?.prefabDesc == null || !item.prefabDesc.isCollectStation)
            {
                UIRealtimeTip.Popup(Lang.T("找不到轨道采集器数据", "Orbital collector data not found"), true);
                return false;
            }
            return true;
        }

        // 背包数量加上拆除返还的数量要够新建的个数
        static bool CheckEnough(Batch batch)
        {
            // Collectors freed by dismantling count toward the supply. Example: need 25, package
            // 10, recoverable 12 gives 22 < 25, so the tip shows "need 25, have 10 + 12".
            if (batch.AvailableCount >= batch.NeededCount) return true;
            int recoverable = batch.RecoverableCount;
            UIRealtimeTip.Popup(recoverable > 0
                ? Lang.T(string.Format("轨道采集器不足：需要 {0} 个，背包 {1} 个 + 拆除返还 {2} 个",
                    batch.NeededCount, batch.packageCount, recoverable),
                    string.Format("Not enough orbital collectors: need {0}, have {1} in inventory + {2} from removal",
                        batch.NeededCount, batch.packageCount, recoverable))
                : Lang.T(string.Format("轨道采集器不足：需要 {0} 个，背包中只有 {1} 个",
                    batch.NeededCount, batch.packageCount),
                    string.Format("Not enough orbital collectors: need {0}, only {1} in inventory",
                        batch.NeededCount, batch.packageCount)), true);
            return false;
        }

        // 规划一个气态巨星:扫描已有建筑,决定需要新建哪些格点、拆除哪些
        static PlanetPlan PlanPlanet(Player player, PlanetData planet, ItemProto item, out PlanetStatus status)
        {
            // A planet without a factory has never been loaded, so isLocal is false, no existing
            // collectors are found and all 40 targets end up missing.
            var factory = planet.factory;
            var plan = new PlanetPlan { planet = planet, factory = factory, isLocal = factory != null && factory == player.factory };

            // Checks run in order power, count, spacing, and the first failure returns a partly
            // filled plan. Only the TooMany case fills existingCount, which MakeLocalBatch uses in
            // its tip.
            if (!CanCollectorWork(planet, item.prefabDesc))
            {
                status = PlanetStatus.NoPower;
                return plan;
            }

            var existing = factory != null ? FindExistingCollectors(factory) : new List<ExistingCollector>();
            plan.existingCount = existing.Count;
            if (existing.Count > CollectorCount)
            {
                status = PlanetStatus.TooMany;
                return plan;
            }

            // Target positions depend on which grid phase best overlaps the existing entities.
            var targets = ChooseTargets(planet, existing);
            if (!TargetsAreFarEnough(targets))
            {
                status = PlanetStatus.TooSmall;
                return plan;
            }

            // 逐个核对已有采集器:离某个格点不到 1 m 的留在原地,其余的拆掉换位
            var claimed = new bool[targets.Count];
            // Only built entities can be kept in place, so prebuilds are always dismantled. Each
            // target is claimed at most once, so a second collector near an already claimed target
            // is removed. Example: 30 entities of which 28 match gives kept 28, dismantle 2 and
            // missing 12.
            foreach (ExistingCollector collector in existing)
            {
                int matched = collector.isEntity ? FindUnclaimedMatch(targets, claimed, collector.pos) : -1;
                if (matched >= 0)
                {
                    claimed[matched] = true;
                    plan.keptCount++;
                    continue;
                }
                plan.dismantle.Add(collector);
                // Only recoverable collectors add to recoverableCount, which CheckEnough counts as
                // supply.
                if (collector.recoverable) plan.recoverableCount++;
            }
            for (int i = 0; i < targets.Count; i++)
            {
                if (!claimed[i]) plan.missingTargets.Add(targets[i]);
            }
            status = PlanetStatus.Ok;
            return plan;
        }

        // ---------- 部署 ----------

        static void Execute(Batch batch)
        {
            // Call order matters: reserve from the package, dismantle, take the rest, then build,
            // and finally return whatever was not placed.
            Player player = batch.player;
            ItemProto item = batch.item;

            // 背包中要用来建造的部分先预留出来,拆除返还的物品才放得进空出来的背包位置
            int taken = TakeCollectors(player, item.ID, batch.ReservedFromPackage);

            int removed = 0;
            foreach (PlanetPlan plan in batch.plans)
            {
                foreach (ExistingCollector collector in plan.dismantle)
                {
                    if (Dismantle(player, plan, collector)) removed++;
                }
            }

            // This second take can include collectors just returned by dismantling.
            taken += TakeCollectors(player, item.ID, batch.NeededCount - taken);

            int built = 0;
            int planetsDone = 0;
            foreach (PlanetPlan plan in batch.plans)
            {
                // A plan that only dismantles still counts as a finished planet.
                if (plan.NeededCount == 0) { planetsDone++; continue; }
                if (taken <= 0) break;
                // Remote planets that have never been loaded get a factory here. When the factory
                // limit is reached, that planet is skipped with a warning and the following plans
                // are still tried.
                PlanetFactory factory = plan.factory ?? CreateFactory(plan.planet);
                if (factory == null)
                {
                    CollectorDeployerPlugin.Log?.LogWarning("Could not create a factory for " + plan.planet.displayName);
                    continue;
                }
                foreach (Vector3 pos in plan.missingTargets)
                {
                    if (taken <= 0) break;
                    // A failed build does not use up a collector, so the count stays in taken and
                    // is returned at the end.
                    if (BuildCollector(player, factory, item, pos)) { taken--; built++; }
                }
                planetsDone++;
            }

            // Collectors taken but not placed (build failures, skipped planets) go back into the
            // package.
            if (taken > 0)
                player.TryAddItemToPackage(item.ID, taken, 0, true, 0, false);
            if (built > 0 || removed > 0)
                VFAudio.Create("ui-click-2", null, Vector3.zero, true, 7, -1, -1L);

            // The shortage is measured against the plan, so failed builds and skipped planets
            // appear here too.
            int shortage = batch.NeededCount - built;
            if (shortage > 0)
                UIRealtimeTip.Popup(Lang.T(string.Format("轨道采集器不足：已新建 {0} 个，还差 {1} 个", built, shortage),
                    string.Format("Not enough orbital collectors: built {0}, {1} missing", built, shortage)), true);
            else if (batch.plans.Count == 1)
                UIRealtimeTip.Popup(Lang.T(string.Format("已部署 {0} 个轨道采集器", CollectorCount),
                    string.Format("{0} orbital collectors deployed", CollectorCount)));
            else
                UIRealtimeTip.Popup(Lang.T(string.Format("已在 {0} 颗气态巨星上部署轨道采集器，新建 {1} 个", planetsDone, built),
                    string.Format("Deployed on {0} gas giants, {1} orbital collectors built", planetsDone, built)));
            CollectorDeployerPlugin.Log?.LogInfo(string.Format(
                "Deploy: {0} planet(s), built {1}, dismantled {2}, missing {3}", batch.plans.Count, built, removed, Math.Max(0, shortage)));
        }

        /// <summary>
        /// Returns count as left by TakeTailItems, which callers treat as the number actually
        /// removed. The inc value it writes out is discarded.
        /// </summary>
        static int TakeCollectors(Player player, int itemId, int count)
        {
            if (count <= 0) return 0;
            int inc = 0;
            player.package.TakeTailItems(ref itemId, ref count, ref inc, false);
            return count;
        }

        // 尚未加载的星球要手动创建工厂,工厂数量已达上限时返回 null
        static PlanetFactory CreateFactory(PlanetData planet)
        {
            // The planet's factory goes into both the data factories and galaxy.astrosFactory at
            // planet.id.
            GameData data = GameMain.data;
            if (data.factoryCount >= data.factories.Length) return null;

            PlanetFactory factory = data.GetOrCreateFactory(planet);
            data.galaxy.astrosFactory[planet.id] = factory;
            return factory;
        }

        // 先添加预建数据,再直接完成建造
        static bool BuildCollector(Player player, PlanetFactory factory, ItemProto item, Vector3 pos)
        {
            // pos and pos2 and rot and rot2 are set to the same values, and the rotation comes
            // from the target position alone.
            var rot = Maths.SphericalRotation(pos, 0f);
            PrebuildData prebuild = new PrebuildData
            {
                isDestroyed = false,
                protoId = (short)item.ID,
                modelIndex = (short)item.prefabDesc.modelIndex,
                pos = pos,
                pos2 = pos,
                rot = rot,
                rot2 = rot,
            };
            prebuild.InitParametersArray(0);

            int id = factory.AddPrebuildDataWithComponents(prebuild);
            // A non-positive id means no prebuild was added; the failure is logged and the caller
            // keeps the collector.
            if (id <= 0)
            {
                CollectorDeployerPlugin.Log?.LogWarning(string.Format("AddPrebuildDataWithComponents failed on {0} at {1}",
                    factory.planet.displayName, pos));
                return false;
            }

            // The BuildFinally flags differ depending on whether the planet's factory is loaded.
            if (factory.planet.factoryLoaded) factory.BuildFinally(player, id, true, true);
            else factory.BuildFinally(player, id, false, false);
            return true;
        }

        // 当前星球走游戏自带的拆除流程;其他星球手动返还采集器和站内物品后直接拆除
        static bool Dismantle(Player player, PlanetPlan plan, ExistingCollector collector)
        {
            // objId is negative for prebuilds, and the in-game dismantle receives it as is. Its
            // result decides whether this counts as removed.
            if (plan.isLocal)
                return player.controller.actionBuild.DoDismantleObject(collector.objId);

            // Remote planets return the items by hand. The station's contents are zeroed after
            // returning them, so the station is empty when DismantleFinally runs. This path always
            // reports success.
            PlanetFactory factory = plan.factory;

            // 返还采集器本身
            if (collector.recoverable) ReturnItem(player, collector.protoId, 1, 0);

            StationComponent station;
            // Prebuilds have no station, so only the collector itself can be returned for them.
            if (collector.isEntity && TryGetStation(factory, collector.objId, out station))
            {
                for (int s = 0; s < station.storage.Length; s++)
                {
                    ReturnItem(player, station.storage[s].itemId, station.storage[s].count, station.storage[s].inc);
                    station.storage[s].count = 0;
                    station.storage[s].inc = 0;
                }
                ReturnItem(player, 5001, station.idleDroneCount, 0);  // 物流运输机
                ReturnItem(player, 5002, station.idleShipCount, 0);   // 星际物流运输船
                ReturnItem(player, 1210, station.warperCount, 0);     // 空间翘曲器
                station.idleDroneCount = 0;
                station.idleShipCount = 0;
                station.warperCount = 0;
            }

            int itemId = collector.protoId;
            factory.DismantleFinally(player, collector.objId, ref itemId);
            return true;
        }

        static void ReturnItem(Player player, int itemId, int count, int inc)
        {
            // Empty slots (itemId 0) and zero counts are skipped, so station stores and fleets
            // with nothing in them add nothing.
            if (itemId <= 0 || count <= 0) return;
            // The pickup popup shows only the amount the package accepted.
            int added = player.TryAddItemToPackage(itemId, count, inc, true, 0, false);
            UIItemup.Up(itemId, added);
        }

        static bool TryGetStation(PlanetFactory factory, int entityId, out StationComponent station)
        {
            station = null;
            // A stationId of 0 or less, or one at or beyond stationCursor, means no valid station.
            // The pooled station's own id must also match the index.
            int stationId = factory.entityPool[entityId].stationId;
            if (stationId <= 0 || stationId >= factory.transport.stationCursor) return false;
            station = factory.transport.stationPool[stationId];
            return station != null && station.id == stationId && station.storage != null;
        }

        // ---------- 预计掉落 ----------

        static Dictionary<int, int> PredictOverflow(Batch batch)
        {
            // Predicts what Execute would drop. With nothing to dismantle nothing returns, so the
            // map is empty and a local deploy skips the dialog.
            var overflow = new Dictionary<int, int>();
            if (batch.DismantleCount == 0) return overflow;

            Player player = batch.player;
            // The simulation adds into sim, not into player.package, so the real inventory is left
            // unchanged.
            StorageComponent sim = new StorageComponent(player.package.size);
            sim.type = player.package.type;
            Array.Copy(player.package.grids, sim.grids, player.package.size);

            // 建造需要的数量在拆除返还前就拿掉,和 Execute 中的顺序一致
            int itemId = batch.item.ID;
            int toReserve = batch.ReservedFromPackage;
            int inc = 0;
            // Taking the reserved collectors out first frees the same slots Execute frees before
            // the returns arrive.
            if (toReserve > 0) sim.TakeTailItems(ref itemId, ref toReserve, ref inc, false);

            // 物流背包里的空位记下来,放不进背包的物品会先落到这里
            var deliveryFree = new Dictionary<int, int>();
            DeliveryPackage delivery = player.deliveryPackage;
            if (delivery != null && delivery.unlocked)
            {
                // Only the first grid found for each item id sets its free space, measured as the
                // modified stack size minus the count and never below 0.
                for (int g = 0; g < delivery.gridLength; g++)
                {
                    int id = delivery.grids[g].itemId;
                    if (id <= 0 || deliveryFree.ContainsKey(id)) continue;
                    deliveryFree[id] = Math.Max(0, delivery.grids[g].stackSizeModified - delivery.grids[g].count);
                }
            }

            // Each item first fills the simulated package and then the delivery space; only what
            // is left counts as overflow. Example: 10 items, package accepts 7, delivery has 2
            // free, so 1 is recorded. Sand is ignored.
            Action<int, int> add = (id, count) =>
            {
                if (id <= 0 || count <= 0 || id == SandItemId) return;
                int incOut;
                int remain = count - sim.AddItemStacked(id, count, 0, out incOut);
                int free;
                if (remain > 0 && deliveryFree.TryGetValue(id, out free) && free > 0)
                {
                    int fit = Math.Min(free, remain);
                    deliveryFree[id] = free - fit;
                    remain -= fit;
                }
                if (remain > 0) overflow[id] = (overflow.TryGetValue(id, out int old) ? old : 0) + remain;
            };

            foreach (PlanetPlan plan in batch.plans)
            {
                foreach (ExistingCollector collector in plan.dismantle)
                {
                    // The same order as Dismantle: the collector itself, the station stores, then
                    // drones, ships and warpers. Local plans are simulated the same way as remote
                    // ones.
                    if (collector.recoverable) add(collector.protoId, 1);
                    StationComponent station;
                    if (!collector.isEntity || !TryGetStation(plan.factory, collector.objId, out station)) continue;
                    foreach (StationStore store in station.storage) add(store.itemId, store.count);
                    add(5001, station.idleDroneCount);
                    add(5002, station.idleShipCount);
                    add(1210, station.warperCount);
                }
            }
            return overflow;
        }

        static string FormatItems(Dictionary<int, int> items)
        {
            // Each entry reads as "name ×count"; the order follows the dictionary's enumeration.
            return string.Join(Lang.T("、", ", "), items.Select(kv => string.Format("{0} ×{1}", ItemName(kv.Key), kv.Value)).ToArray());
        }

        static string ItemName(int itemId)
        {
            // Falls back from the item's name field to the translated Name, and to the numeric id
            // when the item is unknown.
            ItemProto proto = LDB.items.Select(itemId);
            if (proto == null) return itemId.ToString();
            if (!string.IsNullOrEmpty(proto.name)) return proto.name;
            return Localization.Translate(proto.Name);
        }

        // ---------- 能量 ----------

        // 判断采集器在该气态巨星上能否产出:采集到的热值要大于自身耗能
        static bool CanCollectorWork(PlanetData planet, PrefabDesc desc)
        {
            // Checks run in order: not gas gives false; zero energy use gives true; no gas items
            // gives false; zero total heat gives true; zero collected heat gives false.
            if (planet.type != EPlanetType.Gas) return false;
            if (desc.workEnergyPerTick <= 0f) return true;
            if (planet.gasItems == null || planet.gasItems.Length == 0) return false;
            if (planet.gasTotalHeat == 0d) return true;
            double collectedHeat = desc.stationCollectSpeed * planet.gasTotalHeat;
            if (collectedHeat == 0d) return false;
            // Energy per tick must be below a sixtieth of the collected heat. Example: 10 per tick
            // against collectedHeat 1200 gives 1 − 10/20 = 0.5 > 0, so the collector can work.
            return 1d - desc.workEnergyPerTick / (collectedHeat * 0.016666666666666666) > 0d;
        }

        // ---------- 现有站点 ----------

        struct ExistingCollector
        {
            /// <summary>
            /// Positive for entities and negated for prebuilds, as set by FindExistingCollectors.
            /// </summary>
            public int objId;
            public int protoId;
            public Vector3 pos;
            public bool recoverable;   // 拆除后会返还采集器本身
            public bool isEntity;      // false 表示还在建造中(预设)的建筑
        }

        /// <summary>
        /// Pool slots whose stored id differs from the index are treated as empty and skipped.
        /// </summary>
        static List<ExistingCollector> FindExistingCollectors(PlanetFactory factory)
        {
            var result = new List<ExistingCollector>();
            EntityData[] entities = factory.entityPool;
            for (int id = 1; id < factory.entityCursor; id++)
            {
                if (entities[id].id != id || !IsCollectorProto(entities[id].protoId)) continue;
                result.Add(new ExistingCollector
                {
                    objId = id,
                    protoId = entities[id].protoId,
                    pos = entities[id].pos,
                    recoverable = true,
                    isEntity = true,
                });
            }
            PrebuildData[] prebuilds = factory.prebuildPool;
            for (int id = 1; id < factory.prebuildCursor; id++)
            {
                if (prebuilds[id].id != id || !IsCollectorProto(prebuilds[id].protoId)) continue;
                result.Add(new ExistingCollector
                {
                    objId = -id,
                    protoId = prebuilds[id].protoId,
                    pos = prebuilds[id].pos,
                    recoverable = prebuilds[id].itemRequired == 0,
                    isEntity = false,
                });
            }
            return result;
        }

        static bool IsCollectorProto(int protoId)
        {
            ItemProto proto = LDB.items.Select(protoId);
            return proto?.prefabDesc != null && proto.prefabDesc.isCollectStation;
        }

        // ---------- 格点计算 ----------

        // 在各个对齐格点的相位中选出与已有采集器重合最多的一组
        static List<Vector3> ChooseTargets(PlanetData planet, List<ExistingCollector> existing)
        {
            // Without a grid, segment comes from the radius rounded down to a multiple of 4, with
            // 0.1 tolerance. Example: radius 80 gives (int)20.1 × 4 = 80.
            PlanetGrid grid = planet.aux != null ? planet.aux.mainGrid : null;
            int segment = grid != null ? grid.segment : (int)(planet.radius / 4f + 0.1f) * 4;
            int gridPoints = PlanetGrid.DetermineLongitudeSegmentCount(0, segment) * 5;
            // Example: 200 grid points are divisible by 40, so step is 5 and phases 0 to 4 are
            // tried. Any other count, including 0, uses a single evenly split layout.
            bool alignedToGrid = gridPoints > 0 && gridPoints % CollectorCount == 0;
            int phaseCount = alignedToGrid ? gridPoints / CollectorCount : 1;

            List<Vector3> best = null;
            int bestMatches = -1;
            for (int phase = 0; phase < phaseCount; phase++)
            {
                List<Vector3> targets = ComputeTargets(planet, grid, gridPoints, alignedToGrid, phase);
                int matches = CountMatches(targets, existing);
                // The strict comparison keeps the earliest phase on a tie. Because bestMatches
                // starts at −1, phase 0 is always taken, so best is never null.
                if (matches <= bestMatches) continue;
                best = targets;
                bestMatches = matches;
            }
            return best;
        }

        // 赤道上 40 个目标位置
        static List<Vector3> ComputeTargets(PlanetData planet, PlanetGrid grid, int gridPoints, bool alignedToGrid, int phase)
        {
            // Example: realRadius 800 gives 800 + 0.2 + 20 = 820.2 from the centre.
            float height = planet.realRadius + 0.2f + planet.realRadius * 0.025f;
            int step = alignedToGrid ? gridPoints / CollectorCount : 0;
            var result = new List<Vector3>(CollectorCount);
            for (int k = 0; k < CollectorCount; k++)
            {
                // 格点数能被 40 整除时取等间隔的格点,否则把赤道均分成 40 份
                float ang = alignedToGrid ? (phase + k * step) * 6.2831855f / gridPoints : k * 6.2831855f / CollectorCount;
                // The snapped point is flattened to y = 0 and rescaled, so every target lies on
                // the equator plane at the same height.
                Vector3 pos = grid != null ? grid.SnapTo(ang, 0f) : new Vector3(Mathf.Sin(ang), 0f, -Mathf.Cos(ang));
                pos.y = 0f;
                result.Add(pos.normalized * height);
            }
            return result;
        }

        static int CountMatches(List<Vector3> targets, List<ExistingCollector> existing)
        {
            // Uses the same greedy first-fit rule as PlanPlan, so the phase score equals the
            // number of collectors that would be kept.
            var claimed = new bool[targets.Count];
            int matches = 0;
            foreach (ExistingCollector collector in existing)
            {
                if (!collector.isEntity) continue;
                int index = FindUnclaimedMatch(targets, claimed, collector.pos);
                if (index < 0) continue;
                claimed[index] = true;
                matches++;
            }
            return matches;
        }

        static int FindUnclaimedMatch(List<Vector3> targets, bool[] claimed, Vector3 pos)
        {
            // Returns the first unclaimed target within 1 m, not the nearest one.
            for (int i = 0; i < targets.Count; i++)
            {
                if (claimed[i]) continue;
                if ((targets[i] - pos).sqrMagnitude < MatchSqrDistance) return i;
            }
            return -1;
        }

        static bool TargetsAreFarEnough(List<Vector3> targets)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                // The modulo pairs the last target with the first, checking the whole ring.
                Vector3 next = targets[(i + 1) % targets.Count];
                if ((targets[i] - next).sqrMagnitude < CollectorMinSqrDistance) return false;
            }
            return true;
        }

        // ---------- 数据结构 ----------

        sealed class PlanetPlan
        {
            public PlanetData planet;
            public PlanetFactory factory;
            public bool isLocal;
            /// <summary>
            /// Includes prebuilds; only TooMany compares it against CollectorCount.
            /// </summary>
            public int existingCount;
            public int keptCount;
            public int recoverableCount;       // 拆除时可以返还的个数
            public readonly List<Vector3> missingTargets = new List<Vector3>();
            public readonly List<ExistingCollector> dismantle = new List<ExistingCollector>();

            public int NeededCount { get { return missingTargets.Count; } }
            /// <summary>
            /// A plan with no missing targets but collectors to dismantle is not done.
            /// </summary>
            public bool IsDone { get { return NeededCount == 0 && dismantle.Count == 0; } }
        }

        sealed class Batch
        {
            /// <summary>
            /// Snapshot of the player and collector item taken when the batch was built.
            /// </summary>
            public Player player;
            public ItemProto item;
            public readonly List<PlanetPlan> plans = new List<PlanetPlan>();
            public int packageCount;
            public int doneCount;
            public int tooManyCount;
            public int unusableCount;

            /// <summary>
            /// Each derived count is re-summed over the plans on every read.
            /// </summary>
            public int NeededCount { get { return plans.Sum(p => p.NeededCount); } }
            public int RecoverableCount { get { return plans.Sum(p => p.recoverableCount); } }
            public int DismantleCount { get { return plans.Sum(p => p.dismantle.Count); } }
            public int AvailableCount { get { return packageCount + RecoverableCount; } }
            /// <summary>
            /// Never more than the package held at batch time or the number needed.
            /// </summary>
            public int ReservedFromPackage { get { return Math.Min(packageCount, NeededCount); } }
        }

        /// <summary>
        /// The failure statuses are returned in the order PlanPlanet checks them: NoPower, then
        /// TooMany, then TooSmall.
        /// </summary>
        enum PlanetStatus
        {
            Ok,
            NoPower,
            TooSmall,
            TooMany,
        }
    }
}
