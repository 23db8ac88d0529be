/*
 * Exercises the saving system through the container that Load builds. Each test resolves
 * SavingManager or SerializationManager, sets entity values, then saves, restores or resets. It
 * checks the returned result types, the events raised, the values that come back and the JSON
 * files written under Application.persistentDataPath, read back with Newtonsoft's JObject. The
 * tests cover refused saves (no slot name, a blocking reason, the cooldown) and failures that must
 * not block later saves. They also cover the slot list and its type filter, restoring the newest
 * or a given slot, resetting tagged entities, and the file queries. Every test starts from its own
 * call to Load.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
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
    public class SavingTests
    {
        /// <summary>
        /// A manual save of slot1 must land at saves/manual/slot1.json, come back as an OKResult
        /// carrying that slot, and raise PostSave with the very same FileInfo object.
        /// </summary>
        [Fact]
        public async Task SaveWritesTheSlotFileAndReturnsItsSlot()
        {
            var world = Load();
            var savingManager = world.Container.Resolve<SavingManager>();
            world.Score.Value = 42;
            world.AddEntity("chest", "other").Value = 5;
            // posted stays default unless PostSave fires, so the Assert.Same below also proves the
            // event was raised.
            SaveSlotRuntimeData posted = default;
            savingManager.PostSave += e => posted = e;

            // Assert.IsType both checks that the result is an OKResult and unwraps it to read
            // Data.
            var slot = Assert.IsType<OKResult<SaveSlotRuntimeData>>(await savingManager.SaveAsync(Slot("slot1"))).Data;

            var path = Path.Combine(Application.persistentDataPath, "saves", "manual", "slot1.json");
            Assert.Equal(path, slot.FileInfo.FullName);
            // The title is the file name with its extension. The preview is 480 by 270, a size
            // checked again below after decoding the file's base64 screenshot.
            Assert.Equal(("slot1.json", "MANUAL", 480, 270), (slot.Title, slot.SaveType, slot.PreviewTexture.width, slot.PreviewTexture.height));
            Assert.Same(slot.FileInfo, posted.FileInfo);
            var file = JObject.Parse(File.ReadAllText(path));
            // The expected versions are "2.1" for the saving system and "1.0" for the game. The
            // score is stored under the player key, inside an object keyed by PlayerScore's full
            // type name.
            Assert.Equal(("2.1", "1.0"), ((string)file["savingSystemVersion"], (string)file["version"]));
            Assert.Equal(42, (int)file["player"][typeof(PlayerScore).ToString()]);
            // The chest entity, added with "other", is left out of the file even though its value
            // was set to 5.
            Assert.Null(file["chest"]);
            var preview = new Texture2D(2, 2);
            preview.LoadImage(Convert.FromBase64String((string)file["previewScreenshot"]));
            Assert.Equal((480, 270), (preview.width, preview.height));
        }

        /// <summary>
        /// The refusals come in order: a request without a slot name fails with "Missing save
        /// data", and a blocking reason gives a BlockedErrorResult that names it. Once that reason
        /// is removed, a first save passes and a second one right after it hits the cooldown.
        /// </summary>
        [Fact]
        public async Task SaveIsRefusedWithoutANameWhileBlockedAndInCooldownUnlessScripted()
        {
            var savingManager = Load().Container.Resolve<SavingManager>();

            var unnamed = await savingManager.SaveAsync(new RequestSaveArgs { SaveType = "MANUAL" });
            Assert.Equal("Missing save data", Assert.IsType<ErrorResult>(unnamed).Errors[0].Message);
            savingManager.SavingStatusResolver.AddBlockingReason("cutscene");
            var blocked = await savingManager.SaveAsync(Slot("slot1"));
            Assert.Contains("cutscene", Assert.IsType<BlockedErrorResult>(blocked).Errors[0].Message);
            savingManager.SavingStatusResolver.RemoveBlockingReason("cutscene");

            Assert.False((await savingManager.SaveAsync(Slot("slot1"))).Failure);
            Assert.IsType<CooldownErrorResult>(await savingManager.SaveAsync(Slot("slot2")));
            // Scripted saves pass, even two at once.
            var scripted = new[] { Within(savingManager.SaveAsync(Slot("slot2", "SCRIPTED"))), Within(savingManager.SaveAsync(Slot("slot3", "SCRIPTED"))) };
            // Both scripted tasks are started before Task.WhenAll awaits them, so the two saves
            // overlap. Each must still succeed despite the cooldown left by the manual save.
            Assert.All(await Task.WhenAll(scripted), e => Assert.False(e.Failure));
        }

        /// <summary>
        /// A capture error, a file error and a canceled delayed save come one after another. The
        /// final save of slot1 checks that none of them leaves the manager unable to save.
        /// </summary>
        [Fact]
        public async Task FailedOrCanceledSavesDoNotBlockTheNextSave()
        {
            var world = Load();
            var savingManager = world.Container.Resolve<SavingManager>();
            // An entity without its identifier fails the capture.
            var nameless = world.AddEntity(null, "game");
            Assert.IsType<ErrorResult>(await savingManager.SaveAsync(Slot("slot1")));
            // The nameless entity is destroyed so that it no longer fails the saves that follow.
            Object.Destroy(nameless.gameObject);

            Error failed = null;
            savingManager.SavingFailed += e => failed = e;
            // A slot name pointing into the folder "missing" gives a FileOperationErrorResult and
            // also raises SavingFailed with an error.
            Assert.IsType<FileOperationErrorResult>(await savingManager.SaveAsync(Slot("missing/slot1")));
            Assert.NotNull(failed);

            using var canceled = new CancellationTokenSource();
            canceled.Cancel();
            // The token is canceled before the call. Record.ExceptionAsync catches anything the
            // canceled save throws, so throwing or returning both let the test go on.
            await Record.ExceptionAsync(async () => await savingManager.SaveAsync(new RequestSaveArgs { slotName = "slot1", SaveType = "MANUAL", UseDelay = true, token = canceled.Token }));

            Assert.False((await savingManager.SaveAsync(Slot("slot1"))).Failure);
        }

        [Fact]
        public async Task SlotListHoldsEverySaveAndFiltersByType()
        {
            var savingManager = Load().Container.Resolve<SavingManager>();
            // A file that fails to load fails its refresh, and the next refresh runs again.
            var broken = Path.Combine(Application.persistentDataPath, "saves", "manual", "broken.json");
            Directory.CreateDirectory(Path.GetDirectoryName(broken));
            File.WriteAllText(broken, "");
            await Assert.ThrowsAnyAsync<Exception>(async () => await savingManager.GetAllCacheOrRefreshSaveFileSlotsOverFramesAsync());
            File.Delete(broken);

            // After the quick save, the refreshed list holds only that slot. After the scripted
            // one, the unfiltered list holds both, quick first, and filtering by SaveType.QUICK
            // keeps only quick1.json.
            await savingManager.SaveAsync(Slot("quick1", "QUICK"));
            Assert.Equal(new[] { "quick1.json" }, (await Within(savingManager.GetAllCacheOrRefreshSaveFileSlotsOverFramesAsync())).Select(e => e.Title));
            await savingManager.SaveAsync(Slot("scripted1", "SCRIPTED"));

            var all = await savingManager.GetAllCacheOrRefreshSaveFileSlotsOverFramesAsync();
            Assert.Equal(new[] { ("quick1.json", "QUICK"), ("scripted1.json", "SCRIPTED") }, all.Select(e => (e.Title, e.SaveType)));
            Assert.Equal(new[] { "quick1.json" }, (await savingManager.GetAllCacheOrRefreshSaveFileSlotsOverFramesAsync(SaveType.QUICK)).Select(e => e.Title));
        }

        [Fact]
        public async Task LoadAndRestoreLastSaveRestoresTheNewestSave()
        {
            var world = Load();
            var savingManager = world.Container.Resolve<SavingManager>();
            var restores = 0;
            savingManager.PostStateRestore += _ => restores++;
            // With no save written yet, LoadAndRestoreLastSave gives an ErrorResult.
            Assert.IsType<ErrorResult>(await savingManager.LoadAndRestoreLastSave());

            world.Score.Value = 1;
            await savingManager.SaveAsync(Slot("older"));
            world.Score.Value = 2;
            // The scripted save of 2 is written after the manual save of 1, so it is the newer one
            // and the restore must bring back 2.
            await savingManager.SaveAsync(Slot("newer", "SCRIPTED"));

            // First from the files, the cache being stale after a save, then from the cached slots.
            // An empty newest file restores nothing and fails.
            var empty = Path.Combine(Application.persistentDataPath, "saves", "auto", "empty.json");
            Directory.CreateDirectory(Path.GetDirectoryName(empty));
            // "{}" written to the auto folder last becomes the newest file. Restoring it fails
            // with OperationFailedErrorResult, and the score stays 0 until the file is deleted.
            File.WriteAllText(empty, "{}");
            world.Score.Value = 0;
            Assert.IsType<OperationFailedErrorResult>(await savingManager.LoadAndRestoreLastSave());
            File.Delete(empty);
            Assert.False((await savingManager.LoadAndRestoreLastSave()).Failure);
            Assert.Equal(2, world.Score.Value);
            Assert.Equal("SCRIPTED", savingManager.GetLastStateRestoredSlot().SaveType);
            await savingManager.GetAllCacheOrRefreshSaveFileSlotsOverFramesAsync();
            world.Score.Value = 0;
            Assert.False((await savingManager.LoadAndRestoreLastSave()).Failure);
            // Two successful restores, each back to 2, and a count of 2 show that the failed
            // restore raised no PostStateRestore.
            Assert.Equal((2, 2), (world.Score.Value, restores));
        }

        [Fact]
        public async Task RestoresGiveTheEntitiesTheirSavedState()
        {
            var world = Load();
            var savingManager = world.Container.Resolve<SavingManager>();
            world.Score.Value = 5;
            var slot = ((OKResult<SaveSlotRuntimeData>)await savingManager.SaveAsync(Slot("slot1"))).Data;
            // A save alone does not serve as the last loaded slot here: restoring one entity right
            // after it returns false.
            Assert.False(savingManager.RestoreEntityFromLastLoadedSlot(world.Score.GetComponent<JsonSavableEntity>()));

            world.Score.Value = 0;
            Assert.False((await savingManager.RestoreGameStateFromSaveSlotAsync(slot)).Failure);
            Assert.Equal(5, world.Score.Value);
            world.Score.Value = 0;
            // RestoreGameStateFromLastLoadedSlot reuses the slot restored just above and puts the
            // score back to 5 without awaiting.
            savingManager.RestoreGameStateFromLastLoadedSlot();
            Assert.Equal(5, world.Score.Value);

            // An entity created afterwards, as one spawned again, takes its state from the slot.
            Object.Destroy(world.Score.gameObject);
            var respawned = world.AddEntity("player", "game");
            // The respawned entity reuses the "player" identifier, so the saved 5 is found. The
            // identifier "stranger" has no entry in the slot and gives false.
            Assert.True(savingManager.RestoreEntityFromLastLoadedSlot(respawned.GetComponent<JsonSavableEntity>()));
            Assert.Equal(5, respawned.Value);
            Assert.False(savingManager.RestoreEntityFromLastLoadedSlot(world.AddEntity("stranger", "game").GetComponent<JsonSavableEntity>()));
        }

        [Fact]
        public async Task ResetGameStateResetsTheTaggedEntitiesAndForgetsTheRestoredSlot()
        {
            var world = Load();
            var savingManager = world.Container.Resolve<SavingManager>();
            world.Score.Value = 5;
            var chest = world.AddEntity("chest", "other");
            chest.Value = 3;
            var enemy = world.AddEntity("enemy", "game");
            var slot = ((OKResult<SaveSlotRuntimeData>)await savingManager.SaveAsync(Slot("slot1"))).Data;
            await savingManager.RestoreGameStateFromSaveSlotAsync(slot);
            // The enemy was saved and restored, then destroyed, so the next save must have no
            // entry for it.
            Object.Destroy(enemy.gameObject);

            // Only entities added with "game" are reset: the score goes from 5 to 0, while the
            // chest, added with "other", keeps 3.
            savingManager.ResetGameState("game");

            Assert.Equal((0, 3), (world.Score.Value, chest.Value));
            // This save is scripted, so the cooldown started by the first save does not refuse it.
            // The score entity is still written under "player" after the reset.
            var next = ((OKResult<SaveSlotRuntimeData>)await savingManager.SaveAsync(Slot("slot2", "SCRIPTED"))).Data;
            var file = JObject.Parse(File.ReadAllText(next.FileInfo.FullName));
            Assert.NotNull(file["player"]);
            Assert.Null(file["enemy"]);
        }

        [Fact]
        public async Task SaveFileQueriesAnswerFromTheFiles()
        {
            var savingManager = Load().Container.Resolve<SavingManager>();
            // Before any save, no slot file is found.
            Assert.False(savingManager.IsAnySaveSlotFileExist());

            await savingManager.SaveAsync(Slot("slot1"));

            var last = savingManager.GetLastFileInfoSave();
            Assert.Equal("slot1.json", last.Name);
            // Filtering by SaveType.MANUAL finds the same newest file, and
            // GetSaveTypeFromFileInfoSave maps that file back to MANUAL.
            Assert.Equal(last.FullName, savingManager.GetLastFileInfoSave(SaveType.MANUAL).FullName);
            Assert.Equal(SaveType.MANUAL, savingManager.GetSaveTypeFromFileInfoSave(last));
            Assert.True(savingManager.IsAnySaveSlotFileExist());
            Assert.True(savingManager.IsSaveSlotFileExist("slot1"));
            Assert.True(savingManager.IsSaveSlotFileExist("slot1", SaveType.MANUAL));
            Assert.False(savingManager.IsSaveSlotFileExist("slot2", SaveType.MANUAL));
            // The default slot name parses back with FileFormat to the current local time, within
            // two seconds. The variant with an extra ends in "--quick".
            var named = DateTime.ParseExact(savingManager.GetDefaultNewSlotName(), savingManager.FileFormat, CultureInfo.InvariantCulture);
            Assert.InRange(DateTime.Now - named, TimeSpan.Zero, TimeSpan.FromSeconds(2));
            Assert.EndsWith("--quick", savingManager.GetDefaultNewSlotNameWithExtra("quick"));
        }

        [Fact]
        public void SerializationManagerRoundTripsByPlanNameAndListsThePlansFiles()
        {
            var serializationManager = Load().Container.Resolve<SerializationManager>();
            var plan = serializationManager.GetOptions().GetPlanByName("globalSettings");
            // Before anything is written, the globalSettings plan lists no file names and has no
            // file info and no newest file in its directory.
            Assert.Empty(serializationManager.EnumerateFilesNames(plan));
            Assert.Null(SerializationManager.GetFileInfo(plan, "globalSettings"));
            Assert.Null(SerializationManager.GetLastWriteTimeFileInfoFromPath(plan.GetFullPathToDirectory()));

            var state = new JObject { ["answer"] = 42 };
            // The object {answer: 42} is saved by plan name. Loading it back by name, or by
            // FileInfo with the plan's strategy, must give an equal token, and the plan's
            // directory then lists just that one file.
            serializationManager.SaveJObjectByPlan(state, "globalSettings");

            Assert.True(JToken.DeepEquals(state, serializationManager.LoadJObjectByPlanName("globalSettings")));
            var fileInfo = SerializationManager.GetFileInfo(plan, "globalSettings");
            Assert.Equal(new[] { "globalSettings" }, serializationManager.EnumerateFilesNames(plan));
            Assert.Equal(fileInfo.FullName, Assert.Single(SerializationManager.EnumerateFiles(plan)).FullName);
            Assert.True(serializationManager.IsFileExistBySerializationPlan(plan));
            Assert.Equal(fileInfo.FullName, SerializationManager.GetLastWriteTimeFileInfoFromPath(plan.GetFullPathToDirectory()).FullName);
            Assert.True(JToken.DeepEquals(state, serializationManager.LoadJObjectByFileInfo(fileInfo, plan.FileSerializationStrategy)));
        }
    }
}
