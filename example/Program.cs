using System;
using System.Collections.Generic;
using System.IO;
using Brimeto.Empower.Agent;
using Brimeto.Empower.Common;
using Brimeto.Empower.ModuleManagerService;

namespace Brimeto.Empower.Agent.Example
{
    /// <summary>
    /// Starts the Module Manager Service stand-in with one module and uses the agent library as that
    /// module's program would.
    /// Usage: dotnet run --project example -- &lt;module token&gt; &lt;verification file&gt;
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Given to the module and to both configurations, and the service reports it back, so
        /// GetModuleStatus and GetModuleBayIndex below print bay 2.
        /// </summary>
        private const uint ModuleBayIndex = 2;
        /// <summary>
        /// This path is relative, so it is resolved against the working directory. The service's
        /// ClaimModule compares full paths, so args[1] must name this same existing file, or the
        /// claim fails with FileNotFound or Unauthorized.
        /// </summary>
        private const string ModuleVerificationFile = "example/module7.verification";

        public static int Main(string[] args)
        {
            // Any int is accepted as the token, because the service's only module is created with
            // it. Exit code 2 marks bad usage, 1 a failed claim and 0 a full run.
            if (args.Length != 2 || !int.TryParse(args[0], out int token))
            {
                Console.WriteLine("Usage: dotnet run --project example -- <module token> <verification file>");
                return 2;
            }

            // Both configurations become the service's supported configurations. The service
            // grants a pin only for a configuration that matches one of them field by field, and
            // only while no held pin shares its channel.
            ScioConfiguration wakeLine = new ScioConfiguration(1, "Wake", "Interrupt", ScioPinType.Input, "Driver", ScioPinType.Output, ModuleBayIndex);
            ScioConfiguration ppsLine = new ScioConfiguration(1, "Timing", "Listener", ScioPinType.Input, "Source", ScioPinType.PPS, ModuleBayIndex);
            using ModuleManagerService.ModuleManagerService service = new ModuleManagerService.ModuleManagerService(
                new[] { new ServiceModule(token, ModuleBayIndex, ModuleVerificationFile) }, new[] { wakeLine, ppsLine });
            service.Start();
            Console.WriteLine($"Service stand-in started: module {token} in bay {ModuleBayIndex}, verification file {Path.GetFullPath(ModuleVerificationFile)}");

            AgentAdapter adapter = new AgentAdapter(token);
            adapter.PoweringOff += (sender, e) => Console.WriteLine("  event PoweringOff");
            adapter.PoweredOn += (sender, e) => Console.WriteLine("  event PoweredOn");
            adapter.StateChanging += (sender, e) => Console.WriteLine($"  event StateChanging {e.CurrentState} -> {e.PendingState}");
            adapter.StateChanged += (sender, e) => Console.WriteLine($"  event StateChanged {e.PreviousState} -> {e.CurrentState}");
            adapter.ModuleDetached += (sender, e) => Console.WriteLine("  event ModuleDetached");
            adapter.ScioConfigurationRegistered += (sender, e) => Console.WriteLine($"  event ScioConfigurationRegistered channel {e.Configuration.Channel} {e.Configuration.ScenarioName}");
            adapter.ScioConfigurationDeregistered += (sender, e) => Console.WriteLine($"  event ScioConfigurationDeregistered channel {e.Configuration.Channel} {e.Configuration.ScenarioName}");
            adapter.ScioStateChanged += (sender, e) => Console.WriteLine($"  event ScioStateChanged channel {e.Channel} level {e.Level}");

            // The service answers InvalidToken for an unknown token and checks the file otherwise.
            // It stores the settings below only while the module is claimed.
            ModErrorCode claim = adapter.ClaimModule(args[1]);
            Console.WriteLine($"ClaimModule({args[1]}): {claim}, remote API level {adapter.RemoteAgentAdapterApiLevel}");
            if (claim != ModErrorCode.Success)
            {
                // The service is disposed by its using declaration when Main returns.
                adapter.Dispose();
                return 1;
            }

            Console.WriteLine($"GetModuleStatus: {adapter.GetModuleStatus(out IModuleStatus status)}, bay {status.ModuleBayIndex}");
            Console.WriteLine($"GetModuleBayIndex: {adapter.GetModuleBayIndex(out uint bay)}, bay {bay}");
            adapter.SetVbusOnSuspend(true);
            Console.WriteLine($"SetVbusOnSuspend(true): service keeps {service.GetModule(token).VbusOnSuspend}");
            adapter.SetAirplaneModeSupport(true, "Radio");
            Console.WriteLine($"SetAirplaneModeSupport(true, Radio): service keeps {service.GetModule(token).AirplaneModeSupport}, {service.GetModule(token).RadioManagerName}");
            // string.Join prints each KeyValuePair, giving "[Firmware, 1.2], [Serial, A-0042]".
            adapter.SetProperties(new Dictionary<string, string> { { "Firmware", "1.2" }, { "Serial", "A-0042" } });
            Console.WriteLine($"SetProperties: service keeps {string.Join(", ", service.GetModule(token).Properties)}");
            adapter.ClearProperties();
            Console.WriteLine($"ClearProperties: service keeps {service.GetModule(token).Properties.Count} properties");
            adapter.NotifyAgentEnable(true);
            Console.WriteLine($"NotifyAgentEnable(true): service keeps {service.GetModule(token).AgentEnabled}");
            adapter.NotifyUnrecoverableError(ModuleStatus.ErrorCode.OverTemperature, "sensor at 95 C");
            Console.WriteLine($"NotifyUnrecoverableError: service keeps {service.GetModule(token).LastErrorCode}, {service.GetModule(token).LastErrorMessage}");

            foreach (ScioConfiguration config in adapter.GetScioConfigurations(1))
            {
                Console.WriteLine($"GetScioConfigurations(1): {config.ScenarioName}, host {config.HostRole} {config.HostPinType}, module {config.ModuleRole} {config.ModulePinType}");
            }
            using (ScioHostPin pin = adapter.RegisterScioConfiguration(wakeLine))
            {
                Console.WriteLine($"RegisterScioConfiguration: pin on channel {pin.Channel}");
                // The service refuses SetOutputLevel and SetPpsEnable unless the pin is in output
                // mode, so SetModeOutput comes first. GetLevel then reads the stored level, which
                // is high after SetOutputLevel(true).
                pin.SetModeOutput(false);
                pin.SetOutputLevel(true);
                pin.SetPpsEnable(true);
                Console.WriteLine($"Output, level high, PPS on; GetLevel: {pin.GetLevel(out bool high)}, high {high}");
                pin.SetModeInput("WakeEvent", true, false, false);
                Console.WriteLine("Input with rising edge; host drives channel 1 low then high");
                // If the pin sits on channel 1 and detects only rising edges: its stored level is
                // still high, so driving it low is an undetected falling edge that just sets the
                // level low, and driving it high is then a rising edge, so the service calls back
                // ScioStateChanged.
                service.DriveHostLevel(1, false);
                service.DriveHostLevel(1, true);
                // In tristate the service still updates the pin's level when the host drives it,
                // but it reports edges only in input mode.
                pin.SetModeTristate();
                pin.ScioMaintainConfigWhenOff(true);
                Console.WriteLine("Tristate, maintain config when off; releasing the pin");
            }

            Console.WriteLine("Power hook switch released");
            service.ReleasePowerHookSwitch(token);
            // The service's Release clears Claimed and sets the state to PoweredOff, broadcasting
            // StateChanging and StateChanged, so the next line prints claimed False, state
            // PoweredOff.
            adapter.Release();
            Console.WriteLine($"Release: service keeps claimed {service.GetModule(token).Claimed}, state {service.GetModule(token).State}");
            Console.WriteLine("Power on");
            // PowerOn broadcasts the change back to PoweredOn and then PostPowerOn. DetachModule
            // only broadcasts ModuleDetached and leaves the stored state unchanged.
            service.PowerOn(token);
            Console.WriteLine("Module pulled out");
            service.DetachModule(token);
            adapter.Dispose();
            Console.WriteLine("Dispose: done");
            return 0;
        }
    }
}
