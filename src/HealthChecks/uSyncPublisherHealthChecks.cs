/*
 * Reports uSync Publisher health in Umbraco's health check dashboard and carries out the one
 * action it understands. GetStatusAsync asks the expansions service which property types lack
 * mappers and turns the answer into a single status. CheckFolder counts subfolders of a named
 * folder under the local temp "uSync" directory that are older than a fixed cutoff. When there are
 * any, it attaches a "removeFolders" action carrying the folder name. ExecuteAction routes that
 * action to RemoveOldFolders, which uses the same root and cutoff, so a cleanup removes what the
 * check counted.
 */
using Microsoft.Extensions.Options;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.HealthChecks;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Expansions.Core.Services;

namespace uSync.Publisher.HealthChecks
{
    /// <summary>
    ///  uSync Publisher health checks
    /// </summary>
    [HealthCheck("F97B068A-0C80-4B2A-ADA9-97B5B5EBCA19", "uSync Publisher",
        Description = "uSync Publisher Checks",
        Group = "uSync")]
    public class uSyncPublisherHealthChecks : HealthCheck
    {
        private readonly ILocalizedTextService _textService;
        private readonly GlobalSettings _settings;

        private readonly IHostingEnvironment _hostingEnvironment;
        /// <summary>
        /// Age in hours beyond which a temp subfolder counts as old. It is set to 6 in the
        /// constructor and used both for counting and for deleting.
        /// </summary>
        private readonly int _cutOffHours;

        private readonly SyncExpansionsService _expansionsService;

        public uSyncPublisherHealthChecks(
            SyncExpansionsService expansionsService,
            ILocalizedTextService textService,
            IOptions<GlobalSettings> options,
            IHostingEnvironment hostingEnvironment)
        {
            _textService = textService;
            _settings = options.Value;
            _expansionsService = expansionsService;

            _hostingEnvironment = hostingEnvironment;
            _cutOffHours = 6;
        }

        /// <inheritdoc />
        public override HealthCheckStatus ExecuteAction(HealthCheckAction action)
        {
            // Only the "removeFolders" alias is handled. The folder name travels in
            // ActionParameters under "folder", as CheckFolder puts it there.
            if (action.Alias == "removeFolders")
            {
                if (action.ActionParameters?.ContainsKey("folder") == true)
                {
                    var folder = action.ActionParameters["folder"].ToString();
                    return RemoveOldFolders(folder);
                }

                // A removeFolders action with no parameters, or without a "folder" entry, throws
                // rather than returning an error status.
                throw new ArgumentOutOfRangeException("action", "No Folder for " + action.Alias);
            }

            // Any other alias also throws.
            throw new ArgumentOutOfRangeException("action");
        }

        /// <inheritdoc />
        public override async Task<IEnumerable<HealthCheckStatus>> GetStatusAsync()
        {
            // The result always holds exactly one status, the mapper check.
            return new[] {
                await CheckMappersAsync()
            };
        }

        /// <summary>
        /// Returns Success when the folder does not exist. Otherwise it returns Success or Warning,
        /// depending on whether any direct subfolder is older than the cutoff.
        /// </summary>
        private HealthCheckStatus CheckFolder(string folderName)
        {
            var actions = new List<HealthCheckAction>();
            var uSyncTemp = Path.GetFullPath(Path.Combine(_hostingEnvironment.LocalTempPath, "uSync", folderName));

            if (!Directory.Exists(uSyncTemp))
            {
                return new HealthCheckStatus(folderName + " folder is empty " + uSyncTemp)
                {
                    ResultType = StatusResultType.Success,
                    Actions = actions,
                };
            }
            var info = new DirectoryInfo(uSyncTemp);

            // Example: with a 6 hour cutoff at 12:00 UTC, a subfolder created at 05:30 UTC counts
            // as old and one created at 06:30 UTC does not.
            var cutoff = DateTime.UtcNow.AddHours(_cutOffHours * -1);
            int oldFolders = 0;
            int fullFolders = 0;

            // Only direct subfolders are counted; files lying in the folder itself are ignored.
            foreach (var folder in info.GetDirectories())
            {
                fullFolders++;
                if (folder.CreationTimeUtc < cutoff)
                {
                    oldFolders++;
                }
            }

            string message = $"There are {oldFolders} items in the {folderName} folder that can be removed ({fullFolders} total)";

            if (oldFolders == 0)
            {
                message = $"The {folderName} folder is clean ({fullFolders} folders)";
            }

            if (oldFolders > 0)
            {
                // The action is offered only when there is something to remove. The health check
                // Id lets the dashboard send it back to this check's ExecuteAction.
                actions.Add(new HealthCheckAction("removeFolders", this.Id)
                {
                    Name = "Clean " + folderName + " folder",
                    ActionParameters = new Dictionary<string, object>
                    {
                        { "folder", folderName }
                    },
                    Description = $"Remove any items in the {folderName} folder that are over {_cutOffHours} hours old",
                });
            }

            return new HealthCheckStatus(message)
            {
                Description = uSyncTemp,
                ResultType = oldFolders == 0 ? StatusResultType.Success : StatusResultType.Warning,
                Actions = actions,
            };
        }

