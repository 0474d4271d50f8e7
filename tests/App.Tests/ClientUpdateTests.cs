/*
 * Checks the ClientUpdate direct method: a run pauses the exec loop and refuses a second run until
 * the updater ends, and a missing updater path is refused.
 */
using App.Services;
using Xunit;

namespace App.Tests;

public class ClientUpdateTests
{
    [Fact]
    public void ClientUpdate_PausesTheLoopUntilTheUpdaterEnds()
    {
        Environment.SetEnvironmentVariable("UPDATER_SECONDS", "2");

        Assert.Equal(200, Env.Call("ClientUpdate", "{\"deployFilePath\":\"/tmp/deploy.zip\"}").Status);

        Assert.True(MainExecService.IsPaused);
        Assert.Equal("Client update already running", (string)Env.Call("ClientUpdate").Result);
        Env.WaitFor(() => !MainExecService.IsPaused && !ClientUpdateService.IsRunning);
    }

    [Fact]
    public void ClientUpdate_WithoutUpdater_IsRefused()
    {
        var exePath = Program.Config.ClientUpdate.ExePath;
        try
        {
            // Config is shared static state, so the path is restored in finally.
            Program.Config.ClientUpdate.ExePath = null;
            Assert.Equal((500, "ClientUpdate.ExePath not configured"), Env.Call("ClientUpdate") is var r ? (r.Status, (string)r.Result) : default);
        }
        finally
        {
            Program.Config.ClientUpdate.ExePath = exePath;
        }
    }
}
