/*
 * Drives the settings and popup dialog through GameWorld instances, each built on its own folder.
 * The tests resolve SettingsManager from the world's container and work the scene's options panel,
 * master slider, resolution dropdown and popup buttons. They then check Unity's global screen,
 * cursor, quality and mixer state, along with the settings JSON under persistentDataPath. Awaited
 * dialog tasks go through Within, so a task that never ends fails the test after five seconds
 * instead of hanging it.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Architecture.Result;
using Example;
using Newtonsoft.Json.Linq;
using Serialization;
using UnityEngine;
using Xunit;
using static Tests.Worlds;
using Object = UnityEngine.Object;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Saved settings file; the tests read MasterVolume and ResolutionWidth from it, and treat
        /// its absence as proof that nothing was saved.
        /// </summary>
        private static string SettingsFile => Path.Combine(Application.persistentDataPath, "settings", "globalSettings.json");

        [Fact]
        public void SettingsStartWithTheDefaultsThenWithTheSavedValues()
        {
            var folder = NewFolder();
            // Screen, cursor, vsync and frame rate are first set away from the defaults, so the
            // later asserts show the world applied the defaults itself rather than finding them
            // already set.
            Screen.SetResolution(1, 1, FullScreenMode.Windowed);
            (Cursor.lockState, QualitySettings.vSyncCount, Application.targetFrameRate) = (CursorLockMode.Locked, 3, 1);
            var world = new GameWorld(folder);
            var settingsManager = world.Container.Resolve<SettingsManager>();
            void AssertDefaultsApplied()
            {
                foreach (var parameter in new[] { "MASTER", "BGM", "SFX", "VOICE" })
                {
                    world.Mixer.GetFloat(parameter, out var decibels);
                    // The default linear volume 0.7 becomes 20 × log10(0.7), about -3.1 dB, and
                    // each of the four mixer parameters must hold it.
                    Assert.Equal(Mathf.Log10(0.7f) * 20, decibels);
                }

                Assert.Equal((1920, 1080, FullScreenMode.ExclusiveFullScreen), (Screen.width, Screen.height, Screen.fullScreenMode));
                Assert.Equal((CursorLockMode.None, 0, 60), (Cursor.lockState, QualitySettings.vSyncCount, Application.targetFrameRate));
            }

            AssertDefaultsApplied();
            settingsManager.SetMixerMasterVolume(0.5f);
            settingsManager.SetResolution(1280, 720);
            settingsManager.SetVSync(1);
            settingsManager.Save();

            // A second world on the same folder loads the file written by Save, so the values set
            // above must come back.
            world = new GameWorld(folder);
            settingsManager = world.Container.Resolve<SettingsManager>();
            Assert.Equal(0.5f, settingsManager.MasterVolume);
            Assert.Equal((1280, 720, 1), (Screen.width, Screen.height, QualitySettings.vSyncCount));
            // ResetState must bring back every default checked in AssertDefaultsApplied, both
            // audio and display.
            settingsManager.ResetState();
            AssertDefaultsApplied();
        }

        [Fact]
        public void OptionsPanelAppliesEachEditWithOneClickAndSavesOnCloseAfterAChange()
        {
            var world = Load();
            var settingsManager = world.Container.Resolve<SettingsManager>();
            var view = world.OptionsPanel.ViewMono;
            view.OpenWithAnimation();
            Assert.Equal(0.7f, world.MasterSlider.value);
            view.CloseWithAnimation();
            // Opening and closing the panel with no edit writes no settings file.
            Assert.False(File.Exists(SettingsFile));

            // Shown twice, the panel still runs each edit once.
            for (var showing = 1; showing <= 2; showing++)
            {
                view.OpenWithAnimation();
                // The value is 0.2 on the first showing and 0.4 on the second; one more played
                // clip per showing means a single click per edit.
                world.MasterSlider.value = 0.2f * showing;
                Assert.Equal(0.2f * showing, settingsManager.MasterVolume);
                Assert.Equal(showing, world.Sfx.PlayedClips.Count);
                view.CloseWithAnimation();
                // Closing after a change saves, and the file holds the latest slider value.
                Assert.Equal(0.2f * showing, (float)JObject.Parse(File.ReadAllText(SettingsFile))["MasterVolume"]);
            }

            Assert.All(world.Sfx.PlayedClips, e => Assert.Equal("click1", e.name));
        }

        [Fact]
        public async Task PickedResolutionIsRevertedByCancelAndKeptByConfirm()
        {
            var world = Load();
            var view = world.OptionsPanel.ViewMono;
            view.OpenWithAnimation();
            view.CloseWithAnimation();
            view.OpenWithAnimation();
            var dropdown = world.ResolutionsDropdown;
            // Setting the dropdown to this index applies 1280 x 720 at once and brings up the
            // confirmation popup.
            var small = dropdown.options.FindIndex(e => e.text == "1280 x 720");

            dropdown.value = small;
            Assert.Equal((1280, 720), (Screen.width, Screen.height));
            Assert.Equal("Confirm resolution?", Text(world.Popup.transform, "Title").text);
            Assert.Equal(new[] { "Confirm", "Cancel" }, ButtonTitles(world));
            // The Cancel button carries the countdown in its SubText, reading "9" right after the
            // pick.
            Assert.Equal("9", Text(Button(world, 1).transform, "SubText").text);
            Button(world, 1).Press();
            // Cancel restores the earlier size and moves the dropdown selection back to match.
            Assert.Equal((1920, 1080), (Screen.width, Screen.height));
            Assert.Equal("1920 x 1080", dropdown.options[dropdown.value].text);

            dropdown.value = small;
            Button(world, 0).Press();
            // Past the countdown's ten seconds, the confirmed size stays.
            await Task.Delay(11000);
            Assert.Equal((1280, 720), (Screen.width, Screen.height));
            view.CloseWithAnimation();
            // Only the close writes the confirmed width to the file.
            Assert.Equal(1280, (int)JObject.Parse(File.ReadAllText(SettingsFile))["ResolutionWidth"]);
        }

        [Fact]
        public async Task PopupDialogEndsWithThePressedButtonOrTheDefaultWhenTimeRunsOut()
        {
            var world = Load();
            var first = new PopupDialogButtonUIData { title = "First" };
            var second = new PopupDialogButtonUIData { title = "Second" };

            // The result is an OKResult whose Data is the very button object that was pressed, not
            // a copy.
            var pressed = world.Popup.SetupAndShowAsync("Title", "Description", new[] { first, second }, first, 0);
            Assert.Equal(("Title", "Description"), (Text(world.Popup.transform, "Title").text, Text(world.Popup.transform, "Description").text));
            Assert.Equal(new[] { "First", "Second" }, ButtonTitles(world));
            Button(world, 1).Press();
            Assert.Same(second, Assert.IsType<OKResult<PopupDialogButtonUIData>>(await Within(pressed)).Data);

            // With no default, a Close button is added, and pressed when the time runs out.
            var finished = 0;
            var timed = world.Popup.SetupAndShowAsync("Title", "Description", new[] { first }, null, 1, () => finished++);
            Assert.Equal(new[] { "First", "Close" }, ButtonTitles(world));
            // The added Close button shows the countdown in its SubText.
            Assert.Equal("0", Text(Button(world, 1).transform, "SubText").text);
            Assert.Equal("Close", Assert.IsType<OKResult<PopupDialogButtonUIData>>(await Within(timed)).Data.title);
            // The finish callback runs once when the timed dialog ends.
            Assert.Equal(1, finished);

            // Shown again within a second of a press, the dialog counts its own time.
            var early = world.Popup.SetupAndShowAsync("Title", "Description", new[] { first }, first, 10);
            Button(world, 0).Press();
            await Within(early);
            var reopened = Within(world.Popup.SetupAndShowAsync("Title", "Description", new[] { second }, second, 2));
            // 1.5 seconds is short of the 2 given, so the task must still be pending; the timeout
            // then picks the default, second.
            await Task.Delay(1500);
            Assert.False(reopened.IsCompleted);
            Assert.Same(second, Assert.IsType<OKResult<PopupDialogButtonUIData>>(await reopened).Data);

            var abandoned = world.Popup.SetupAndShowAsync("Title", "Description", new[] { second }, second, 0);
            // Destroying the popup's GameObject ends the pending task with an ErrorResult whose
            // first message is "Cancel".
            Object.Destroy(world.Popup.gameObject);
            Assert.Equal("Cancel", Assert.IsType<ErrorResult>(await Within(abandoned)).Errors[0].Message);
        }

        [Fact]
        public async Task YesCancelDialogEndsOnYesOnCancelAndWhenTheCallerCancels()
        {
            var world = Load();
            var finished = 0;
            // This dialog's finish callback lets the later assert show that it is not run again by
            // the next dialog.
            var earlier = world.Popup.SetupAndShowAsync("Title", "", new[] { new PopupDialogButtonUIData { title = "OK" } }, null, 0, () => finished++);
            Button(world, 0).Press();
            await Within(earlier);

            // Button 0 is Yes and gives an OKResult; button 1 is Cancel and gives an ErrorResult.
            var yes = world.Popup.SetupAndShowYesCancelAsync("Quit?", "");
            Button(world, 0).Press();
            Assert.Equal("Yes", Assert.IsType<OKResult<PopupDialogButtonUIData>>(await Within(yes)).Data.title);
            // The finish callback of the dialog before is not run again.
            Assert.Equal(1, finished);
            var cancel = world.Popup.SetupAndShowYesCancelAsync("Quit?", "");
            Button(world, 1).Press();
            Assert.Equal("Cancel", Assert.IsType<ErrorResult>(await Within(cancel)).Errors[0].Message);

            using var source = new CancellationTokenSource();
            var dropped = world.Popup.SetupAndShowYesCancelAsync("Quit?", "", source.Token);
            // Cancelling the caller's token ends the dialog with an ErrorResult, with no button
            // pressed.
            source.Cancel();
            Assert.IsType<ErrorResult>(await Within(dropped));
        }
    }
}
