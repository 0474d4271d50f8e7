/*
 * Checks the report built by one main loop iteration. Each test enables a set of components, reads
 * them through their services and asserts either the fields of the resulting CmAllDataDto or the
 * texts in its Errors list when a component can't be read. In local mode the report goes to the
 * callback endpoint stored through V1Controller, so tests count the reports received there before
 * and after an iteration. Config values a test changes are saved or reset in finally blocks,
 * because Program.Config is shared by all tests.
 */
using App.Api;
using App.Services;
using App.Services.DeviceComp;
using Dornerex.CM.Common.Dto;
using System.Text;
using Xunit;
using static App.Api.Base.ApiBase;

namespace App.Tests;

/// <summary>
/// The periodic report: every configured component read through its service, sent to the phone in local mode
/// </summary>
public class ReportTests
{
    [Fact]
    public void Report_InLocalMode_IsPostedToTheCallbackWithDisplayAndEcuData()
    {
        Env.Use("Display 1", "Ecu 1");
        var v1 = new V1Controller();
        // The callback has to be stored before the loop runs; GetCallback returning the same
        // endpoint shows that it was stored.
        v1.SetCallback(new CallbackDto { Endpoint = "http://127.0.0.1:18151/report" });
        Assert.Equal("http://127.0.0.1:18151/report", ((ApiResult<object>)v1.GetCallback()).Data);
        // Reports pile up across tests, so the count before the iteration serves as the baseline.
        var before = Env.PhoneReports().Count;

        MainExecService.ExecLoopIterationAsync().Wait();

        var reports = Env.PhoneReports();
        Assert.Equal(before + 1, reports.Count);
        // The newest report is the last one; when nothing failed, Errors is null rather than an
        // empty list.
        var report = reports.Last.ToObject<CmAllDataDto>();
        Assert.Null(report.Errors);
        Assert.Equal("kiosk-1", report.IotDeviceId);
        Assert.Equal("FW1.02.3", report.DFirmware);
        Assert.Equal(50, report.DRedColorBalance);
        Assert.NotNull(report.DBrightness);
        Assert.NotNull(report.DGammaValue);
        Assert.Equal(1200, report.EFan1Speed);
        Assert.Equal(33.31, report.EInternalTemp);
        Assert.Equal("CLOSED", report.EEnclosureStatus);
        Assert.Equal("NORMAL", report.ETempProtection);
        Assert.Equal("HEATER OFF", report.EHaterStatus);
        // Uptime keeps growing while the tests run, so only a lower bound is checked.
        Assert.True(report.EUptime >= 240);

        // Sends a raw display command and checks the source reported afterwards. The finally block
        // sends the second command whether or not the assertion passes, so the changed state
        // doesn't carry over.
        DisplayService.ExecuteCommand(1, "98 48 33", 2);
        try
        {
            Assert.Equal("HDMI3", Env.Report().DSource);
        }
        finally
        {
            DisplayService.ExecuteCommand(1, "98 48 31", 2);
        }
        // an endpoint that refuses the report's POST is an error, as a refused GET is
        var refused = Assert.Throws<AggregateException>(() => WebApiService.DoHttpRequest("http://127.0.0.1:18111/report", "{}"));
        Assert.Equal("WebApi error: Response status code does not indicate success: 404 (Not Found).", refused.InnerException.Message);
    }

    [Fact]
    public void Report_DisplayReadTimingOut_IsTriedAgainAsConfigured()
    {
        // a display port that nothing answers
        Env.Start("python3", $"-c \"import os,pty,time; m,s=pty.openpty(); os.symlink(os.ttyname(s), '{Env.Tmp}/display2'); time.sleep(60)\"", new StringBuilder());
        // The port path exists only once the Python process has created the pseudo-terminal link,
        // so display 2 is configured only after the file appears.
        Env.WaitFor(() => File.Exists($"{Env.Tmp}/display2"));
        Program.Config.Display["2"] = new AppConfig.DisplayConfig { PortName = $"{Env.Tmp}/display2" };
        var config = Program.Config;
        var saved = (config.DisplayReadTimeout, config.DisplayWriteRetryCnt, config.DisplayGetCmDataRetryCnt, config.DisplayGetCmDataRetrySleep);
        try
        {
            (config.DisplayReadTimeout, config.DisplayWriteRetryCnt, config.DisplayGetCmDataRetryCnt, config.DisplayGetCmDataRetrySleep) = (100, 0, 2, 0);
            Env.Use("Display 2");
            Assert.EndsWith("(Try count 3)", Env.Report().Errors.Single());
        }
        finally
        {
            (config.DisplayReadTimeout, config.DisplayWriteRetryCnt, config.DisplayGetCmDataRetryCnt, config.DisplayGetCmDataRetrySleep) = saved;
        }
    }

