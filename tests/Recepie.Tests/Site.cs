using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Recepie.Tests;

// One site, started in memory on the database that connectionString names
public class Site<TEntryPoint> : WebApplicationFactory<TEntryPoint> where TEntryPoint : class
{
    private readonly string connectionString;

    public Site(string connectionString)
    {
        this.connectionString = connectionString;
    }

    public static string NewSqliteDatabase() =>
        $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", connectionString);
    }

    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
}

public static class Forms
{
    // Posts a form as a browser does: with the antiforgery token of the page that shows it
    public static async Task<HttpResponseMessage> PostFormAsync(this HttpClient client, string page, string action,
        params (string Name, string Value)[] fields)
    {
        var html = await client.GetStringAsync(page);
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = fields.Select(f => KeyValuePair.Create(f.Name, f.Value))
            .Append(KeyValuePair.Create("__RequestVerificationToken", token));
        return await client.PostAsync(action, new FormUrlEncodedContent(form));
    }

    // Posts to an action that takes no antiforgery token
    public static Task<HttpResponseMessage> PostAsync(this HttpClient client, string action,
        params (string Name, string Value)[] fields) =>
        client.PostAsync(action, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))));
}

public static class Pages
{
    // The Home controller's three pages, the same in every site
    public static async Task AssertHomePagesRender(HttpClient client)
    {
        Assert.Contains("Welcome to Recepie", await client.GetStringAsync("/"));
        Assert.Contains("Privacy Policy", await client.GetStringAsync("/Home/Privacy"));
        Assert.Contains("An error occurred", await client.GetStringAsync("/Home/Error"));
    }

    // The page names the one recipe and not the other
    public static void AssertShowsOnly(string page, string shown, string hidden)
    {
        Assert.Contains(shown, page);
        Assert.DoesNotContain(hidden, page);
    }
}
