/*
 * Saves and restores game state as JSON. A save runs the CanSave checks, fires PreSave, optionally
 * waits out a delay, then captures the matching JsonSavableEntity objects into a copy of the last
 * restored state. It writes that state through the strategy's SerializationPlan, builds a
 * SaveSlotRuntimeData from it, and starts a cooldown. The three CancellationTokenSource fields
 * double as busy flags for IsSaving, IsSaveDelaying and IsInCooldown. A slot cache is loaded from
 * the save directories and marked stale after each save. SavingStatusResolver and the cache list
 * are first created in Initialize, so the save checks depend on it having run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Architecture;
using Architecture.Result;
using Result = Architecture.Result;
using Cysharp.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace Serialization
{
    public class SavingManager : IInitializable, ITickable, IDisposable
    {
        /// <summary>
        /// Written into every captured state under "savingSystemVersion"; when a slot is read back,
        /// this value decides which preview decoder DecodeBasedOnVersion picks.
        /// </summary>
        public readonly Version SavingSystemVersion = new Version(2, 1);
        /// <summary>
        /// A default value means nothing has been restored yet. Only the restore paths and
        /// ResetGameState assign it, and a save does not. New captures start from its state, and
        /// RestoreEntityFromLastLoadedSlot reads entity data from it.
        /// </summary>
        private SaveSlotRuntimeData _lastGameStateRestoredSave;
        /// <summary>
        /// RefreshSlotCacheAsync replaces this list as a whole rather than editing it in place.
        /// </summary>
        private List<SaveSlotRuntimeData> _allCacheSaveFileSlots;
        /// <summary>
        /// Set for the whole of a refresh so that a second RefreshSlotCacheAsync call waits instead
        /// of loading the files again.
        /// </summary>
        private bool _refreshingCache;
        /// <summary>
        /// False after Initialize and after each successful save, and true after a refresh
        /// completes without throwing.
        /// </summary>
        private bool _cacheUpToDate;

        /*Events*/
        /// <summary>
        /// Called before the save process starts
        /// </summary>
        public Action<RequestSaveArgs> PreSave;

        /// <summary>
        /// Called when saving the state to file fails
        /// </summary>
        public Action<Error> SavingFailed;

        /// <summary>
        /// Called before restoration of game state
        /// </summary>
        public Action<SaveSlotRuntimeData> PreStateRestore;

        /// <summary>
        /// Called when game state restoration fails
        /// </summary>
        public Action<Error> StateRestoreFailed;

        /// <summary>
        /// Called after restorigin last loaded slot state. This is where you set up your game as if it was just loaded.
        /// </summary>
        public Action<SaveSlotRuntimeData> PostStateRestore;

        /// <summary>
        /// Invoked with the new slot after the file is written and the slot data is built, before
        /// the cooldown starts.
        /// </summary>
        public Action<SaveSlotRuntimeData> PostSave;

        /*Save Slot*/
        #region Save Async

        private int _saveCooldownSec = 1;
        /// <summary>
        /// DateTime format used for default slot names: hyphen-separated, with a 24-hour clock and
        /// no leading zero on month or day.
        /// </summary>
        public string FileFormat = "yyyy-M-d--HH-mm-ss";

        /*Save Fields*/
        #region Save Delay Fields

        private int _saveDelaySec;
        public Action<int> DelayRemaining;
        /// <summary>
        /// Holds a live source only while a delay is pending, and IsSaveDelaying reads it.
        /// </summary>
        private CancellationTokenSource _ctsSaveDelay;

        #endregion

        /// <summary>
        /// Holds a live source from the end of the delay until the slot data is built, and IsSaving
        /// reads it.
        /// </summary>
        private CancellationTokenSource _ctsSave;

        /*Save Cooldown Fields*/
        #region Save Cooldown Fields

        public Action CooldownFinished;


        /// <summary>
        /// StartCooldownAsync holds a live source here for the cooldown's length. IsInCooldown is
        /// false whenever this field is null.
        /// </summary>
        private CancellationTokenSource _ctsSaveCooldown;

        #endregion

        /*Blocking*/
        #region Blocking

        public StatusResolver SavingStatusResolver;

        #endregion

        #endregion

        [Inject] private SerializationManager _serializationManager;
        [Inject] private SavingOptions _savingOptions;
        public bool IsRefreshingCache => _refreshingCache;

        /// <summary>
        /// Uses local time, not UTC.
        /// </summary>
        public string GetDefaultNewSlotName()
        {
            return DateTime.Now.ToString(FileFormat);
        }

        /// <summary>
        /// Appends the extra text after two hyphens to the timestamped name.
        /// </summary>
        public string GetDefaultNewSlotNameWithExtra(string extra)
        {
            return $"{GetDefaultNewSlotName()}--{extra}";
        }

        public void Initialize()
        {
            _allCacheSaveFileSlots = new List<SaveSlotRuntimeData>();
            SavingStatusResolver = new StatusResolver();
            _cacheUpToDate = false;
        }

        public void Tick()
        {
        }

        /*STATE*/
        public void ResetGameState(string collectorTag)
        {
            // Clearing the last restored slot means the next capture starts from an empty object
            // rather than from old save data.
            _lastGameStateRestoredSave = default;
            // FindObjectsOfType returns only active objects, and only entities whose tag matches
            // are reset.
            foreach (var savable in Object.FindObjectsOfType<JsonSavableEntity>())
            {
                if (savable.collectorTag.EqualsEx(collectorTag))
                    savable.ResetState();
            }
        }

        /// <summary>
        /// Called when pressing button saving/ auto saving
        /// Handles both auto saving and manual saving
        /// </summary>
        public async UniTask<Result.Result> SaveAsync(RequestSaveArgs args)
        {
            return await SaveCycleAsync(args);
        }

        /*STATE CAPTURE*/
        /// <summary>
        ///     Creates Main Cycle for both auto and manual saving.
        ///     (Capture/verify). Returns errors indicating reason of failure at the end
        /// </summary>
        private async UniTask<Result.Result> SaveCycleAsync(RequestSaveArgs args)
        {
            // The steps run in a fixed order: check, PreSave, delay, capture, write, build slot,
            // clean up, PostSave, cooldown. A failure at any step returns that step's result.
            var checkTryCanSaveResult = CanSave(args);
            if (checkTryCanSaveResult.Failure)
            {
                return checkTryCanSaveResult;
            }

            // PreSave fires before the delay, so listeners run even when the delay is later
            // cancelled.
            PreSave?.Invoke(args);

            // _ctsSave is not yet created while the delay runs, so IsSaving stays false during it
            // and IsSaveDelaying reports the wait instead.
            if (args.UseDelay)
            {
                var saveDelayResult = await DelaySaveAsync(args.token);
                if (saveDelayResult.Failure)
                {
                    return saveDelayResult;
                }
            }

            _ctsSave = _ctsSave.RefreshEx();
            // If this source is cancelled, the callback clears the field, so IsSaving turns false
            // without waiting for the cleanup below.
            _ctsSave.Token.Register(() => _ctsSave = null);

            var strategy = _savingOptions.GetSavingStrategyByStrategyName(args.SaveType);
            // The null-conditional yields a null tag when no strategy is found by that name.
            var collectorTag = strategy?.CollectorTag;
            // The capture builds on the state of the last restored slot, so keys not captured this
            // time carry over from it.
            var captureGameStateResult = await CaptureGameStateFromObjectsAsync(_lastGameStateRestoredSave.state, collectorTag);
            if (captureGameStateResult.Failure)
            {
                _ctsSave?.Dispose();
                _ctsSave = null;
                return captureGameStateResult;
            }

            // The cast holds because CaptureGameStateFromObjectsAsync returns OKResult<JObject>
            // whenever it succeeds.
            var capturedState = ((OKResult<JObject>)captureGameStateResult).Data;
            var saveStateResult = SaveStateToFile(capturedState, strategy!.serializationStrategy, args.slotName);
            if (saveStateResult.Failure)
            {
                _ctsSave?.Dispose();
                _ctsSave = null;
                // SavingFailed was already invoked inside SaveStateToFile, and this result
                // replaces its message.
                return new FileOperationErrorResult("File saving to fail");
            }

            // CreateSaveSlotData waits a frame, and _ctsSave stays live during it, so IsSaving is
            // still true for that frame.
            var saveSlot = await CreateSaveSlotData(capturedState, ((OKResult<FileInfo>)saveStateResult).Data, args.SaveType);
            _ctsSave?.Dispose();
            _ctsSave = null;
            // The next GetAllCacheOrRefresh… call reloads from disk so that the new file appears.
            _cacheUpToDate = false;
            PostSave?.Invoke(saveSlot);
            // This call is not awaited, but the async method sets _ctsSaveCooldown before its
            // first await, so IsInCooldown is already true when SaveCycleAsync returns.
            StartCooldownAsync();
            return new OKResult<SaveSlotRuntimeData>(saveSlot);
        }

        /*SAVING*/
        /// <summary>
        ///     Save Game State to File using Newtonsoft Serializer
        /// </summary>
        private Result.Result SaveStateToFile(JObject state, SerializationPlan serialization, string fileName)
        {
            // Any exception from the plan is logged and turned into a FileOperationErrorResult,
            // and SavingFailed receives its first error, which FirstOrDefault makes null if there
            // is none.
            try
            {
                var fileInfo = serialization.SaveToFile(state, fileName);
                return new OKResult<FileInfo>(fileInfo);
            }
            catch (Exception e)
            {
                Debug.LogError("Save to file failed " + e);
                var fileOperationErrorResult = new FileOperationErrorResult("");
                SavingFailed?.Invoke(fileOperationErrorResult.Errors.FirstOrDefault());
                return fileOperationErrorResult;
            }
        }

        /*Save Delay*/
        /// <summary>
        ///     Delays saving for the configured number of seconds, refreshing the delay cancellation token
        /// </summary>
        private async UniTask<Result.Result> DelaySaveAsync(CancellationToken token)
        {
            // Each call replaces the shared source, linked with the caller's token so that cancelling
            // it ends the delay's blocking. The local copy lets this call detect afterwards that a
            // newer delay has taken over.
            var thisFnToken = _ctsSaveDelay = _ctsSaveDelay.RefreshAndLinkWithEx(new[] { token });
            /*Async part*/
            await UniTask.Delay(TimeSpan.FromSeconds(_saveDelaySec), true, cancellationToken: token);
            // The Delay call watches only the caller's token, and UniTask throws
            // OperationCanceledException when that token fires. Cancellation of this call's linked
            // source is detected only here, after the full wait. The second argument, true, makes
            // the wait use real time, unaffected by Time.timeScale.
            if (thisFnToken.IsNullOrCanceled() || token.IsNullOrCanceled())
            {
                // On cancellation the shared field is left as it is, so a newer delay that
                // replaced it keeps its source.
                return new CanceledErrorResult("Canceled");
            }


            // The field is cleared only if no newer DelaySaveAsync call has replaced it, which
            // turns IsSaveDelaying false.
            if (thisFnToken == _ctsSaveDelay)
            {
                _ctsSaveDelay = null;
            }


            return new OKResult();
            /*End of Async part*/
        }


        private async UniTask<string> TakeScreenshotAndEncode()
        {
            // The result is stored under "previewScreenshot". The 480 by 270 size matches the raw
            // texture that DecodePreviewVer2 allocates.
            return (await ScreenshotURP.TakeScreenshotTexture2DFromNonBaseRenderTypeAsync(false)).Scaled(480, 270, FilterMode.Trilinear).EncodeToJPGBase64();
        }

        /*HELPER FUNCTIONS*/
        /// <summary>
        ///     Creates saving Slot save data
        /// </summary>
        public async UniTask<SaveSlotRuntimeData> CreateSaveSlotData(JObject state, FileInfo fileInfo, string saveType)
        {
            // Returns default for a null or empty state, a missing file or an empty save type.
            // Callers treat a default slot as failure through IsDefault.
            if (state == null || !state.HasValues || fileInfo == null ||
                saveType.IsNullOrEmpty())
            {
                Debug.LogWarning("State has no values");
                return default;
            }

            // A state without the key counts as 1.0, and so does one whose value fails to parse:
            // for example, "2" fails because Version.TryParse needs at least major.minor.
            var savingSystemVersion = GetSaveSystemVersionFromJObject(state) ?? new Version(1, 0);
            // Falls back to the file name, extension included, when the state has no
            // "saveSlotTitle".
            var title = GetTitleFromJObject(state) ?? fileInfo.Name;
            // The write time is read before the frame wait below.
            var dateTimeUtc = fileInfo.LastWriteTimeUtc;
            var previewTextureBase64 = GetPreviewTextureStringFromJObject(state);
            await UniTask.DelayFrame(1); //wait for file saving to complete and populate fileinfo
            var previewTexture = DecodeBasedOnVersion(previewTextureBase64, savingSystemVersion);
            // GameVersion falls back to 0.18 when "version" is missing or fails to parse. A value
            // such as "1.2b" fails because Version accepts only numeric parts.
            return new SaveSlotRuntimeData
            {
                SavingSystemVersion = savingSystemVersion,
                Title = title,
                GameVersion = GetVersionFromJObject(state) ?? new Version(0, 18),
                DateTimeUtc = dateTimeUtc,
                SaveType = saveType,
                state = state,
                PreviewImageBase64 = previewTextureBase64,
                PreviewTexture = previewTexture,
                FileInfo = fileInfo,
            };
        }

        /// <summary>
        /// Picks the decoder from the saving system version: 1.x and 2.1 use DecodePreviewVer1, 2.0
        /// and every other 2.x use DecodePreviewVer2, and any other major version gets no preview.
        /// For example, 2.3 reaches the generic Major == 2 branch and 3.0 returns null.
        /// </summary>
        [CanBeNull]
        private Texture2D DecodeBasedOnVersion(string previewTextureBase64, Version saveVersion)
        {
            if (saveVersion.Major == 1)
            {
                return DecodePreviewVer1(previewTextureBase64);
            }

            // Checked before the generic Major == 2 branch so that 2.1 takes the LoadImage path.
            // SavingSystemVersion is 2.1, so newly captured saves land here.
            if (saveVersion.Major == 2 && saveVersion.Minor == 1)
            {
                return DecodePreviewVer1(previewTextureBase64);
            }

            if (saveVersion.Major == 2 && saveVersion.Minor == 0)
            {
                return DecodePreviewVer2(previewTextureBase64);
            }

            if (saveVersion.Major == 2)
            {
                return DecodePreviewVer2(previewTextureBase64);
            }

            return null;
        }

        /// <summary>
        ///     Loads previewImage saved as String.
        /// </summary>
        [CanBeNull]
        private Texture2D DecodePreviewVer1(string loadedString)
        {
            // Convert.FromBase64String throws FormatException on malformed text, and that
            // exception is not caught here.
            if (string.IsNullOrEmpty(loadedString))
            {
                return null;
            }

            var imageByteArray = Convert.FromBase64String(loadedString);
            // The 2 by 2 size is a placeholder, because Texture2D.LoadImage resizes the texture to
            // the decoded image.
            var tex = new Texture2D(2, 2);
            tex.LoadImage(imageByteArray);
            return tex;
        }

        [CanBeNull]
        private Texture2D DecodePreviewVer2(string loadedString)
        {
            if (string.IsNullOrEmpty(loadedString))
            {
                return null;
            }

            var imageByteArray = Convert.FromBase64String(loadedString);
            // LoadRawTextureData expects exactly the texture's byte count, which for ARGB32 at 480
            // by 270 is 480 × 270 × 4 = 518,400 bytes.
            var tex = new Texture2D(480, 270, TextureFormat.ARGB32, false);
            tex.LoadRawTextureData(imageByteArray);
            // Apply uploads the loaded pixels to the GPU texture.
            tex.Apply();
            return tex;
        }

        private async UniTaskVoid StartCooldownAsync()
        {
            // No token is passed to the delay below, so the cooldown always runs its full length
            // once started.
            _ctsSaveCooldown = _ctsSaveCooldown.RefreshEx();
            // With the default of 1, this waits one second of real time, and a value of 0 or less
            // skips the wait.
            if (_saveCooldownSec > 0)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(_saveCooldownSec), true);
            }

            _ctsSaveCooldown = null;
            CooldownFinished?.Invoke();
        }

        /*STATE RESTORE*/
        public void RestoreISavableFromJObject(ISavable savableEntity, JObject jObject)
        {
            // Forwards the object to the entity unchanged, without consulting any saved slot.
            savableEntity.RestoreFromJToken(jObject);
        }

        public bool RestoreEntityFromLastLoadedSlot(JsonSavableEntity savableEntity)
        {
            // Returns false when nothing has been restored yet or when the snapshot has no entry
            // under this entity's identifier.
            if (_lastGameStateRestoredSave.IsDefault())
            {
                return false;
            }

            var mostRecentSnapshot = _lastGameStateRestoredSave.state;
            var entityId = savableEntity.GetUniqueIdentifier();
            if (mostRecentSnapshot.ContainsKey(entityId))
            {
                savableEntity.RestoreFromJToken(mostRecentSnapshot[entityId]);
                return true;
            }

            return false;
        }

        public Result.Result CanSave(RequestSaveArgs args)
        {
            // Missing args, save type or slot name fail before any other check.
            if (args.Equals(default(RequestSaveArgs)) || args.SaveType.IsNullOrEmpty() || args.slotName.IsNullOrEmpty())
            {
                return new ErrorResult("Missing save data");
            }

            // A "SCRIPTED" save type bypasses all global checks: blocking, an active save, the
            // cooldown and a pending delay.
            if (args.SaveType.EqualsEx("SCRIPTED"))
            {
                return new OKResult();
            }

            return CanManualSave();
        }

        /// <summary>
        /// All three public checks run the same global checks.
        /// </summary>
        public Result.Result CanManualSave()
        {
            return CanSaveGlobalChecks();
        }

        public Result.Result CanQuickSave()
        {
            return CanSaveGlobalChecks();
        }

        public Result.Result CanAutoSave()
        {
            return CanSaveGlobalChecks();
        }


        /// <summary>
        /// The order of the checks decides which error is reported when several apply. For example,
        /// a blocked resolver during a delay yields BlockedErrorResult, not InDelayErrorResult.
        /// </summary>
        private Result.Result CanSaveGlobalChecks()
        {
            if (SavingStatusResolver.IsBlocked)
            {
                return new BlockedErrorResult(SavingStatusResolver.BlockedReasonsToString());
            }

            if (IsSaving())
            {
                return new BlockedErrorResult("Already saving");
            }

            if (IsInCooldown())
            {
                return new CooldownErrorResult("In cooldown");
            }

            if (IsSaveDelaying())
            {
                return new InDelayErrorResult("In delay");
            }

            return new OKResult();
        }

        public async UniTask<Result.Result> LoadAndRestoreLastSave()
        {
            // With a current cache, the newest slot by file write time is restored. Otherwise the
            // newest file under the root save directory is read straight from disk.
            if (_cacheUpToDate)
            {
                var slot = _allCacheSaveFileSlots.OrderByDescending(e => e.DateTimeUtc).FirstOrDefault();
                // An empty cache makes FirstOrDefault return default, which ends up here.
                if (slot.IsDefault())
                {
                    return new ErrorResult("LoadAndRestoreLastSave1");
                }

                _lastGameStateRestoredSave = slot;
                return await RestoreGameStateFromSaveSlotAsync(slot);
            }
            else
            {
                var lastFileInfoSave = GetLastFileInfoSave();
                if (lastFileInfoSave == null)
                    return new ErrorResult("LoadAndRestoreLastSave2");
                // The save type is inferred from which strategy name appears in the file's path.
                var saveTypeFromFileInfoSave = GetSaveTypeFromFileInfoSave(lastFileInfoSave);
                if (saveTypeFromFileInfoSave == null)
                {
                    return new ErrorResult("LoadAndRestoreLastSave3");
                }

                // ToString on the nullable SaveType yields the enum member's name, which is then
                // looked up case-insensitively.
                var strategy = _savingOptions.GetSavingStrategyByStrategyName(saveTypeFromFileInfoSave.ToString());
                var slot = await CreateSaveSlotData(strategy.serializationStrategy.LoadJObjectFromFile
                                                        (lastFileInfoSave.Name), lastFileInfoSave,
                    saveTypeFromFileInfoSave.Value.ToString());
                _lastGameStateRestoredSave = slot;
                return await RestoreGameStateFromSaveSlotAsync(slot);
            }
        }

        /// <summary>
        ///     Restoring State from slot
        /// </summary>
        public async UniTask<Result.Result> RestoreGameStateFromSaveSlotAsync(SaveSlotRuntimeData slot)
        {
            // PreStateRestore receives the slot as passed in, before conversion.
            PreStateRestore?.Invoke(slot);
            var convertedSaveSlotRuntime = await ConvertSlotToCurrentVersion(slot);
            // Only a conversion failure fires StateRestoreFailed, while a failure in
            // RestoreGameStateFromToken below returns without it.
            if (convertedSaveSlotRuntime.IsDefault())
            {
                var operationFailedError = new OperationFailedError("TryRestoreStateVer0 which was last failed");
                StateRestoreFailed?.Invoke(operationFailedError);
                return new OperationFailedErrorResult("",
                    "TryRestoreStateVer0 which was last failed", new[] { operationFailedError });
            }

            var restoreResult = RestoreGameStateFromToken(convertedSaveSlotRuntime.state);
            if (restoreResult.Failure)
            {
                return restoreResult;
            }

            // The converted slot is stored, but PostStateRestore receives the original slot
            // argument.
            _lastGameStateRestoredSave = convertedSaveSlotRuntime;
            PostStateRestore?.Invoke(slot);
            return new OKResult();
        }

        [CanBeNull]
        private async UniTask<SaveSlotRuntimeData> ConvertSlotToCurrentVersion(SaveSlotRuntimeData slot)
        {
            // first try to load with current version
            var convertedToCurrentVersionSaveSlot = CanRestoreConvertVer1(slot);
            if (convertedToCurrentVersionSaveSlot.IsDefault())
            {
                Debug.LogError("TryLoadVer1 failed");
                // try to load using ver0 (if previous fails)
                convertedToCurrentVersionSaveSlot = await CanRestoreConvertVer0(slot);
            }

            return convertedToCurrentVersionSaveSlot;
        }

        /// <summary>
        ///     Can be restored it is next version
        /// </summary>
        [CanBeNull]
        private SaveSlotRuntimeData CanRestoreConvertVer1(SaveSlotRuntimeData slot)
        {
            // Any slot that has both a state and a file is accepted as is.
            if (slot.state == null || slot.FileInfo == null)
            {
                return default;
            }

            return slot;
        }

        /// <summary>
        ///     Old Version
        /// </summary>
        [CanBeNull]
        private async UniTask<SaveSlotRuntimeData> CanRestoreConvertVer0(SaveSlotRuntimeData slot)
        {
            // Returns default when no strategy name appears in the file path.
            var saveTypeFromFileInfoSave = GetSaveTypeFromFileInfoSave(slot.FileInfo);
            if (saveTypeFromFileInfoSave == null)
            {
                return default;
            }

            var strategy = _savingOptions.GetSavingStrategyByStrategyName(saveTypeFromFileInfoSave.ToString());
            // Reloads the file named after the slot's Title, which is the file name unless the
            // state held a "saveSlotTitle".
            return await CreateSaveSlotData(
                strategy.serializationStrategy.LoadJObjectFromFile(slot.Title), slot.FileInfo,
                saveTypeFromFileInfoSave.ToString());
        }

        public void RestoreGameStateFromLastLoadedSlot()
        {
            // Does nothing when no slot has been restored. The restore result is ignored, so both
            // events fire even if restoring fails.
            if (_lastGameStateRestoredSave.IsDefault())
            {
                return;
            }

            PreStateRestore?.Invoke(_lastGameStateRestoredSave);
            RestoreGameStateFromToken(_lastGameStateRestoredSave.state);
            PostStateRestore?.Invoke(_lastGameStateRestoredSave);
        }

        public Result.Result RestoreGameStateFromToken(JObject state)
        {
            try
            {
                // Restores every active entity whose identifier is a key, whatever its collector
                // tag, and leaves entities without a key untouched.
                foreach (var savableEntity in Object.FindObjectsOfType<JsonSavableEntity>())
                {
                    var id = savableEntity.GetUniqueIdentifier();
                    // A null state throws here and is caught, but only if at least one entity
                    // exists. With no entities, the loop is skipped and OK is returned.
                    if (state.ContainsKey(id))
                    {
                        savableEntity.RestoreFromJToken(state[id]);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception midway leaves the entities already processed restored. The log
                // includes the whole state JSON, preview string and all.
                Debug.LogError("Saving restore from token error " + state?.ToString() + " " + e.Message);
                return new OperationFailedErrorResult("", e.Message, ArraySegment<OperationFailedError>.Empty);
            }

            return new OKResult();
        }

        /// <summary>
        ///     Try to capture state from serializable objects. Return an error if some exception encountered.
        /// </summary>
        [CanBeNull]
        private async UniTask<Result.Result> CaptureGameStateFromObjectsAsync(JObject updateState,
            string tagCollector)
        {
            // The captured state is written into a copy of the previous state, so keys from it that
            // are not overwritten are kept in the new save, and the previous slot keeps its state.
            IDictionary<string, JToken> stateDict = updateState != null && updateState.HasValues
                ? (JObject)updateState.DeepClone()
                : new JObject();

            //this will be updated as long as manager serializes save slots. 
            stateDict["savingSystemVersion"] = SavingSystemVersion.ToString();
            // Application.version is stored as a string and later parsed into GameVersion.
            stateDict["version"] = Application.version;

            try
            {
                stateDict["savingSystemVersion"] = SavingSystemVersion.ToString();
                // The screenshot is awaited inside the try, so its failure also yields the capture
                // error result.
                stateDict["previewScreenshot"] = await TakeScreenshotAndEncode();

                // Save from JsonSavableEntity
                foreach (var saveablePart in Object.FindObjectsOfType<JsonSavableEntity>())
                {
                    // Uses plain == comparison, which is ordinal and case-sensitive, so a null tag
                    // matches only entities whose tag is also null.
                    if (tagCollector == saveablePart.collectorTag)
                    {
                        // Entities sharing an identifier overwrite each other, and the last one
                        // enumerated wins.
                        stateDict[saveablePart.GetUniqueIdentifier()] = saveablePart.CaptureAsJToken();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Capturing go states failed in Saving Manger " + e);
                return new ErrorResult("state capture fail");
            }

            // Newtonsoft copies a token that already has a parent when it is added to a container,
            // so conv gets its own copies.
            var conv = new JObject();
            foreach (var keyValuePair in stateDict)
            {
                conv[keyValuePair.Key] = keyValuePair.Value;
            }

            if (conv == null || !conv.HasValues)
            {
                return new ErrorResult("state capture fail");
            }

            return new OKResult<JObject>(conv);
        }


        public async UniTask<List<SaveSlotRuntimeData>> LoadSlotFilesAndCreteSlots()
        {
            var slots = new List<SaveSlotRuntimeData>();
            // Each SaveType name must match a strategy, and each file is loaded by its name
            // without extension.
            foreach (var strategyName in Enum.GetNames(typeof(SaveType)))
            {
                var strategy = _savingOptions.GetSavingStrategyByStrategyName(strategyName);
                foreach (var fileInfo in
                         SerializationManager.EnumerateFiles(strategy.serializationStrategy
                             .GetFullPathToDirectory()))
                {
                    var state = strategy.serializationStrategy.LoadJObjectFromFile(
                        Path.GetFileNameWithoutExtension(fileInfo.Name));
                    // Each file waits one frame inside CreateSaveSlotData, so ten files take at
                    // least ten frames. Files that fail validation still add a default slot to the
                    // list.
                    slots.Add(await CreateSaveSlotData(state, fileInfo, strategyName));
                }
            }

            return slots;
        }

        public async UniTask RefreshSlotCacheAsync()
        {
            // A concurrent caller waits for the running refresh and returns without loading the
            // files again.
            if (_refreshingCache)
            {
                await UniTask.WaitUntil(() => !_refreshingCache);
                return;
            }

            _refreshingCache = true;
            try
            {
                var loadedSlots = await LoadSlotFilesAndCreteSlots();
                // The cache is replaced only after every file loads. If loading throws, the old
                // list stays, the flag clears, and _cacheUpToDate stays false.
                _allCacheSaveFileSlots = loadedSlots;
            }
            finally
            {
                _refreshingCache = false;
            }
            _cacheUpToDate = true;
        }

        public async UniTask<List<SaveSlotRuntimeData>> GetAllCacheOrRefreshSaveFileSlotsOverFramesAsync()
        {
            if (_cacheUpToDate == false)
            {
                await RefreshSlotCacheAsync();
            }

            // Returns the cache list itself, so a caller that changes it changes the cache.
            return _allCacheSaveFileSlots;
        }
        
        public async UniTask<List<SaveSlotRuntimeData>> GetAllCacheOrRefreshSaveFileSlotsOverFramesAsync(params SaveType[] types)
        {
            if (_cacheUpToDate == false)
            {
                await RefreshSlotCacheAsync();
            }

            // Returns a new list holding the slots whose SaveType text matches any requested type
            // name.
            return _allCacheSaveFileSlots.Where(e => types.Any(t => t.ToString().EqualsEx(e.SaveType))).ToList();
        }

        /*JTOKEN HELPERS*/
        [CanBeNull]
        private Version GetSaveSystemVersionFromJObject(JObject jObject, string token = "savingSystemVersion")
        {
            // An empty object yields null, a missing or empty key yields 1.0, and a value that
            // fails to parse yields null.
            if (jObject.HasValues == false)
            {
                return null;
            }

            var versionString = jObject.SelectToken(token)?.ToObject<string>();
            if (versionString.IsNullOrEmpty())
            {
                return new Version(1, 0);
            }

            if (Version.TryParse(versionString, out var version) == false)
            {
                return null;
            }

            return version;
        }

        [CanBeNull]
        private Version GetVersionFromJObject(JObject jObject, string token = "version")
        {
            if (jObject.HasValues == false)
            {
                return null;
            }

            // Version.TryParse returns false for a null string, so a missing key also yields null.
            if (Version.TryParse(jObject.SelectToken(token)?.ToObject<string>(), out var version) ==
                false)
            {
                return null;
            }

            return version;
        }

        [CanBeNull]
        private string GetTitleFromJObject(JObject jObject, string token = "saveSlotTitle")
        {
            if (jObject.HasValues == false)
            {
                return null;
            }

            return jObject.SelectToken(token)?.ToObject<string>();
        }

        [CanBeNull]
        private string GetPreviewTextureStringFromJObject(JObject jObject, string token = "previewScreenshot")
        {
            if (jObject.HasValues == false)
            {
                return null;
            }

            return jObject.SelectToken(token)?.ToObject<string>();
        }

        public FileInfo GetLastFileInfoSave(SaveType saveType)
        {
            // Finds the most recently written file in the strategy's own directory.
            var strategy = _savingOptions.GetSavingStrategyByStrategyName(saveType.ToString());
            return SerializationManager.GetLastWriteTimeFileInfoFromPath(
                strategy.serializationStrategy.GetFullPathToDirectory());
        }

        [CanBeNull]
        public FileInfo GetLastFileInfoSave(string savePathModifier = "")
        {
            // With the default empty modifier, this searches the root save directory itself.
            return SerializationManager.GetLastWriteTimeFileInfoFromPath(PathEx.Combine(GetRootSaveDirectoryPath(),
                savePathModifier
            ));
        }

        public string GetRootSaveDirectoryPath()
        {
            var modifierPath = GetRootSaveDirectoryPathModifier();
            // Resolves under Application.persistentDataPath, by default into its "saves" folder.
            return PathEx.Combine(Application.persistentDataPath, modifierPath
            );
        }

        public string GetRootSaveDirectoryPathModifier()
        {
            return _savingOptions.RootSaveFolderPathModifier;
        }

        public SaveType? GetSaveTypeFromFileInfoSave(FileInfo fileInfo)
        {
            if (fileInfo is null)
            {
                return null;
            }

            // The first strategy, in list order, whose name appears anywhere in the full path and
            // parses as a SaveType wins. So a name that is contained in a folder name or in a
            // longer strategy name can match the wrong strategy.
            foreach (var strategy in _savingOptions.SavingStrategies)
            {
                if (fileInfo.FullName.ContainsEx(strategy.SavingStrategyName))
                {
                    if (Enum.TryParse(typeof(SaveType), strategy.SavingStrategyName, true, out var enumValue))
                    {
                        return (SaveType)enumValue;
                    }
                }
            }

            return null;
        }

        /*helpers*/
        public bool IsInCooldown()
        {
            // A cooldown length of zero or less turns the cooldown off entirely.
            if (_saveCooldownSec <= 0)
            {
                return false;
            }

            return _ctsSaveCooldown.IsNullOrCanceled() == false;
        }

        public bool IsSaving()
        {
            // True from just before capture until the slot data is built, or until the source is
            // cancelled.
            return _ctsSave.IsNullOrCanceled() == false;
        }

        public bool IsSaveDelaying()
        {
            return _ctsSaveDelay.IsNullOrCanceled() == false;
        }

        public bool IsAnySaveSlotFileExist()
        {
            // Looks only at the root save directory path.
            return GetLastFileInfoSave() != null;
        }

        public bool IsSaveSlotFileExist(SaveType saveType)
        {
            // Asks each strategy's plan about a file containing the type's name, and returns true
            // on the first match.
            return _savingOptions.SavingStrategies.Any(strategy =>
                strategy.serializationStrategy.IsFileExistContainingName(saveType.ToString()));
        }

        public bool IsSaveSlotFileExist(string fileName)
        {
            return _savingOptions.SavingStrategies.Any(strategy =>
                strategy.serializationStrategy.IsFileExistContainingName(fileName));
        }

        public bool IsSaveSlotFileExist(string fileName, SaveType saveType)
        {
            var strategy = _savingOptions.GetSavingStrategyByStrategyName(saveType.ToString());
            // Asks only the plan of the strategy named after the given type.
            return strategy.serializationStrategy.IsFileExistContainingName(fileName);
        }

        [CanBeNull]
        public SaveSlotRuntimeData GetLastStateRestoredSlot()
        {
            // Returns default when nothing has been restored or after ResetGameState.
            return _lastGameStateRestoredSave;
        }


        public void Dispose()
        {
            // Disposing does not cancel the sources, so the Register callback on _ctsSave does not
            // run here.
            _ctsSaveDelay?.Dispose();
            _ctsSave?.Dispose();
            _ctsSaveCooldown?.Dispose();
        }
    }
}
