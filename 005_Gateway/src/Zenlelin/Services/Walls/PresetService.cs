/*
 * Stores video-wall presets as rows of a SQLite Presets table, with Title, PhysicalAddress and the
 * layout serialized as JSON in Content. Preset commands go to a machine's client through
 * Machine(...), and answers go to a user through User(...). Every read and write first calls
 * Machine for the preset's machine and drops the result, so whatever that call raises stops the
 * operation before any write and before a row is returned. Load rebuilds each preset from the
 * JSON, then overwrites Id, Title and PhysicalAddress with the row's columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.WallsViewModels.PresetViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using Zenlelin.Services.Interfaces.Walls;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services.Walls
{
    /// <summary>
    /// Video-wall presets of a machine, kept in the Gateway's database (Presets: the layout as JSON) for the users who
    /// may act on the machine. The machine's client reports its current layout (asked for, refreshed or after a
    /// preset is applied) to the asking user's web group.
    /// </summary>
    public class PresetService : MachineCommandService, IPresetService
    {
        /// <summary>
        /// CheckTitle counts UTF-16 characters: a 50-character title passes and a 51-character one
        /// throws.
        /// </summary>
        private const int MaxTitleLength = 50;

        public PresetService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
            : base(unitOfWork, currentUser, hubContext)
        {
        }

        /// <summary>
        /// The start and refresh commands send the current user's id. NotifyUserWithPresetAsync
        /// takes the id as an argument instead, so it can address the user whose id went out with
        /// the request.
        /// </summary>
        public async Task StartPresetPackageCreationAsync(string physicalAddress) => await Machine(physicalAddress).StartPresetPackageCreation(UserId);

        public async Task RefreshPresetAsync(string physicalAddress) => await Machine(physicalAddress).RefreshPreset(UserId);

        public async Task NotifyUserWithPresetAsync(string userId, PresetViewModel preset) => await User(userId).NotifyUserWithPreset(preset);

        /// <summary>
        /// The client applies the layout and answers with the one it then has; this is the first call of the apply.
        /// </summary>
        public async Task ApplyPresetAsync(string physicalAddress, PresetViewModel preset)
        {
            // The preset goes to the client as one JSON string, not as an object.
            await Machine(physicalAddress).ApplyPresetOnMachine(JsonConvert.SerializeObject(preset), UserId, 1);
        }

        /// <summary>
        /// This method is not async, so a bad title or a failure in Machine throws at the call
        /// itself, not from the returned task. The title is checked first.
        /// </summary>
        public Task<PresetViewModel> CreatePresetAsync(CreatePresetViewModel createPresetViewModel)
        {
            CheckTitle(createPresetViewModel.Title);
            Machine(createPresetViewModel.PhysicalAddress);
            // Content holds the whole create view model, Title and PhysicalAddress included. Both
            // statements run in one command, so last_insert_rowid returns this insert's id on the
            // same connection.
            var id = Query(c => c.ExecuteScalar<int>(
                "INSERT INTO Presets (Title, PhysicalAddress, Content) VALUES (@Title, @PhysicalAddress, @content); SELECT last_insert_rowid()",
                new { createPresetViewModel.Title, createPresetViewModel.PhysicalAddress, content = JsonConvert.SerializeObject(createPresetViewModel) }));
            return GetPresetById(id);
        }

        /// <summary>
        /// Inserts run one at a time in input order, and an empty input gives an empty list. If one
        /// item throws, the presets already inserted stay stored and the rest are skipped.
        /// </summary>
        public async Task<IEnumerable<PresetViewModel>> CreatePresetsAsync(IEnumerable<CreatePresetViewModel> createPresetViewModels)
        {
            var presets = new List<PresetViewModel>();
            foreach (var createPresetViewModel in createPresetViewModels)
            {
                presets.Add(await CreatePresetAsync(createPresetViewModel));
            }

            return presets;
        }

        public Task<PresetViewModel> GetPresetById(int id)
        {
            // SingleOrDefault yields null when no row matches, and that null becomes
            // RecordNotFoundException.
            var preset = Load("SELECT * FROM Presets WHERE Id = @id", new { id }).SingleOrDefault() ?? throw new RecordNotFoundException("Preset not found");
            Machine(preset.PhysicalAddress);
            return Task.FromResult(preset);
        }

        public Task<IEnumerable<PresetViewModel>> GetPresetsByMachine(string physicalAddress)
        {
            Machine(physicalAddress);
            return Task.FromResult(Load("SELECT * FROM Presets WHERE PhysicalAddress = @physicalAddress ORDER BY Id", new { physicalAddress }));
        }

        public async Task DeletePresetByIdAsync(int id)
        {
            await GetPresetById(id);
            await Execute("DELETE FROM Presets WHERE Id = @id", new { id });
        }

        public async Task UpdatePresetTitleAsync(int id, string title)
        {
            CheckTitle(title);
            await GetPresetById(id);
            // Only the Title column changes, and the Title inside Content keeps its old value.
            // Reads are unaffected, because Load always takes Title from the column.
            await Execute("UPDATE Presets SET Title = @title WHERE Id = @id", new { id, title });
        }

        private static void CheckTitle(string title)
        {
            // IsNullOrEmpty lets whitespace-only titles through: "   " passes, while "" and null
            // throw.
            if (string.IsNullOrEmpty(title) || title.Length > MaxTitleLength)
            {
                throw new ArgumentException($"A preset's title has 1 to {MaxTitleLength} characters.");
            }
        }

        /// <summary>
        /// The stored layouts with the row's id, title and machine.
        /// </summary>
        private static IEnumerable<PresetViewModel> Load(string sql, object parameters)
        {
            // ToList runs the query and the mapping before the method returns, so callers get a
            // finished list.
            return Query(c => c.Query(sql, parameters)).Select(row =>
            {
                // Content was written from a CreatePresetViewModel but is read back as a
                // PresetViewModel. The three column values below replace whatever the JSON holds
                // for those fields.
                var preset = JsonConvert.DeserializeObject<PresetViewModel>((string)row.Content);
                preset.Id = (int)row.Id;
                preset.Title = row.Title;
                preset.PhysicalAddress = row.PhysicalAddress;
                return preset;
            }).ToList();
        }
    }
}