        /// <summary>
        /// Deletes direct subfolders older than the cutoff and counts successes and failures; one
        /// failure does not stop the rest.
        /// </summary>
        private HealthCheckStatus RemoveOldFolders(string? folderName)
        {
            if (folderName == null)
                return new HealthCheckStatus("No folder provided");

            var uSyncRoot = Path.GetFullPath(Path.Combine(_hostingEnvironment.LocalTempPath, "uSync"));
            var uSyncTemp = Path.GetFullPath(Path.Combine(uSyncRoot, folderName));
            // GetFullPath collapses ".." segments, so the resolved path must equal the root or sit
            // beneath it. Appending the separator stops sibling folders passing the prefix test:
            // "../uSyncOther" resolves to ".../uSyncOther", which starts with ".../uSync" but not
            // with ".../uSync/", so it is rejected.
            if (uSyncTemp != uSyncRoot && !uSyncTemp.StartsWith(uSyncRoot + Path.DirectorySeparatorChar))
                return new HealthCheckStatus(folderName + " is not a folder in " + uSyncRoot) { ResultType = StatusResultType.Error };

            if (!Directory.Exists(uSyncTemp))
            {
                return new HealthCheckStatus(folderName + " folder is empty");
            }

            var info = new DirectoryInfo(uSyncTemp);
            var cutoff = DateTime.UtcNow.AddHours(_cutOffHours * -1);

            int folderCount = 0;
            int errors = 0;

            foreach (var folder in info.GetDirectories())
            {
                if (folder.CreationTimeUtc < cutoff)
                {
                    try
                    {
                        // The recursive delete removes the subfolder together with everything
                        // inside it.
                        Directory.Delete(folder.FullName, true);
                        folderCount++;
                    }
                    catch
                    {
                        // Any exception from the delete is counted and swallowed, so the loop
                        // moves on to the next folder.
                        errors++;
                    }
                }
            }

            string message = $"Successfully removed {folderCount} folders";
            if (errors > 0)
            {
                // Example: 3 removed and 1 failed gives "Successfully removed 3 folders failed to
                // remove 1 folders" with a Warning result.
                message += $" failed to remove {errors} folders";
            }

            return new HealthCheckStatus(message)
            {
                Description = "Folder: " + uSyncTemp,
                ResultType = errors == 0 ? StatusResultType.Success : StatusResultType.Warning,
                Actions = Array.Empty<HealthCheckAction>()
            };
        }



        private async Task<HealthCheckStatus> CheckMappersAsync()
        {
            var actions = new List<HealthCheckAction>();

            // The results are materialised once, so the count and the list below read the same
            // items.
            var missingMappers = (await _expansionsService.CheckMappersAsync()).ToList();

            if (missingMappers.Count > 0)
            {
                // Each missing mapper becomes an HTML list item. The joined string is passed as
                // the token for the localized "missingMappers" text.
                var list = string.Join(" ", missingMappers.Select(x => $"<li>{x}</li>"));

                return new HealthCheckStatus($"Found {missingMappers.Count} properties with no mappers")
                {
                    ResultType = StatusResultType.Warning,
                    Description = _textService.Localize("usynccomp", "missingMappers", new[] { list }),
                    Actions = actions
                };
            }
            return new HealthCheckStatus("All property types have mappers or are well known types")
            {
                ResultType = StatusResultType.Success,
                Actions = actions
            };
        }
    }
}
