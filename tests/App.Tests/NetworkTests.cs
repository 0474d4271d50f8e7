/*
 * Runs the network direct methods end to end: each test names its components through Env.Use,
 * calls methods by name through Env.Call and then checks the device side through Env.Device,
 * Env.Devices or the SSH reboot log. Several tests change Program.Config values that the whole
 * test run shares. They put those values back in a finally block, so a failing assertion can't
 * leave a wrong password, auth command or supplier name behind for later tests.
 */
using App.Api;
using Xunit;

namespace App.Tests;

/// <summary>
/// Relay board, router with relay, network switches and UPS, through DirectMethodService against the stand-ins
/// </summary>
public class NetworkTests
{
    private const string RebootLog = "/tmp/cm-stubs/ssh/reboots.log";

    /// <summary>
    /// Counts the log lines that end with the reboot text for this switch number. The log keeps
    /// growing across tests, so tests compare counts taken before and after a call rather than
    /// fixed numbers.
    /// </summary>
    private static int Reboots(int number) => File.ReadAllLines(RebootLog).Count(i => i.EndsWith($"network switch {number} reboot"));

    [Fact]
    public void RelayDirectMethods_ReachTheRelayBoards()
    {
        Env.Use("NetworkRelay 1", "NetworkRelay 2");

        // The `is var` pattern always matches, so the default branch is never taken; it only
        // unpacks the call result into a (status, text) tuple inside one assertion.
        Assert.Equal((200, "1"), Env.Call("Network1RouterWithRelayOn") is var on ? (on.Status, (string)on.Result) : default);
        Assert.Contains("<Relay1>1</Relay1>", Env.Device("18101/status.xml"));
        Assert.Equal((200, "0"), Env.Call("Network2RouterWithRelayOff") is var off ? (off.Status, (string)off.Result) : default);
        Assert.Contains("<Relay2>0</Relay2>", Env.Device("18102/status.xml"));
        // Relay 1 is switched off again before the pulse, and the pulse is checked by the pl1=1
        // request in the combined device log, not by the board's final state.
        Env.Call("Network1RouterWithRelayOff");
        Assert.Equal((200, "1"), Env.Call("Network1CommBtn") is var pulse ? (pulse.Status, (string)pulse.Result) : default);
        Assert.Contains("pl1=1", Env.Devices());
    }

    [Fact]
    public void SetAndResetNetworkRelay_ChangeTheBoardAndRefuseAnUnconfiguredNumber()
    {
        Env.Use("NetworkRelay 1", "NetworkRelay 2");

        var (status, result) = Env.Call("SetNetworkRelayOnOff", "{\"Number\":2,\"Port\":1,\"On\":true}");
        Assert.Equal(200, status);
        // The expected relay state comes from the method's own result, so this checks that the
        // reported status matches the board rather than a fixed on value.
        Assert.Contains($"<Relay1>{result["R2Reley1Status"]}</Relay1>", Env.Device("18102/status.xml"));
        Assert.Equal(200, Env.Call("ResetNetworkRelay", "{\"Number\":2,\"Port\":2}").Status);
        Assert.Contains("/status.xml?pl2=1", Env.Devices());
        // Only numbers 1 and 2 are enabled through Env.Use, so number 3 returns an error text in
        // the result instead of reaching a device.
        Assert.Equal("Network relay 3 port 1 reset error: NetworkRelay number 3 not configured",
            (string)Env.Call("ResetNetworkRelay", "{\"Number\":3,\"Port\":1}").Result);
    }

    [Fact]
    public void RouterWithRelay_SwitchesResetsAndNeedsASession()
    {
        Env.Use("NetworkRouterWithRelay 1");

        var (status, result) = Env.Call("SetNetworkRouterWithRelayOnOff", "{\"Number\":1,\"On\":false}");
        Assert.Equal(200, status);
        Assert.Equal(Env.Device("18111/status"), (string)result["RtRelayStatus"]);
        Assert.Equal(200, Env.Call("ResetNetworkRouterWithRelayPort", "{\"Number\":1}").Status);
        Assert.Contains("[router1] GET /reset", Env.Devices());
        Assert.Equal(200, Env.Call("ResetNetworkRouterWithRelay", "{\"Number\":1}").Status);
        Assert.Contains("[router1] reboot", Env.Devices());

        // Saved first so the finally block can restore the original auth command.
        var authCmd = Program.Config.NetworkRouterWithRelayAuthCmd;
        try
        {
            Program.Config.NetworkRouterWithRelayAuthCmd = authCmd.Replace("router-secret", "wrong");
            // Splitting the log on the reboot marker gives the reboot count plus one. The same
            // split after the failed call shows that no reboot was sent without a valid session.
            var reboots = Env.Devices().Split("[router1] reboot").Length;
            var (failed, error) = Env.Call("ResetNetworkRouterWithRelay", "{\"Number\":1}");
            Assert.Equal(500, failed);
            Assert.StartsWith("Network router with relay 1 reset error: ", (string)error);
            Assert.Equal(reboots, Env.Devices().Split("[router1] reboot").Length);
        }
        finally
        {
            Program.Config.NetworkRouterWithRelayAuthCmd = authCmd;
        }
    }

    [Fact]
    public void NetworkSwitchReset_RebootsTheSwitchOverSsh()
    {
        // Switch 2 is reset below through the controller directly rather than by direct method, so
        // both counts are taken before either call.
        var before = (Reboots(1), Reboots(2));

        Assert.Equal((200, "OK"), Env.Call("NetworkSwitch1Reset") is var r ? (r.Status, (string)r.Result) : default);
        new V1Controller().Router2Reset();

        Assert.Equal((before.Item1 + 1, before.Item2 + 1), (Reboots(1), Reboots(2)));
        var password = Program.Config.NetworkSwitch["1"].Password;
        try
        {
            Program.Config.NetworkSwitch["1"].Password = "wrong";
            // With the wrong password, only the start of the error text is checked, not the status
            // code.
            Assert.StartsWith("Network switch 1 reset error: ", (string)Env.Call("NetworkSwitch1Reset").Result);
        }
        finally
        {
            Program.Config.NetworkSwitch["1"].Password = password;
        }
    }

    [Fact]
    public void Ups_ShutdownAndGroupPowerCyclesChangeItsOutput()
    {
        Env.Use("Ups 1");

        // The first shutdown succeeds and a second one right after answers 500, so the order of
        // these calls matters.
        Assert.Equal(200, Env.Call("UpsShutdown").Status);
        Assert.Equal(0, Env.Report().UOuputPower);
        Assert.Equal(500, Env.Call("UpsShutdown").Status);
        Assert.Equal(200, Env.Call("UpsRelayG1").Status);
        // Each group power cycle adds 180 to the reported output power: 0 after the shutdown, 180
        // after group 1, 360 after group 2.
        Assert.Equal(180, Env.Report().UOuputPower);
        Assert.Equal(200, Env.Call("UpsRelayG2").Status);
        Assert.Equal(360, Env.Report().UOuputPower);

        // A supplier name that isn't configured makes the group 1 relay answer with an error text
        // naming that group. Afterwards the name is reset to the fixed value Group 1, not to a
        // saved one.
        Program.Config.UpsGroup1SupplierName = "Group 9";
        try
        {
            Assert.Equal("Could not find group 1 [Group 9] suppier", (string)Env.Call("UpsRelayG1").Result);
        }
        finally
        {
            Program.Config.UpsGroup1SupplierName = "Group 1";
        }
    }
}
