/*
 * Keeps a multi-step publish run on the server so a caller only has to hold one Guid. Intiailize
 * builds a SyncActionProcess and writes it as JSON to an "{id}.state" file under the local temp
 * path. Each Process call reloads that file, asks the action service for the action that follows
 * the stored alias, performs it, folds the response back into the process and saves it again. When
 * the service returns no action, the run is reported complete. Intiailize must come first, then
 * Process is called repeatedly until IsComplete is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Umbraco.Cms.Core.Hosting;

using uSync.BackOffice.Services;
using uSync.Core.Sync;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Models;
using uSync.Publisher.Models;
using uSync.Publisher.Services;

namespace uSync.Publisher.Client
{
    /// <summary>
    ///  handles steps.
    /// </summary>
    /// <remarks>
    ///  the idea of this class is that the UI (the steps) would only need
    ///  to track a single ID string, which would then be managed with this service.
    ///  
    ///  the service will manage the progress and state, persisting it in a file
    ///  on the site, returning the right things as required.
    ///  
    ///  other idea: primary type being set means we can target the import at a folder level
    ///  this will save time as currently it loads the whole thing.
    /// </remarks>
    internal class PublisherStateService : IPublisherStateService
    {
        private readonly SyncFileService _syncFileService;
        private readonly ISyncPublisherActionService _publisherActionService;
        private readonly string _tempPath;

        public PublisherStateService(
            SyncFileService syncFileService,
            ISyncPublisherActionService publisherActionService,
            IHostingEnvironment hostingEnvironment)
        {
            _syncFileService = syncFileService;
            _publisherActionService = publisherActionService;
            // All state files share this folder, for example
            // "{LocalTempPath}/uSync/remote/{id}.state".
            _tempPath = Path.Combine(hostingEnvironment.LocalTempPath, "uSync", "remote");
        }

        public bool HasProcess(Guid id)
        {
            // A process counts as existing only if its state file is present; nothing is kept in
            // memory between calls.
            return LoadProcess(id) != null;
        }

        public Guid Intiailize(Guid id, string serverAlias, PublishMode mode, IEnumerable<SyncItem> items)
        {
            // An empty Guid means "make one for me", so callers can start a run without choosing
            // an id and read the new id from the return value.
            if (id == Guid.Empty) id = Guid.NewGuid();

            // The first item's Udi sets PrimaryType, so items must hold at least one entry with a
            // Udi; an empty list makes FirstOrDefault return null and the dereference throw. The
            // process starts with an empty ActionAlias and zero step info, which later Process
            // calls replace from each response.
            var process = new SyncActionProcess
            {
                Id = id,
                ActionAlias = string.Empty,
                Server = serverAlias,
                Mode = mode,
                Items = items,
                Steps = new SyncActionStepInfo(),
                Progress = new SyncStepsProgress(),
                Options = new SyncPackOptions
                {
                    PrimaryType = items.FirstOrDefault()!.Udi!.EntityType,
                    RemoveOrphans = false,
                    IncludeFileHash = false,
                    IncludeSystemFileHash = false,
                    SkipReport = true,
                }
            };

            SaveProcess(id, process);

            return id;
        }

        public async Task<SyncActionState> Process(Guid id)
        {
            var process = LoadProcess(id)
                ?? throw new KeyNotFoundException("No process - you need to call Initialize to start.");

            // A null action ends the run: nothing is performed or saved, and only IsComplete is
            // set on the returned state.
            var action = await GetAction(process);
            if (action != null)
            {
                var state = await PerformAction(action, process);
                // Saving after every action is what moves the run forward; without it the next
                // call would reload the old alias and step and repeat the same action.
                SaveProcess(id, process);

                return state;
            }

            return new SyncActionState { IsComplete = true };
        }

        private async Task<PublisherAction?> GetAction(SyncActionProcess process)
        {
            return await _publisherActionService.GetAction(
                process.Server,
                process.ActionAlias,
                process.Mode,
                process.Options,
                process.Items);
        }

        private async Task<SyncActionState> PerformAction(PublisherAction action, SyncActionProcess process)
        {
            var request = process.MakePublishRequest(action);

            // No back-office user is passed when actions run through this service.
            var response = await _publisherActionService.PerformAction(request, null);

            // UpdateProcess can overwrite process.Id with the response's id, but the file is still
            // saved under the id passed to Process, so callers keep using their original Guid.
            process.UpdateProcess(response);

            return response.ToState();
        }

        private string GetProcessFileName(Guid id)
        {
            return Path.Combine(_tempPath, $"{id}.state");
        }

        private SyncActionProcess? LoadProcess(Guid id)
        {
            var fileName = GetProcessFileName(id);
            // A missing file returns null, which Process turns into a KeyNotFoundException and
            // HasProcess into false.
            if (_syncFileService.FileExists(fileName))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<SyncActionProcess>(_syncFileService.LoadContent(fileName));
            }

            return null;
        }

        private void SaveProcess(Guid id, SyncActionProcess process)
        {
            var fileName = GetProcessFileName(id);
            // The remote folder may not exist on first use, so it is created before writing.
            _syncFileService.CreateFoldersForFile(fileName);

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(process);

            _syncFileService.SaveFile(fileName, json);
        }
    }
}
