using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the bundle as the host does: a config folder, the chainloader over the stand-ins'
    /// assembly and the bundle's, one frame.
    /// </summary>
    internal static class Bundle
    {
        public static string NewConfigFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "cytezo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Boot(string dir = null, params System.Reflection.Assembly[] more)
        {
            Frames.Reset();
            Paths.ConfigPath = dir ??= NewConfigFolder();
            Chainloader.Start(new[] { typeof(BaseUnityPlugin).Assembly, typeof(CyteZo.Plugin).Assembly }.Concat(more).ToArray());
            Frames.Step();
            return dir;
        }

        public static T Module<T>() where T : UnityEngine.Object =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).SingleOrDefault();
    }
}
