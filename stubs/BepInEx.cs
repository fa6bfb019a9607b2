// Stand-in for BepInEx 5, the loader that hosts the plug-in, and for HarmonyX's UnpatchSelf, handed on to
// Lib.Harmony. Only the members that the plug-in and its host use.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    // The real loader refuses to load both plug-ins together; the stand-in does not.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);

        public void LogError(object data) => Console.WriteLine("[Error  :" + sourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The object that the host adds every plug-in to.
        public static GameObject ManagerObject { get; } = new GameObject("BepInEx_Manager");
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
