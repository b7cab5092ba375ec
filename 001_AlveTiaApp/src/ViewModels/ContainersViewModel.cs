/*
 * Keeps a list of containers with live power, load and headroom figures, and adds, edits and
 * removes containers in the database. LoadContainersAsync reads the containers and their devices
 * through a short-lived scope. It rebuilds both the list and a device-to-container map. A
 * one-second dispatcher timer then uses that map in UpdateLiveValues to add up the state service's
 * readings per container. The commands open modal dialogs, save through a new scope and then
 * update the list in place. Removing a container broadcasts DevicesChangedMessage, which this
 * class also handles by reloading everything.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Threading;
using AlveTia.App.Messages;
using AlveTia.App.Views;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.App.ViewModels;

public partial class ContainersViewModel : ObservableObject
{
    private readonly IDeviceStateService _stateService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DispatcherTimer _timer;

    public ObservableCollection<ContainerSummaryViewModel> Containers { get; } = new();

    [ObservableProperty]
    private ContainerSummaryViewModel? _selectedContainer;

    /// <summary>
    /// Maps a device Id to the Id of its container. Devices without a container never appear here,
    /// so their readings are ignored. Only LoadContainersAsync rebuilds this map.
    /// </summary>
    private Dictionary<int, int> _deviceToContainerMap = new();

    public ContainersViewModel(IDeviceStateService stateService, IServiceScopeFactory scopeFactory)
    {
        _stateService = stateService;
        _scopeFactory = scopeFactory;

        // A device change may move devices between containers, so the whole list and the map are
        // reloaded rather than patched.
        WeakReferenceMessenger.Default.Register<DevicesChangedMessage>(this, (r, m) => 
        {
            // Re-load containers and their device counts
            _ = LoadContainersAsync();
        });

        // DispatcherTimer ticks on the UI thread, so UpdateLiveValues can change the bound
        // collection and its rows directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (s, e) => UpdateLiveValues();

        // The load starts without being awaited, so construction returns at once. Ticks that run
        // before the query completes find no containers to update.
        _ = LoadContainersAsync();
        _timer.Start();
    }

    [RelayCommand]
    private async Task AddContainer()
    {
        var dialog = new AddContainerDialog { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.ContainerName))
        {
            var name = dialog.ContainerName;
            var amps = dialog.BreakerAmps;

            // Each command gets its own scope, so every save uses a short-lived DbContext.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
            var dbContainer = new Container { Name = name, BreakerAmps = amps };
            db.Containers.Add(dbContainer);
            await db.SaveChangesAsync();

            // Id is read after SaveChangesAsync because EF Core fills in the store-generated key
            // during the save. A new container owns no devices, so the device map needs no update.
            Containers.Add(new ContainerSummaryViewModel
            {
                Id = dbContainer.Id,
                Name = dbContainer.Name,
                BreakerAmps = dbContainer.BreakerAmps,
                TotalDevices = 0
            });

            WeakReferenceMessenger.Default.Send(new ContainersChangedMessage("ContainerAdded"));
        }
    }

    [RelayCommand]
    private async Task EditContainer()
    {
        if (SelectedContainer == null) return;

        var dialog = new AddContainerDialog
        {
            Owner = System.Windows.Application.Current.MainWindow,
            Title = "Edit Container",
            ContainerName = SelectedContainer.Name,
            BreakerAmps = SelectedContainer.BreakerAmps
        };

        if (dialog.ShowDialog() == true)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
            // The container is loaded as a tracked entity, so setting its fields and saving issues
            // an update.
            var container = await db.Containers.FindAsync(SelectedContainer.Id);
            if (container != null)
            {
                container.Name = dialog.ContainerName;
                container.BreakerAmps = dialog.BreakerAmps;
                await db.SaveChangesAsync();
                
                SelectedContainer.Name = container.Name;
                SelectedContainer.BreakerAmps = container.BreakerAmps;
                // Headroom is recomputed at once with the new breaker rating instead of waiting
                // for the next tick.
                UpdateLiveValues(); // Recalculate headroom
            }
        }
    }

    [RelayCommand]
    private async Task RemoveContainer()
    {
        if (SelectedContainer == null) return;

        var confirm = new DeleteGenericDialog("Confirm Delete", $"Are you sure you want to delete container '{SelectedContainer.Name}'?\n\nDevices in this container will become unassigned.", "Yes, Delete")
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (confirm.ShowDialog() != true || confirm.Result != MessageBoxResult.Yes) return;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // Devices are included so they are tracked, and their ContainerId changes are saved
        // together with the delete.
        var container = await db.Containers.Include(c => c.Devices).FirstOrDefaultAsync(c => c.Id == SelectedContainer.Id);
        if (container != null)
        {
            // Unassign devices
            foreach (var device in container.Devices)
            {
                // Clearing the foreign key first keeps the device rows, so they survive the delete
                // as unassigned devices.
                device.ContainerId = null;
            }

            db.Containers.Remove(container);
            await db.SaveChangesAsync();
        }

        // The row is dropped from the list even when the database no longer held the container.
        Containers.Remove(SelectedContainer);
        SelectedContainer = null;
        
        // This view model receives this message too, so it reloads and rebuilds the device map
        // without the deleted container.
        WeakReferenceMessenger.Default.Send(new DevicesChangedMessage("ContainerDeleted"));
    }

    private async Task LoadContainersAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var containers = await db.Containers.Include(c => c.Devices).ToListAsync();

        // The collection and the map are rebuilt inside one dispatcher call. A timer tick, which
        // also runs on the UI thread, therefore never sees them half rebuilt.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Containers.Clear();
            _deviceToContainerMap.Clear();
            foreach (var c in containers)
            {
                Containers.Add(new ContainerSummaryViewModel
                {
                    Id = c.Id,
                    Name = c.Name,
                    BreakerAmps = c.BreakerAmps,
                    TotalDevices = c.Devices.Count
                });

                foreach (var device in c.Devices)
                {
                    _deviceToContainerMap[device.Id] = c.Id;
                }
            }
        });
    }

    private void UpdateLiveValues()
    {
        // The readings are read once, so every sum in this tick uses the same set.
        var allReadings = _stateService.GetAllReadings().ToList();
        
        var nextPowerMap = new Dictionary<int, double>();
        var nextLoadAmpsMap = new Dictionary<int, double>();
        var nextOnlineMap = new Dictionary<int, int>();
        var nextOfflineMap = new Dictionary<int, int>();

        foreach (var c in Containers)
        {
            // Every listed container starts at zero, so containers without readings still have
            // their figures reset.
            if (!nextPowerMap.ContainsKey(c.Id))
            {
                nextPowerMap[c.Id] = 0;
                nextLoadAmpsMap[c.Id] = 0;
                nextOnlineMap[c.Id] = 0;
                nextOfflineMap[c.Id] = 0;
            }
        }

        foreach (var r in allReadings)
        {
            // Readings are skipped for unmapped devices and for containers that are no longer in
            // the list.
            if (_deviceToContainerMap.TryGetValue(r.DeviceId, out var containerId) && nextPowerMap.ContainsKey(containerId))
            {
                nextPowerMap[containerId] += r.WattsTotal;
                
                // When no positive current is reported, watts over 120 is used instead; for
                // example, 1200 W gives 10 A.
                double deviceAmps = r.AmpsTotal > 0 ? r.AmpsTotal : (r.WattsTotal / 120.0);
                nextLoadAmpsMap[containerId] += deviceAmps;

                if (r.IsOnline) nextOnlineMap[containerId]++;
                else nextOfflineMap[containerId]++;
            }
        }

        foreach (var c in Containers)
        {
            if (nextPowerMap.TryGetValue(c.Id, out var power))
            {
                c.RawPower = power;
                c.FormattedPower = UnitHelper.FormatPower(power);
                
                if (nextLoadAmpsMap.TryGetValue(c.Id, out var amps))
                {
                    c.LoadAmps = amps;
                }
                else
                {
                    c.LoadAmps = 0;
                }

                if (c.BreakerAmps > 0)
                {
                    // Load is taken as a percentage of the breaker rating. For example, 16 A on a
                    // 20 A breaker gives 80, which is Yellow; anything above 85 is Red.
                    c.HeadroomPercent = (c.LoadAmps / c.BreakerAmps) * 100.0;
                    if (c.HeadroomPercent > 85)
                        c.HeadroomStatus = "Red";
                    else if (c.HeadroomPercent >= 75)
                        c.HeadroomStatus = "Yellow";
                    else
                        c.HeadroomStatus = "Green";
                }
                else
                {
                    // A rating of zero or less cannot be used as a divisor, so such containers
                    // show 0 and Green.
                    c.HeadroomPercent = 0;
                    c.HeadroomStatus = "Green";
                }
            }

            // The counts come from readings, so a device that has no reading counts as neither
            // online nor offline.
            if (nextOnlineMap.TryGetValue(c.Id, out var online)) c.OnlineCount = online;
            if (nextOfflineMap.TryGetValue(c.Id, out var offline)) c.OfflineCount = offline;
        }
    }
}

public partial class ContainerSummaryViewModel : ObservableObject
{
    /// <summary>
    /// Id, Name and TotalDevices are plain properties without change notification; the toolkit
    /// generates notifying properties from the fields below.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int TotalDevices { get; set; }
    
    [ObservableProperty]
    private int _onlineCount;
    
    [ObservableProperty]
    private int _offlineCount;

    /// <summary>
    /// RawPower holds the summed watts and FormattedPower holds the same total as display text.
    /// </summary>
    [ObservableProperty]
    private double _rawPower;

    [ObservableProperty]
    private string _formattedPower = "0 W";

    [ObservableProperty]
    private double _breakerAmps;

    [ObservableProperty]
    private double _loadAmps;

    [ObservableProperty]
    private double _headroomPercent;

    /// <summary>
    /// UpdateLiveValues sets this to Green, Yellow or Red from HeadroomPercent.
    /// </summary>
    [ObservableProperty]
    private string _headroomStatus = "Green";
}
