using PelnoZa.Client.Common.Http;
using TFI.Web.Contracts.Common;

namespace PelnoZa.Client.Common.Tests;

public class RestApiTests : IClassFixture<WebApiServer>
{
    private readonly WebApiServer server;

    public RestApiTests(WebApiServer server)
    {
        this.server = server;
        TestEnvironment.LoadConfiguration();
    }

    [Fact]
    public void Client_SendsTheConfiguredHeaders_AndGetsTheLoggingParameters()
    {
        var clientLogId = Guid.NewGuid();

        var result = RestApi.client.Api(new ClientLoggingParamsRequest { ClientLogId = clientLogId, ProcessName = "tests" });

        Assert.True(result.Succeeded, result.ErrorMessage);
        result.Response.Decrypt();
        Assert.Equal($"AppLogs{clientLogId:N}", result.Response.AppLogsStorageTableName);
        Assert.Equal($"ErrorLogs{clientLogId:N}", result.Response.ErrorLogsStorageTableName);
    }

    [Fact]
    public void CurrentUser_SetToAUser_RaisesUserChangedOnce()
    {
        var user = new User { userId = Guid.NewGuid().ToString() };
        var changes = new List<ServiceValueUpdatedEventArgs<User>>();
        EventHandler<ServiceValueUpdatedEventArgs<User>> handler = (_, e) => changes.Add(e);
        RestApi.UserChanged += handler;

        RestApi.CurrentUser = user;
        // The second assignment of the same object must raise no event.
        RestApi.CurrentUser = user;
        RestApi.UserChanged -= handler;

        Assert.Same(user, Assert.Single(changes).NewValue);
    }

    [Fact]
    public void CurrentUser_SetToNull_SignsOutAtTheServer_AndDropsTheClient()
    {
        var client = RestApi.client;

        RestApi.CurrentUser = null;

        Assert.Null(RestApi.CurrentUser);
        // Printed polls the server output for up to ten seconds, because the line arrives
        // asynchronously.
        Assert.True(server.Printed("Authenticate (logout): signed out."));
        Assert.NotSame(client, RestApi.client);
    }
}
