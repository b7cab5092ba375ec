/*
 * Tests the miner action service against two in-memory fakes, one for the settings store and one
 * for the bridge to the miners. The service reads the shared AsicTesterSettings object through the
 * settings fake and sends commands through the bridge fake. It writes connection state, curtail
 * limits and errors back through the settings fake. Each test therefore asserts both on the
 * returned result and on what the fakes recorded, and an empty command list on the bridge fake
 * shows that a command was refused before any call.
 */
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Services;

namespace AlveTia.Tests.Infrastructure;

public class AsicMinerActionServiceTests
{
    private readonly FakeSettingsService _settings = new();
    private readonly FakeBridgeClient _bridge = new();
    private readonly AsicMinerActionService _service;

    public AsicMinerActionServiceTests()
    {
        // One known miner, marked Missing, with pause, power limit and throttle enabled; restart
        // is not enabled here, and the VNish test turns it on.
        _settings.Settings.FleetMiners.Add(new AsicFleetMinerState
        {
            IpAddress = "10.0.0.5",
            ConnectionState = AsicMinerConnectionState.Missing,
            SupportsPause = true,
            SupportsSetPowerLimit = true,
            SupportsThrottle = true,
        });
        _service = new AsicMinerActionService(_settings, _bridge);
    }

    [Fact]
    public async Task ExecuteCommand_SetsThePowerLimitAndStoresItForCurtailment()
    {
        // The address is padded and the command is upper case; the bridge receives the trimmed
        // address and the lower-case command name.
        var result = await _service.ExecuteCommandAsync(" 10.0.0.5 ", new AsicMinerActionRequest { Command = "SET_POWER_LIMIT", PowerLimitWatts = 3000 });

        Assert.True(result.Success, result.Message);
        Assert.Equal(("10.0.0.5", "set_power_limit", 3000d), Assert.Single(_bridge.Commands));
        var miner = Assert.Single(_settings.Settings.FleetMiners);
        // A successful call marks the miner Online, keeps 3000 W as its curtail limit and adds a
        // miner selection with the same limit, all with a single save.
        Assert.Equal(3000, miner.CurtailPowerLimitWatts);
        Assert.Equal(AsicMinerConnectionState.Online, miner.ConnectionState);
        Assert.Equal(3000, Assert.Single(_settings.Settings.MinerSelections).CurtailPowerLimitWatts);
        Assert.Equal(1, _settings.SaveCount);
    }

    [Fact]
    public async Task ExecuteBulk_RunsEachDistinctMinerAndCountsTheFailures()
    {
        var result = await _service.ExecuteBulkAsync(new AsicMinerBulkActionRequest
        {
            Command = "pause",
            IpAddresses = ["10.0.0.5", "10.0.0.9", "10.0.0.5", " "],
        });

        Assert.Equal(2, result.RequestedCount);
        Assert.Equal(1, result.SuccessCount);
        Assert.Equal(1, result.FailureCount);
        // The message uses the display name of the command and both counts.
        Assert.Equal("Pause completed for 1 miner(s); 1 failed.", result.Message);
        Assert.Equal("ASIC-NET-001", result.Results.Single(item => item.Target == "10.0.0.9").ErrorCode);
    }

    /// <summary>
    /// Each case fails a different check before any call: stop is not supported on this miner, 19
    /// is one below the 20 to 100 throttle range, and fly is not a known command.
    /// </summary>
    [Theory]
    [InlineData("stop", null, "VNish command is not supported by this firmware/build.")]
    [InlineData("set_throttle", 19, "Set Throttle requires a percent from 20 to 100.")]
    [InlineData("fly", null, "ASIC command is not available in this build.")]
    public async Task ExecuteCommand_RefusesWithoutCallingTheMiner(string command, int? throttle, string message)
    {
        var result = await _service.ExecuteCommandAsync("10.0.0.5", new AsicMinerActionRequest { Command = command, ThrottlePercent = throttle });

        Assert.False(result.Success);
        Assert.Equal("ASIC-CMD-001", result.ErrorCode);
        Assert.Equal(message, result.Message);
        Assert.Empty(_bridge.Commands);
    }

    [Fact]
    public async Task ExecuteCommand_SendsRestartThroughVnishOnVnishFirmware()
    {
        // Marking the miner as VNish firmware with restart support sends restart through the VNish
        // call instead of the generic command call.
        var miner = _settings.Settings.FleetMiners[0];
        miner.FirmwareFamily = "VNish";
        miner.SupportsRestart = true;

        var result = await _service.ExecuteCommandAsync("10.0.0.5", new AsicMinerActionRequest { Command = "restart" });

        Assert.True(result.Success);
        Assert.Equal("restart", Assert.Single(_bridge.VnishCommands));
        Assert.Empty(_bridge.Commands);
    }

