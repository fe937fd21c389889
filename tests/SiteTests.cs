using Xunit;

public class SiteTests
{
    [Fact]
    public async Task SiteAnswers()
    {
        using var http = new HttpClient();
        var response = await http.GetAsync("http://127.0.0.1:8080/dashboard.aspx");
        Assert.NotNull(response);
    }
}
