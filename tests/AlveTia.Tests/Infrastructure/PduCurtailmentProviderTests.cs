/*
 * Checks that PduCurtailmentProvider curtails and restores PDU outlets through an IDeviceDriver.
 * FakePduDriver is the only registered driver, supports only SnmpPdu devices and records each
 * outlet call. Curtailment must switch off the PDU's non-essential outlet, and restore must switch
 * it back on while reporting progress. The meter has an outlet config, but no registered driver
 * handles its type, so it must never reach the driver.
 */
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTia.Tests.Infrastructure;

public class PduCurtailmentProviderTests : IDisposable
{
    private readonly FakePduDriver _driver = new();
    private readonly TestDatabase _database;

    public PduCurtailmentProviderTests()
    {
        // Registers the recording driver in the database's services, so the provider resolves it.
        _database = new TestDatabase(services => services.AddSingleton<IDeviceDriver>(_driver));
        // Outlet 1 of the PDU is essential and must stay on; the meter's outlet belongs to a
        // device type the driver does not support.
        _database.Seed(
            new Device { Id = 1, Name = "PDU 1", DeviceType = DeviceType.SnmpPdu },
            new Device { Id = 2, Name = "Meter", DeviceType = DeviceType.ModbusMeter },
            new PduOutletConfig { DeviceId = 1, OutletIndex = 1, IsEssential = true },
            new PduOutletConfig { DeviceId = 1, OutletIndex = 2 },
            new PduOutletConfig { DeviceId = 2, OutletIndex = 1 });
    }

    public void Dispose() => _database.Dispose();

    [Fact]
    public async Task CurtailThenRestore_SwitchesOnlyNonEssentialOutletsOfDevicesWithADriver()
    {
        var provider = _database.Get<PduCurtailmentProvider>();

        var curtail = await provider.CurtailAsync();

        // Only outlet 2 is switched off; neither the essential outlet nor the meter's outlet is
        // sent to the driver.
        Assert.Equal(new[] { (2, PduControlAction.Off) }, _driver.Calls);
        // Two outlets are counted, while one is requested and succeeds.
        Assert.Equal((2, 1, 1), (curtail.TotalCount, curtail.RequestedCount, curtail.SuccessCount));

        var steps = new List<RestoreStatus>();
        // Collects each reported progress status in order.
        var restore = await provider.RestoreAsync(new SynchronousProgress<RestoreProgress>(step => steps.Add(step.Status)));

        // Restore adds exactly one call, switching outlet 2 back on.
        Assert.Equal(new[] { (2, PduControlAction.Off), (2, PduControlAction.On) }, _driver.Calls);
        // One outlet is restored and one is skipped; the statuses run from InProgress to
        // Completed, and the result shows the run has finished.
        Assert.Equal((1, 1), (restore.SuccessCount, restore.SkippedCount));
        Assert.Equal(new[] { RestoreStatus.InProgress, RestoreStatus.Completed }, steps);
        Assert.False(restore.IsRunning);
    }

    private sealed class FakePduDriver : IDeviceDriver
    {
        /// <summary>
        /// Every driver call in order, as outlet index and action.
        /// </summary>
        public List<(int Outlet, PduControlAction Action)> Calls { get; } = [];

        public DeviceType SupportedType => DeviceType.SnmpPdu;

        /// <summary>
        /// Always reports success, so the counts depend only on which outlets were requested.
        /// </summary>
        public Task<bool> ControlOutletAsync(Device device, int outletIndex, PduControlAction action)
        {
            Calls.Add((outletIndex, action));
            return Task.FromResult(true);
        }

        /// <summary>
        /// Members the provider is not meant to use throw, which fails the test if they are called.
        /// </summary>
        public Task<bool> ConnectAsync(Device device) => throw new NotSupportedException();

        public Task<Sample5s> ReadPowerAsync(Device device) => throw new NotSupportedException();

        public Task<string> GetFirmwareVersionAsync(Device device) => throw new NotSupportedException();

        public Task<List<PduOutlet>> GetOutletsAsync(Device device) => throw new NotSupportedException();
    }
}