    [Fact]
    public async Task RefreshMiner_RecordsTheBridgeErrorWhenTheMinerDoesNotAnswer()
    {
        // The bridge fake now returns a snapshot that holds only an error, as an unreachable miner
        // would.
        _bridge.Answers = false;

        var result = await _service.RefreshMinerAsync("10.0.0.5");

        Assert.False(result.Success);
        Assert.Equal("ASIC-NET-001", result.ErrorCode);
        // The service passes the bridge's error code back and stores the same error through the
        // settings service.
        Assert.Equal("No route to host", Assert.Single(_settings.Errors).Message);
    }

    /// <summary>
    /// Hands out one settings object by reference, so changes the service makes are visible to the
    /// test without a reload; saving only counts the call and raises SettingsChanged.
    /// </summary>
    private sealed class FakeSettingsService : IAsicTesterSettingsService
    {
        public AsicTesterSettings Settings { get; } = new();
        public List<AsicOperationError> Errors { get; } = [];
        public int SaveCount { get; private set; }

        public event EventHandler? SettingsChanged;

        public Task<AsicTesterSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Settings);

        public Task SaveAsync(AsicTesterSettings settings, CancellationToken cancellationToken = default)
        {
            SaveCount++;
            SettingsChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task AddRecentErrorAsync(AsicOperationError operationError, CancellationToken cancellationToken = default)
        {
            Errors.Add(operationError);
            return Task.CompletedTask;
        }

        /// <summary>
        /// No credential profiles exist, so every resolve returns null and the bridge is called
        /// without credentials.
        /// </summary>
        public AsicCredential? ResolveCredential(AsicTesterSettings settings, string? credentialProfileId) => null;

        public string? ResolveCredentialProfileIdForMiner(AsicTesterSettings settings, string? ipAddress, string? minerCredentialProfileId = null) => null;

        public AsicCredential? ResolveCredentialForMiner(AsicTesterSettings settings, string? ipAddress, string? minerCredentialProfileId = null) => null;
    }

    /// <summary>
    /// Records each command instead of reaching a miner; Answers switches snapshots between a
    /// freshly seen miner and a no-route error.
    /// </summary>
    private sealed class FakeBridgeClient : IAsicBridgeClient
    {
        public bool Answers { get; set; } = true;
        public List<(string Ip, string Command, double? PowerLimit)> Commands { get; } = [];
        public List<string> VnishCommands { get; } = [];

        public Task<AsicSnapshotResult> GetSnapshotAsync(string ipAddress, int timeoutMs, AsicCredential? credential = null, CancellationToken cancellationToken = default)
            => Task.FromResult(Answers
                ? new AsicSnapshotResult { Miner = new AsicMinerSnapshot { IpAddress = ipAddress, LastSeenUtc = DateTime.UtcNow } }
                : new AsicSnapshotResult { Errors = [new AsicOperationError { Code = "ASIC-NET-001", Message = "No route to host" }] });

        public Task<AsicCommandResult> ExecuteCommandAsync(string ipAddress, string command, int timeoutMs, AsicCredential? credential = null, double? powerLimitWatts = null, CancellationToken cancellationToken = default)
        {
            Commands.Add((ipAddress, command, powerLimitWatts));
            return Task.FromResult(new AsicCommandResult { Success = true });
        }

        public Task<AsicCommandResult> ExecuteVnishCommandAsync(string ipAddress, AsicMinerActionRequest request, int timeoutMs, AsicCredential? credential = null, CancellationToken cancellationToken = default)
        {
            VnishCommands.Add(request.Command);
            return Task.FromResult(new AsicCommandResult { Success = true });
        }

        /// <summary>
        /// Pool and scan calls are outside these tests and throw if the service ever makes them.
        /// </summary>
        public Task<AsicCommandResult> SetPoolsConfigAsync(string ipAddress, int timeoutMs, IReadOnlyList<AsicMinerPoolGroupConfig> poolGroups, AsicCredential? credential = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<AsicScanResult> ScanAsync(IReadOnlyCollection<AsicScanRange> ranges, int timeoutMs, int maxHosts, AsicCredential? credential = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<AsicScanResult> ScanWithProgressAsync(IReadOnlyCollection<AsicScanRange> ranges, int timeoutMs, int maxHosts, IProgress<AsicScanProgress> progress, AsicCredential? credential = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }
}
