/*
 * Binds two configurable hotkeys in Awake, which Unity runs before any Update. Each frame it then
 * turns a press into a deploy request on CollectorDeploy: F8 by default for the planet the player
 * is on, F9 for every gas giant. Log keeps the plugin's logger in a static field so other classes
 * can write to it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace CollectorDeployer
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CollectorDeployerPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "CollectorDeployer";
        public const string PluginName = "CollectorDeployer";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;

        ConfigEntry<KeyboardShortcut> _localKey;
        ConfigEntry<KeyboardShortcut> _galaxyKey;

        void Awake()
        {
            Log = Logger;
            _localKey = Config.Bind("Hotkeys", "DeployLocal", new KeyboardShortcut(KeyCode.F8),
                "在当前所在的气态巨星上部署 40 个轨道采集器 / Deploy 40 orbital collectors on the current gas giant");
            _galaxyKey = Config.Bind("Hotkeys", "DeployGalaxy", new KeyboardShortcut(KeyCode.F9),
                "在所有气态巨星上部署轨道采集器 / Deploy orbital collectors on all gas giants");
        }

        void Update()
        {
            // Because of the else, the galaxy key is ignored in a frame where the local key is
            // also pressed.
            if (_localKey.Value.IsDown()) CollectorDeploy.RequestLocal();
            else if (_galaxyKey.Value.IsDown()) CollectorDeploy.RequestGalaxy();
        }
    }
}
