using App.Services;
using App.Services.DeviceComp;
using Xunit;

namespace App.Tests;

/// <summary>
/// Display settings, ambient-sensor and turn-off settings, device status, and the exec loop's display rules
/// </summary>
public class DisplayTests
{
    /// <summary>
    /// Gives the "HH:mm" form in which the off-time windows are parsed.
    /// </summary>
    private static string Time(DateTime time) => time.ToString("HH:mm");

    [Fact]
    public void DisplaySettings_ChangeWhatTheDisplayHoldsAndTurnItSoftOff()
    {
        Env.Use("Display 1", "TouchMatrix 1");
        // Sets level 80 and touch ON first, so the second call's changes to 0 and OFF can be seen.
        Assert.Equal(200, Env.Call("DisplaySettings", "{\"DisplayNumber\":1,\"DBacklightLevel\":80,\"DTouchScreenStatus\":\"ON\"}").Status);
        var mark = Env.SerialMark();

        var (status, result) = Env.Call("DisplaySettings", "{\"DisplayNumber\":1,\"DBrightness\":40,\"DBacklightLevel\":0,\"DGammaValue\":2.4,\"DTouchScreenStatus\":\"OFF\"}");

        Assert.Equal(200, status);
        Assert.Equal(40, (int)result["DBrightness"]);
        Assert.Equal(0, (int)result["DBacklightLevel"]);
        Assert.Equal(2.4m, (decimal)result["DGammaValue"]);
        Assert.Equal("Disabled", (string)result["DTouchMatrixStatus"]);
        Env.AssertSerial(mark, "C8 30 -> soft off");
        Assert.Equal((500, "Invalid DBrightness value [150], valid values: 0 - 100"),
            ((int, string))(Env.Call("DisplaySettings", "{\"DisplayNumber\":1,\"DBrightness\":150}") is var r ? (r.Status, (string)r.Result) : default));
    }

    [Fact]
    public void AmbientSensorSettings_DriveTheBacklightFromTheLightSensor()
    {
        Env.Use("Display 1", "YoctoLightV3 1");
        // Starts from 80, so the computed level differs and a command is sent.
        DisplayService.SetBacklightLevel(1, 80);
        var (status, result) = Env.Call("DisplayAmbientSensorSettings",
            "{\"Number\":1,\"DMinBacklight\":10,\"DMaxBacklight\":90,\"DMinAmbientLight\":0,\"DMaxAmbientLight\":1000,\"DBacklightAutomaticStatus\":true}");
        Assert.Equal(200, status);
        Assert.Equal(10, (int)result["DMinBacklight"]);
        var mark = Env.SerialMark();
        try
        {
            MainExecService.ExecLoopIterationAsync().Wait();
            Env.AssertSerial(mark, "set backlight 38"); // 350 lx
            Env.SetYoctoValue("lightSensor", "5000");
            MainExecService.ExecLoopIterationAsync().Wait();
            // 5000 lx is above DMaxAmbientLight 1000, so the level clamps to DMaxBacklight 90.
            Env.AssertSerial(mark, "set backlight 90");
        }
        finally
        {
            Env.SetYoctoValue("lightSensor", "350");
        }
        Assert.Equal("Invalid data DMinBacklight value [90] is greater than DMaxBacklight value [10]", (string)Env.Call("DisplayAmbientSensorSettings",
            "{\"Number\":1,\"DMinBacklight\":90,\"DMaxBacklight\":10,\"DBacklightAutomaticStatus\":true}").Result);
    }

    [Fact]
    public void TurnDisplayOffSettings_SoftOffInTheWindowAndOnAfterIt()
    {
        Env.Use("Display 1");
        // One hour either side of now; near midnight the window wraps, which the off-time check
        // also treats as containing now.
        var window = $"\"{Time(DateTime.Now.AddHours(-1))}\",\"To\":\"{Time(DateTime.Now.AddHours(1))}\"";
        var settings = "{\"WdTimeOffFrom\":" + window.Replace("\"To\"", "\"WdTimeOffTo\"")
            + ",\"WkndTimeOffFrom\":" + window.Replace("\"To\"", "\"WkndTimeOffTo\"") + "}";
        Assert.Equal(200, Env.Call("DisplayTurnDisplayOffSettings", settings).Status);
        var mark = Env.SerialMark();

        MainExecService.ExecLoopIterationAsync().Wait();
        Env.AssertSerial(mark, "C8 30 -> soft off");
        // After this call the next pass finds no off-time and turns the display soft on.
        Assert.Equal(200, Env.Call("DisplayTurnDisplayOffSettings", "{}").Status);
        MainExecService.ExecLoopIterationAsync().Wait();
        Env.AssertSerial(mark, "C8 31 -> soft on");

        Assert.Equal((500, "Invalid WdTimeOffFrom value [25:00]"),
            Env.Call("DisplayTurnDisplayOffSettings", "{\"WdTimeOffFrom\":\"25:00\"}") is var r ? (r.Status, (string)r.Result) : default);
    }

    [Fact]
    public void OffTime_OnAHolidayUsesTheHolidayWindowAcrossMidnight()
    {
        Env.Use("Display 1");
        var now = DateTime.Now;
        LocalStoreService.ApplyTurnDisplayOffSettings(new App.Dto.TurnDisplayOffSettingsDto
        {
            WdTimeOffFrom = Time(now.AddHours(1)), WdTimeOffTo = Time(now.AddHours(2)),
            WkndTimeOffFrom = Time(now.AddHours(1)), WkndTimeOffTo = Time(now.AddHours(2)),
            HolTimeOffFrom = Time(now), HolTimeOffTo = Time(now.AddMinutes(-1))
        });
        // Today is listed after a comma and a space, so the holiday window from now to one minute
        // earlier applies; it wraps past midnight and contains now. The weekday and weekend
        // windows start an hour later.
        Program.Config.Holidays = $"2000-01-01, {now:yyyy-MM-dd}";
        var mark = Env.SerialMark();

        MainExecService.ExecLoopIterationAsync().Wait();
        Env.AssertSerial(mark, "C8 30 -> soft off");
        // Without the holiday, the weekday or weekend window applies, and it has not begun yet.
        Program.Config.Holidays = "";
        MainExecService.ExecLoopIterationAsync().Wait();
        Env.AssertSerial(mark, "C8 31 -> soft on");
    }

    [Fact]
    public void DeviceStatus_OutOfOrderSwitchesTheDisplaySourceAndBack()
    {
        Env.Use("Display 1");
        MainExecService.ExecLoopIterationAsync().Wait();
        // This status makes the next pass issue the out-of-order display commands.
        var (status, result) = Env.Call("SetDeviceStatus", "{\"statusId\":5}");
        Assert.Equal(200, status);
        Assert.Equal(5, (int)result["StatusId"]);
        var mark = Env.SerialMark();

        MainExecService.ExecLoopIterationAsync().Wait();
        Env.AssertSerial(mark, "98 50 31 -> set source Display Port");
        // Report reads the components again and shows the source the display now holds.
        Assert.Equal("Display Port", Env.Report().DSource);

        Env.Call("SetDeviceStatus", "{\"statusId\":2}");
        MainExecService.ExecLoopIterationAsync().Wait();
        Env.AssertSerial(mark, "98 48 31 -> set source HDMI");
    }
}
