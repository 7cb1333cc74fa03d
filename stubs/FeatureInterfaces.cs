// Stand-in for the host application's optional feature contracts (firmware update facts and
// diagnostics data), which can't be had: only the members that PluginDevice implements.
using System;
using System.Collections.Generic;

namespace FirmwareUpdateFeatureInterface
{
    public interface IFirmwareUpdateFeature
    {
        bool SupportsFirmwareUpdateCheckUrl { get; }
        Uri FirmwareUpdateCheckUrl { get; }
        bool CanStartFirmwareUpdate { get; }
        bool IsInFirmwareUpdateMode { get; }
    }
}

namespace DiagnosticsDataFeatureInterface
{
    public interface IDiagnosticsDataFeature
    {
        List<string> DiagnosticsData { get; }
    }
}
