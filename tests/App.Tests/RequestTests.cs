/*
 * Tests the Request middleware by invoking it directly on a DefaultHttpContext with a next
 * delegate that throws, then reading the JSON error it writes. A separate test checks that
 * DevController.LogRequest consumes the whole request body.
 */
using System.Text;
using App.Api;
using App.Base;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Xunit;

namespace App.Tests;

/// <summary>
/// The Request middleware answers an action's error as JSON with its status
/// </summary>
public class RequestTests
{
    /// <summary>
    /// Each row maps an exception to its expected status and message. Known types keep their own
    /// message, while a NullReferenceException is answered with 500 and a generic text, so its
    /// message never reaches the client.
    /// </summary>
    public static TheoryData<Exception, int, string> Errors => new()
    {
        { new UnauthorizedAccessException("failed"), 401, "failed" },
        { new ForbiddenException("failed"), 403, "failed" },
        { new BadRequestException("failed"), 400, "failed" },
        { new BadHttpRequestException("failed"), 400, "failed" },
        { new ApplicationException("failed"), 500, "failed" },
        { new NullReferenceException("failed"), 500, "Internal server error" }
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void Request_AnswersAnErrorAsJsonWithItsStatus(Exception error, int status, string message)
    {
        var context = new DefaultHttpContext();
        // The default response body can't be read back, so a MemoryStream captures what the
        // middleware writes.
        context.Response.Body = new MemoryStream();

        new Request(_ => throw error).Invoke(context).Wait();

        Assert.Equal(status, context.Response.StatusCode);
        Assert.Equal("application/json", context.Response.ContentType);
        // Writing left the position at the end, so the stream is rewound before reading.
        context.Response.Body.Position = 0;
        Assert.Equal($"{{\"success\":false,\"message\":\"{message}\"}}", new StreamReader(context.Response.Body).ReadToEnd());
    }

    [Fact]
    public void DevLogRequest_EndsOnlyWhenTheBodyIsRead()
    {
        var context = new DefaultHttpContext();
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"a\":1}"));
        var dev = new DevController { ControllerContext = new ControllerContext { HttpContext = context } };

        dev.LogRequest().Wait();

        // The position equals the length only if the body was read to the end.
        Assert.Equal(context.Request.Body.Length, context.Request.Body.Position);
    }
}
