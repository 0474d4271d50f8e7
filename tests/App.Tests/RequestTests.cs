using App.Base;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace App.Tests;

/// <summary>
/// The Request middleware answers an action's error as JSON with its status
/// </summary>
public class RequestTests
{
    public static TheoryData<Exception, int> Errors => new()
    {
        { new UnauthorizedAccessException("failed"), 401 },
        { new ForbiddenException("failed"), 403 },
        { new BadRequestException("failed"), 400 },
        { new ApplicationException("failed"), 500 },
        { new NullReferenceException("failed"), 500 }
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void Request_AnswersAnErrorAsJsonWithItsStatus(Exception error, int status)
    {
        var context = new DefaultHttpContext();
        context.Response.Body = new MemoryStream();

        new Request(_ => throw error).Invoke(context).Wait();

        Assert.Equal(status, context.Response.StatusCode);
        Assert.Equal("application/json", context.Response.ContentType);
        context.Response.Body.Position = 0;
        Assert.Equal("{\"success\":false,\"message\":\"failed\"}", new StreamReader(context.Response.Body).ReadToEnd());
    }
}
