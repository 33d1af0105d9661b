/*
 * Tests the module agent adapter against an in-process Module Manager Service that each test
 * starts afresh, with two modules and two SCIO lines. Each test drives module 7's adapter as a
 * module's program would, then checks the outcome in two places: the service's record of the
 * module, and the ordered strings that the adapter's event handlers recorded. The constructor
 * starts the service before it creates the adapter, and it subscribes the recorder to every
 * adapter event. Dispose disposes the adapter before it stops the service. Most jobs need Claim to
 * succeed first, and the error-path tests expect calls made before it to be refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Brimeto.Empower.Common;
using Brimeto.Empower.ModuleManagerService;
using Xunit;

// Every test uses the one fixed service address, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimeto.Empower.Agent.Tests
{
    /// <summary>
    /// Each test starts the Module Manager Service stand-in with modules 7 (bay 3) and 8 (bay 4) and
    /// works through an adapter for module 7, as a module's program would.
    /// </summary>
    public class AgentAdapterTests : IDisposable
    {
        /// <summary>
        /// The two tokens must differ, so that EventsForAnotherModule_AreNotRaised can drive module
        /// 8 and expect nothing in module 7's events.
        /// </summary>
        private const int Token = 7;
        private const int OtherToken = 8;
        /// <summary>
        /// Both lines use channel 1, so they compete for it:
        /// RegisterScioConfiguration_WhenRefused_ReturnsNull expects Timing to be refused while
        /// Wake holds the channel, and ScioHostPin_IsAcquiredDrivenAndReleased expects Timing to
        /// register once Wake's pin is disposed.
        /// </summary>
        private static readonly ScioConfiguration WakeLine = new ScioConfiguration(1, "Wake", "Interrupt", ScioPinType.Input, "Driver", ScioPinType.Output, 3);
        private static readonly ScioConfiguration TimingLine = new ScioConfiguration(1, "Timing", "Listener", ScioPinType.Input, "Source", ScioPinType.PPS, 3);

        /// <summary>
        /// Each module gets its own temporary file, so ClaimModule_ReportsTokenAndFileErrors can
        /// claim module 7 with module 8's file and expect Unauthorized.
        /// </summary>
        private readonly string VerificationFile = Path.GetTempFileName();
        private readonly string OtherVerificationFile = Path.GetTempFileName();
        private readonly ModuleManagerService.ModuleManagerService Service;
        private readonly AgentAdapter Adapter;
        private readonly List<string> Events = new List<string>();

        public AgentAdapterTests()
        {
            Service = new ModuleManagerService.ModuleManagerService(
                new[] { new ServiceModule(Token, 3, VerificationFile), new ServiceModule(OtherToken, 4, OtherVerificationFile) },
                new[] { WakeLine, TimingLine });
            Service.Start();
            Adapter = new AgentAdapter(Token);
            // The recorded strings are compared exactly in the assertions, so any change to these
            // formats must also change the expected arrays.
            Adapter.PoweringOff += (sender, e) => Record("PoweringOff");
            Adapter.PoweredOn += (sender, e) => Record("PoweredOn");
            Adapter.StateChanging += (sender, e) => Record($"StateChanging {e.CurrentState} {e.PendingState}");
            Adapter.StateChanged += (sender, e) => Record($"StateChanged {e.PreviousState} {e.CurrentState}");
            Adapter.ModuleDetached += (sender, e) => Record("ModuleDetached");
            Adapter.ScioConfigurationRegistered += (sender, e) => Record($"Registered {e.Configuration.Channel} {e.Configuration.ScenarioName}");
            Adapter.ScioConfigurationDeregistered += (sender, e) => Record($"Deregistered {e.Configuration.Channel} {e.Configuration.ScenarioName}");
            Adapter.ScioStateChanged += (sender, e) => Record($"ScioStateChanged {e.Channel} {e.Level}");
        }

        public void Dispose()
        {
            Adapter.Dispose();
            // Stop must tolerate a second call, because WithoutTheService_CallsReportItUnavailable
            // has already stopped the service; Adapter.Dispose must likewise tolerate a repeat,
            // because Dispose_ReturnsAtOnceAndEndsTheAdapter disposes the adapter first.
            Service.Stop();
            File.Delete(VerificationFile);
            File.Delete(OtherVerificationFile);
        }

        private void Record(string name)
        {
            lock (Events)
            {
                Events.Add(name);
            }
        }

        /// <summary>
        /// Asks the service for module 7 on each read, so every assertion sees the state after the
        /// calls that came before it.
        /// </summary>
        private ServiceModule Kept { get { return Service.GetModule(Token); } }

        private void Claim()
        {
            Assert.Equal(ModErrorCode.Success, Adapter.ClaimModule(VerificationFile));
        }

        #region Jobs

        [Fact]
        public void ClaimModule_ClaimsAndExchangesApiLevels()
        {
            Claim();

            Assert.True(Kept.Claimed);
            // The levels are exchanged in both directions: the adapter learns the service's level,
            // and the service stores the adapter's.
            Assert.Equal(ModuleManagerService.ModuleManagerService.ApiLevel, Adapter.RemoteAgentAdapterApiLevel);
            Assert.Equal(AgentAdapter.AgentAdapterApiLevel, Kept.ApiLevel);
        }

        [Fact]
        public void Release_AtPowerOff_PowersTheBayOff()
        {
            Claim();
            // This handler is added after the recorder, so "PoweringOff" is recorded first, and
            // the release made inside the event is what produces the power-off state events
            // expected below.
            Adapter.PoweringOff += (sender, e) => Adapter.Release();

            Service.ReleasePowerHookSwitch(Token);

            Assert.False(Kept.Claimed);
            Assert.Equal(new[] { "PoweringOff", "StateChanging PoweredOn PoweredOff", "StateChanged PoweredOn PoweredOff" }, Events);
        }

        [Fact]
        public void VbusOnSuspendAndAirplaneMode_ReachTheService()
        {
            Claim();

            Adapter.SetVbusOnSuspend(true);
            Adapter.SetAirplaneModeSupport(true, "Radio");

            Assert.True(Kept.VbusOnSuspend);
            Assert.True(Kept.AirplaneModeSupport);
            Assert.Equal("Radio", Kept.RadioManagerName);
        }

        [Fact]
        public void ModuleStatusAndBayIndex_ComeFromTheService()
        {
            // Status and bay index are read without a claim, and for the unknown token 99 both
            // return false rather than throwing.
            Assert.True(Adapter.GetModuleStatus(out IModuleStatus status));
            Assert.Equal(3u, status.ModuleBayIndex);
            Assert.True(Adapter.GetModuleBayIndex(out uint bay));
            Assert.Equal(3u, bay);
            using (AgentAdapter unknown = new AgentAdapter(99))
            {
                Assert.False(unknown.GetModuleBayIndex(out uint noBay));
                Assert.False(unknown.GetModuleStatus(out IModuleStatus noStatus));
            }
        }

        [Fact]
        public void AgentEnableAndUnrecoverableError_ReachTheService()
        {
            Claim();

            Adapter.NotifyAgentEnable(true);
            Adapter.NotifyUnrecoverableError(ModuleStatus.ErrorCode.OverTemperature, "too hot");

            Assert.True(Kept.AgentEnabled);
            Assert.Equal(ModuleStatus.ErrorCode.OverTemperature, Kept.LastErrorCode);
            Assert.Equal("too hot", Kept.LastErrorMessage);
        }

        [Fact]
        public void Properties_AreSetThenCleared()
        {
            Claim();

            Adapter.SetProperties(new Dictionary<string, string> { { "Firmware", "1.2" } });
            Assert.Equal("1.2", Kept.Properties["Firmware"]);
            Adapter.ClearProperties();
            Assert.Empty(Kept.Properties);
        }

        [Fact]
        public void ScioHostPin_IsAcquiredDrivenAndReleased()
        {
            // Lists both channel-1 lines in the order they were given to the service.
            Assert.Equal(new[] { "Wake", "Timing" }, Adapter.GetScioConfigurations(1).ConvertAll(config => config.ScenarioName));

            using (ScioHostPin pin = Adapter.RegisterScioConfiguration(WakeLine))
            {
                Assert.Equal(1, pin.Channel);
                pin.SetModeOutput(false);
                pin.SetOutputLevel(true);
                pin.SetPpsEnable(true);
                Assert.True(pin.GetLevel(out bool high));
                Assert.True(high);
                pin.SetModeInput("Wake", true, false, false);
                // Two levels are driven, but the expected events hold only one ScioStateChanged,
                // the one with level True.
                Service.DriveHostLevel(1, false);
                Service.DriveHostLevel(1, true);
                pin.SetModeTristate();
                pin.ScioMaintainConfigWhenOff(true);
            }

            Assert.Equal(new[] { "Registered 1 Wake", "ScioStateChanged 1 True", "Deregistered 1 Wake" }, Events);
            // Disposing the pin deregisters Wake, which frees channel 1 for Timing.
            Assert.NotNull(Adapter.RegisterScioConfiguration(TimingLine));
        }

        [Fact]
        public void PowerOnAndDetach_RaiseTheirEvents()
        {
            Claim();
            Adapter.Release();
            // The claim and release events are cleared, so only the events raised by the power-on
            // and the detach are compared.
            Events.Clear();

            Service.PowerOn(Token);
            Service.DetachModule(Token);

            // PoweredOn comes after the state events here, while PoweringOff in
            // Release_AtPowerOff_PowersTheBayOff comes before them.
            Assert.Equal(new[] { "StateChanging PoweredOff PoweredOn", "StateChanged PoweredOff PoweredOn", "PoweredOn", "ModuleDetached" }, Events);
        }

        [Fact]
        public void Dispose_ReturnsAtOnceAndEndsTheAdapter()
        {
            Claim();
            Stopwatch watch = Stopwatch.StartNew();

            Adapter.Dispose();

            // Dispose must not wait for the open session to time out; two seconds is the bound.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
            Assert.Equal("Module Agent already disposed", Assert.Throws<ModuleManagerException>(() => Adapter.SetVbusOnSuspend(true)).Message);
        }

        #endregion

        #region Error paths

        [Fact]
        public void ClaimModule_ReportsTokenAndFileErrors()
        {
            using (AgentAdapter unknown = new AgentAdapter(99))
            {
                Assert.Equal(ModErrorCode.InvalidToken, unknown.ClaimModule(VerificationFile));
            }
            Assert.Equal(ModErrorCode.Unauthorized, Adapter.ClaimModule(OtherVerificationFile));
            // None of the three failed claims may leave the module claimed.
            Assert.Equal(ModErrorCode.FileNotFound, Adapter.ClaimModule(VerificationFile + ".missing"));
            Assert.False(Kept.Claimed);
        }

        [Fact]
        public void CallsBeforeTheClaim_AreRefused()
        {
            Action[] calls =
            {
                () => Adapter.NotifyAgentEnable(true),
                () => Adapter.NotifyUnrecoverableError(ModuleStatus.ErrorCode.HardwareFailure, "failed"),
                () => Adapter.SetProperties(new Dictionary<string, string> { { "Firmware", "1.2" } }),
                () => Adapter.ClearProperties()
            };
            foreach (Action call in calls)
            {
                // Each call is refused with the same message, and no claim is made between them.
                Assert.Equal("Module must be claimed before this method is accessible", Assert.Throws<ModuleManagerException>(call).Message);
            }
        }

        [Fact]
        public void SetProperties_WithAnEmptyDictionary_ThrowsArgumentException()
        {
            Claim();

            Assert.Throws<ArgumentException>(() => Adapter.SetProperties(new Dictionary<string, string>()));
        }

        [Fact]
        public void WithoutTheService_CallsReportItUnavailable()
        {
            Claim();
            Service.Stop();

            // The connection that was open before Stop is gone, so the call fails with this
            // message.
            Assert.Equal("Module Manager Service is unavailable", Assert.Throws<ModuleManagerException>(() => Adapter.SetVbusOnSuspend(true)).Message);
            Stopwatch watch = Stopwatch.StartNew();
            using (AgentAdapter late = new AgentAdapter(Token))
            {
                // A new adapter's claim fails just as quickly, and the elapsed time below covers
                // this connect attempt.
                Assert.Equal("Module Manager Service is unavailable", Assert.Throws<ModuleManagerException>(() => late.ClaimModule(VerificationFile)).Message);
            }
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
        }

        [Fact]
        public void RegisterScioConfiguration_WhenRefused_ReturnsNull()
        {
            // Channel 2 is not among the service's lines, so registration gives null rather than
            // throwing.
            ScioConfiguration unsupported = new ScioConfiguration(2, "Wake", "Interrupt", ScioPinType.Input, "Driver", ScioPinType.Output, 3);
            Assert.Null(Adapter.RegisterScioConfiguration(unsupported));
            Assert.NotNull(Adapter.RegisterScioConfiguration(WakeLine));
            Assert.Null(Adapter.RegisterScioConfiguration(TimingLine));
        }

        [Fact]
        public void ScioHostPin_RefusedOperations_ReportTheirFailure()
        {
            // No claim is needed to register a SCIO configuration.
            ScioHostPin pin = Adapter.RegisterScioConfiguration(WakeLine);
            pin.SetModeInput("Wake", true, true, false);
            // With the pin in input mode, the service refuses both enabling PPS and setting an
            // output level.
            Assert.Equal("Module Manager failed to enable PPS to True", Assert.Throws<ModuleManagerException>(() => pin.SetPpsEnable(true)).Message);
            Assert.Equal("Module Manager failed to set output level", Assert.Throws<ModuleManagerException>(() => pin.SetOutputLevel(true)).Message);
            pin.Dispose();

            // After the pin is disposed, every mode call throws and GetLevel returns false.
            Assert.Equal("Module Manager failed to configure Input Mode", Assert.Throws<ModuleManagerException>(() => pin.SetModeInput("Wake", true, false, false)).Message);
            Assert.Equal("Module Manager failed to configure Output Mode", Assert.Throws<ModuleManagerException>(() => pin.SetModeOutput(true)).Message);
            Assert.Equal("Module Manager failed to configure Tristate Mode", Assert.Throws<ModuleManagerException>(() => pin.SetModeTristate()).Message);
            Assert.Equal("Module Manager failed to set maintain config when off", Assert.Throws<ModuleManagerException>(() => pin.ScioMaintainConfigWhenOff(true)).Message);
            Assert.False(pin.GetLevel(out bool high));
        }

        [Fact]
        public void EventsForAnotherModule_AreNotRaised()
        {
            Claim();
            using (AgentAdapter other = new AgentAdapter(OtherToken))
            {
                Assert.Equal(ModErrorCode.Success, other.ClaimModule(OtherVerificationFile));
                Service.ReleasePowerHookSwitch(OtherToken);
                Service.PowerOn(OtherToken);
                Service.DetachModule(OtherToken);
            }

            Assert.Empty(Events);
        }

        #endregion
    }
}
