using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Example;
using Serialization;
using TMPro;
using UnityEngine;
using Xunit;

// Unity's statics and the scene are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The example's world, loaded into a folder of its own, and reads of what the scene shows.
    /// </summary>
    internal static class Worlds
    {
        public static string NewFolder() => Path.Combine(Path.GetTempPath(), "serialization-tests", Guid.NewGuid().ToString("N"));

        public static GameWorld Load() => new GameWorld(NewFolder());

        public static RequestSaveArgs Slot(string slotName, string saveType = "MANUAL") =>
            new RequestSaveArgs { slotName = slotName, SaveType = saveType };

        /// <summary>
        /// Fails the test, rather than hanging it, when the task does not end.
        /// </summary>
        public static Task<T> Within<T>(UniTask<T> task) => AsTask(task).WaitAsync(TimeSpan.FromSeconds(5));

        public static TextMeshProUGUI Text(Transform parent, string name) =>
            Enumerable.Range(0, parent.childCount).Select(parent.GetChild).Single(e => e.gameObject.name == name).GetComponent<TextMeshProUGUI>();

        public static PopupDialogButtonUI Button(GameWorld world, int index) =>
            world.PopupButtons.GetChild(index).GetComponent<PopupDialogButtonUI>();

        public static string[] ButtonTitles(GameWorld world) =>
            Enumerable.Range(0, world.PopupButtons.childCount).Select(i => Text(world.PopupButtons.GetChild(i), "Title").text).ToArray();

        private static async Task<T> AsTask<T>(UniTask<T> task) => await task;
    }
}
