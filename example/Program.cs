/*
 * Drives the module end to end against one GameWorld: it resolves the two managers from the
 * world's container, saves score 42 to slot1, changes the score to 7 and loads the last save, so
 * the score printed afterwards shows whether restoring worked. Then it lists the cached slots,
 * opens the options panel, moves the master slider and closes the panel, and finally measures the
 * settings file. Each step prints its outcome.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Architecture.Result;
using Serialization;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Loads the game's world into the folder given as the first argument (else ./persistentData),
    /// then uses the module once: a save, a load, the slots, and the options panel.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // GetFullPath resolves a relative folder against the current directory, so the printed
            // file paths are absolute.
            var world = new GameWorld(Path.GetFullPath(args.Length > 0 ? args[0] : "persistentData"));
            var savingManager = world.Container.Resolve<SavingManager>();
            var settingsManager = world.Container.Resolve<SettingsManager>();
            Console.WriteLine($"Settings at start: master volume {settingsManager.MasterVolume}, screen {Screen.width} x {Screen.height}");

            world.Score.Value = 42;
            // SaveType is given as a string; a success is an OKResult carrying the slot's data,
            // and the other branch treats the result as an ErrorResult and prints its first
            // error's message.
            var save = await savingManager.SaveAsync(new RequestSaveArgs { slotName = "slot1", SaveType = "MANUAL" });
            Console.WriteLine(save is OKResult<SaveSlotRuntimeData> saved
                ? $"Saved {saved.Data.Title} ({saved.Data.SaveType}) with score 42 to {saved.Data.FileInfo.FullName}"
                : "Save refused: " + ((ErrorResult)save).Errors[0].Message);

            world.Score.Value = 7;
            var load = await savingManager.LoadAndRestoreLastSave();
            // If the load restored the entity, the score printed is 42, not 7.
            Console.WriteLine($"Score changed to 7, then the last save loaded: {(load.Failure ? "failed" : "OK")}, score {world.Score.Value}");

            foreach (var slot in await savingManager.GetAllCacheOrRefreshSaveFileSlotsOverFramesAsync())
            {
                Console.WriteLine($"Slot {slot.Title} ({slot.SaveType}), saved {slot.DateTimeLocal}, preview {slot.PreviewTexture.width} x {slot.PreviewTexture.height}");
            }

            world.OptionsPanel.ViewMono.OpenWithAnimation();
            Console.WriteLine($"Options panel open, master slider at {world.MasterSlider.value}");
            // Moved to 0.5, or to 0.4 where a run before left it at 0.5.
            world.MasterSlider.value = world.MasterSlider.value == 0.5f ? 0.4f : 0.5f;
            world.Mixer.GetFloat("MASTER", out var decibels);
            Console.WriteLine($"Master slider moved to {world.MasterSlider.value}: mixer MASTER at {decibels:0.0} dB, sounds played: {world.Sfx.PlayedClips.Count}");

            world.OptionsPanel.ViewMono.CloseWithAnimation();
            // Matches the settings plan in GameWorld: folder settings, file globalSettings,
            // extension json; the file must exist, or ReadAllText throws.
            var settingsFile = Path.Combine(Application.persistentDataPath, "settings", "globalSettings.json");
            Console.WriteLine($"Options panel closed, settings written to {settingsFile}: {File.ReadAllText(settingsFile).Length} bytes");
        }
    }
}