    [Fact]
    public void Report_CarriesUpsRelayRouterAndTouchScreenStatus()
    {
        Env.Use("Ups 1", "NetworkRelay 1", "NetworkRouterWithRelay 1", "TouchMatrix 1", "Display 1");

        var report = Env.Report();

        Assert.Null(report.Errors);
        Assert.Equal("online", report.UStatus);
        Assert.Equal(230, report.UInputVoltage);
        Assert.Equal("ok", report.UBatteryStatus);
        Assert.NotNull(report.UOuputPower);
        Assert.NotNull(report.UBatteryRemaining);
        // Relay and router statuses are compared with what the devices report at that moment, not
        // with fixed values.
        Assert.Contains($"<Relay1>{report.RReley1Status}</Relay1>", Env.Device("18101/status.xml"));
        Assert.Equal(Env.Device("18111/status"), report.RtRelayStatus);
        // The touch screen may report either state, so only membership in the allowed set is
        // checked.
        Assert.Contains(report.DTouchMatrixStatus, new[] { "Enabled", "Disabled" });
    }

    [Fact]
    public void Camera_CountsLineCrossingsFromItsCallbacksUntilReported()
    {
        Env.Use("HikVisionCamera 1");
        // Init starts the camera service for the configured cameras. The poll then calls GetCmData
        // until two line crossings have been counted.
        HikVisionCameraService.Init(Program.Config.GetHikVisionCameraComponents());
        Env.WaitFor(() =>
        {
            var dto = new CmAllDataDto();
            HikVisionCameraService.GetCmData(dto, Program.Config.Components[0]);
            return dto.CLineCrossingCnt1 == 2;
        });

        var report = Env.Report();
        Assert.Equal(2, report.CLineCrossingCnt1);
        Assert.True(int.Parse(report.CStatus) >= 0);
        // The repeated GetCmData calls in the poll left the count at 2, yet it drops to 0 after
        // one report, so the reset happens in the report path.
        Assert.Equal(0, Env.Report().CLineCrossingCnt1);
    }

    [Fact]
    public void Yocto_ReportCarriesLiquidSensorButtonsAndAmbientLight()
    {
        Env.Use("Display 1", "YoctoLightV3 1", "YoctoLiquidSensor 1", "Yocto5Buttons 1", "Yocto5Buttons 2", "Yocto5Buttons 3", "Yocto5Buttons 4", "Yocto5Buttons 5");

        var report = Env.Report();

        Assert.Null(report.Errors);
        Assert.Equal(120, report.EHumidity);
        Assert.Equal(new int?[] { 1000, 0, 1000, 0, 1000 }, new[] { report.Yocto1, report.Yocto2, report.Yocto3, report.Yocto4, report.Yocto5 });
        Assert.Equal(350, report.DAmbientLight);
    }

    [Fact]
    public void Yocto_UnknownNameAndUnreachableHub_AreErrors()
    {
        Env.Use("YoctoLiquidSensor 1");
        try
        {
            Program.Config.YoctoButtonId = "nope";
            // An unknown button id is reported for its component with the id in brackets. Changing
            // the URL next turns the errors into a single hub registration error.
            Assert.Contains("YoctoLiquidSensor - 1 - AnButton [nope] not found, check identification", Env.Report().Errors);
            Program.Config.YoctoButtonUrl = "http://127.0.0.1:18199";
            Assert.StartsWith("YoctoLiquidSensor - 1 - RegisterHub [http://127.0.0.1:18199] error:", Env.Report().Errors.Single());
        }
        finally
        {
            // Restored to fixed values rather than saved ones.
            Program.Config.YoctoButtonId = "liquidSensor";
            Program.Config.YoctoButtonUrl = "http://127.0.0.1:18141";
        }
    }

    [Fact]
    public void Report_EcuNotAnsweringAndUnknownComponent_AreErrors()
    {
        Env.Use("Ecu 1", "Fridge 1");
        var ecuPort = Program.Config.EcuPortName;
        try
        {
            Program.Config.EcuPortName = $"{Env.Tmp}/no-ecu";
            var errors = Env.Report().Errors;
            // An unknown component key doesn't stop the report: the ECU failure is listed as well,
            // and ECU fields such as EInternalTemp stay null.
            Assert.Contains("Fridge - 1 - Unknown component key", errors);
            Assert.Contains(errors, i => i.StartsWith("Ecu - 1 - "));
            Assert.Null(Env.Report().EInternalTemp);
        }
        finally
        {
            Program.Config.EcuPortName = ecuPort;
        }
    }
}
