// Stand-in for BepInEx.Unity.IL2CPP (BepInEx 6): the base class of an IL2CPP plug-in, which sets up
// Log and Config from the [BepInPlugin] attribute and adds injected behaviours to the frame loop.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Creates the behaviour through its (IntPtr) constructor, as injection does.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            if (!ClassInjector.Registered.Contains(typeof(T)))
                throw new InvalidOperationException(typeof(T).FullName + " is not registered with ClassInjector");
            var behaviour = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            FrameLoop.Add(behaviour);
            return behaviour;
        }
    }
}
