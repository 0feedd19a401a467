// 替身(stand-in):模组加载器 BepInEx 中 CollectorDeployer 用到的部分,不是 BepInEx 本身。
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        protected ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :{0}] {1}", SourceName, data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:{0}] {1}", SourceName, data); }
    }
}

namespace BepInEx.Configuration
{
    // 替身只给出默认值,不读写配置文件
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey;

        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        /// <summary>
        /// Only the main key is checked here. BepInEx's shortcut also has modifier keys, which must
        /// be held too.
        /// </summary>
        public bool IsDown() { return Input.GetKeyDown(MainKey); }
    }
}
