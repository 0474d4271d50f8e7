/*
 * Covers thresholds from storage to sending. SetThresholds through V1Controller stores them for
 * GetThresholds, and invalid ones are refused with a BadRequestException with nothing stored.
 * ThresholdService compares report fields against the limits, and MainExecService sends a report
 * early when a new violation appears, within the message rate limit set in Program.Config.
 */
using App.Api;
using App.Base;
using App.Services;
using Dornerex.CM.Common.Dto;
using Xunit;

namespace App.Tests;

/// <summary>
/// Thresholds: set, read, checked, and new violations sent at once within the rate limit
/// </summary>
public class ThresholdTests
{
    [Fact]
    public void SetThresholds_StoresThemForGetThresholds()
    {
        Env.Use();

        Assert.Equal(200, Env.Call("SetThresholds", "[{\"Key\":\"EInternalTemp\",\"MaxValue\":30}]").Status);

        var stored = new V1Controller().GetThresholds().Data.Single();
        // The missing MinValue stays null rather than becoming zero.
        Assert.Equal(("EInternalTemp", null, 30m), (stored.Key, stored.MinValue, stored.MaxValue));
    }

    [Theory]
    [InlineData(null, 1, 2, "Key is missing")]
    [InlineData("DSource", 1, 2, "Key [DSource] is not a numeric value of the device data")]
    [InlineData("EFan1Speed", null, null, "MinValue and MaxValue are missing")]
    [InlineData("EFan1Speed", 3, 2, "MinValue [3] is greater than MaxValue [2]")]
    public void SetThresholds_RefusesAThresholdThatCantBeChecked(string key, int? min, int? max, string reason)
    {
        Env.Use();
        var threshold = new ThresholdDto { Key = key, MinValue = min, MaxValue = max };

        // The controller is called directly, so the exception can be caught here instead of being
        // turned into a status by the middleware.
        var error = Assert.Throws<BadRequestException>(() => new V1Controller().SetThresholds(new List<ThresholdDto> { threshold }));

        Assert.StartsWith("Invalid threshold [{", error.Message);
        // The message puts the serialized threshold in brackets, followed by an arrow and the
        // reason.
        Assert.EndsWith($"}}] -> {reason}", error.Message);
        // A refused threshold leaves the store empty.
        Assert.Empty(LocalStoreService.GetThresholds());
    }

    [Fact]
    public void GetThresholdViolations_ReportsValuesOutsideTheLimitsOnly()
    {
        Env.Use();
        ThresholdService.SetThresholds(new List<ThresholdDto>
        {
            new() { Key = "EInternalTemp", MaxValue = 30 },
            new() { Key = "EIntakeTemp", MinValue = 0, MaxValue = 50 },
            new() { Key = "DGammaValue", MinValue = 2.2m },
            new() { Key = "EUptime", MinValue = 10 }
        });

        // EIntakeTemp 24 lies inside 0 to 50 and EUptime is null in this DTO, so neither is
        // reported. EInternalTemp 33.31 is above 30 and DGammaValue 1.8 is below 2.2.
        var violations = new DevController().GetThresholdViolations(new CmAllDataDto { EInternalTemp = 33.31, EIntakeTemp = 24, DGammaValue = 1.8m });

        // Violations come back in the order the thresholds were set, each with its value as a
        // decimal.
        Assert.Equal(new[] { ("EInternalTemp", (decimal?)33.31m), ("DGammaValue", 1.8m) }, violations.Select(i => (i.Threshold.Key, i.Value)));
    }

    [Fact]
    public void NewViolation_IsSentAtOnceAndNotMoreOftenThanTheLimit()
    {
        Env.Use("Ecu 1");
        LocalStoreService.SetCallbackEndpoint("http://127.0.0.1:18151/report");
        // A one-hour send interval keeps regular reports out of the count, so any new phone report
        // comes from a violation, and only one such message is allowed per hour.
        Program.Config.SendIntervalSec = 3600;
        Program.Config.MaxMsgSendCountPerInterval = 1;
        Program.Config.MaxMsgSendIntervalSec = 3600;
        try
        {
            // This iteration runs before any threshold exists, and the report count after it is
            // the baseline.
            MainExecService.ExecLoopIterationAsync().Wait();
            var sent = Env.PhoneReports().Count;
            var threshold = new List<ThresholdDto> { new() { Key = "EInternalTemp", MaxValue = 30 } };

            ThresholdService.SetThresholds(threshold);
            MainExecService.ExecLoopIterationAsync().Wait();
            Assert.Equal(sent + 1, Env.PhoneReports().Count);
            MainExecService.ExecLoopIterationAsync().Wait();
            Assert.Equal(sent + 1, Env.PhoneReports().Count); // still the same violation

            // Clearing the thresholds and setting them again makes the violation new. The one
            // message allowed per hour has already been used, though, so nothing more is sent.
            ThresholdService.SetThresholds(null);
            MainExecService.ExecLoopIterationAsync().Wait();
            ThresholdService.SetThresholds(threshold);
            MainExecService.ExecLoopIterationAsync().Wait();
            Assert.Equal(sent + 1, Env.PhoneReports().Count); // new again, but over the limit
        }
        finally
        {
            // Restored to fixed values rather than saved ones.
            Program.Config.MaxMsgSendCountPerInterval = 5;
            Program.Config.MaxMsgSendIntervalSec = 300;
        }
    }
}
