/*
 * Drives one recipe site end to end through an in-process host, and each test starts a fresh site
 * on its own new SQLite database. Tests seed rows directly through AppDbContext, then read them
 * back over HTTP and match the rendered HTML or JSON. Week scrapes the planner table into string
 * arrays, and UpdateDay posts one day's plan. Planner tests depend on state that carries between
 * calls on the same client, so CreateWeekPlan is posted before ConfigureDay, UpdateDay or
 * RandomizeRecipe are used.
 */
extern alias S004;
using System.Net;
using System.Text.RegularExpressions;
using S004::Recepie.Data;
using S004::Recepie.Models;
using Xunit;

namespace Recepie.Tests;

// Site 004 on a new SQLite file for each test; AppDbContext reads the file that the running site was handed
public class Site004Tests
{
    /// <summary>
    /// Both recipes in the randomize test get these names joined into their description, so each
    /// one mentions every listed ingredient and either can match an ingredient-based lookup.
    /// </summary>
    private static readonly string[] PrimedIngredients =
    {
        "chicken", "beef", "tofu", "salmon", "shrimp", "cod", "turkey", "pork", "rice", "onion", "garlic", "tomato",
        "pepper", "beans", "cheese", "carrot", "spinach", "broccoli", "olive oil", "potato", "egg", "lemon", "basil",
        "butter", "yogurt"
    };

    /// <summary>
    /// The caller owns the returned site and must dispose it; the tests do this with a using
    /// statement or block.
    /// </summary>
    private static (Site<S004::Program> Site, HttpClient Client) NewSite()
    {
        var site = new Site<S004::Program>(Site<S004::Program>.NewSqliteDatabase());
        return (site, site.Client());
    }

    /// <summary>
    /// Rows go in through a new context rather than over HTTP, and per the class comment this
    /// context reads the same file as the running site, so the next request sees them.
    /// SaveChangesAsync fills the generated Id on the same instance, which is why that instance is
    /// returned.
    /// </summary>
    private static async Task<Recipe> Add(Recipe recipe)
    {
        using var context = new AppDbContext();
        context.Recipes.Add(recipe);
        await context.SaveChangesAsync();
        return recipe;
    }

    // The planner's rows: date, weekday, cooking, recipe id and last eaten
    private static async Task<List<string[]>> Week(HttpClient client, string query = "")
    {
        var page = await client.GetStringAsync("/WeekPlanner" + query);
        // Each row must have five cells in this order: a date of digits and dashes, a weekday
        // word, "Cooking" or "-", a possibly empty id and a possibly empty date. Skip(1) drops
        // group 0, the whole match, so a Monday with no plan yields
        // ["2026-12-14","Monday","-","",""]. Rows of any other shape are silently left out.
        return Regex.Matches(page, @"<td>([\d-]+)</td>\s*<td>(\w+)</td>\s*<td>(Cooking|-)</td>\s*<td>(\d*)</td>\s*<td>([\d-]*)</td>")
            .Select(m => m.Groups.Values.Skip(1).Select(g => g.Value).ToArray()).ToList();
    }

    /// <summary>
    /// WeekPlanId is fixed at 0 and IsCooking is always true, so passing recipeId 0 tests a cooking
    /// request that names no recipe.
    /// </summary>
    private static Task<HttpResponseMessage> UpdateDay(HttpClient client, string dayOfWeek, int recipeId) =>
        client.PostAsync("/WeekPlanner/UpdateDayPlan", ("WeekPlanId", "0"), ("DayOfWeek", dayOfWeek),
            ("IsCooking", "true"), ("RecipeId", $"{recipeId}"));

    [Fact]
    public async Task HomePrivacyAndErrorPagesRender()
    {
        var (site, client) = NewSite();
        // This using block covers only the awaited call, so the site is disposed right after the
        // pages are checked.
        using (site) await Pages.AssertHomePagesRender(client);
    }

    [Fact]
    public async Task IndexSearchesAndFiltersByDescribedIngredientsAndCategory()
    {
        var (site, client) = NewSite();
        // The discard keeps the site alive until the method ends, after every request and
        // assertion.
        using var _ = site;
        await Add(new Recipe { Title = "Chicken curry", Description = "chicken with rice", Category = "Dinner" });
        await Add(new Recipe { Title = "Fried rice", Description = "rice with egg", Category = "Lunch" });

        var search = await client.GetStringAsync("/Recipe?searchTerm=curry");
        var include = await client.GetStringAsync("/Recipe?includeIngredients=Rice, egg");
        var exclude = await client.GetStringAsync("/Recipe?excludeIngredients=chicken");
        var category = await client.GetStringAsync("/Recipe?category=Dinner");

        // Include needs every listed ingredient: Chicken curry has rice but no egg, so only Fried
        // rice passes, even though the query is in mixed case with a space after the comma.
        Pages.AssertShowsOnly(search, "Chicken curry", "Fried rice");
        Pages.AssertShowsOnly(include, "Fried rice", "Chicken curry");
        Pages.AssertShowsOnly(exclude, "Fried rice", "Chicken curry");
        Pages.AssertShowsOnly(category, "Chicken curry", "Fried rice");
    }

    [Fact]
    public async Task DetailsShowTheRecipeWithItsCommentsAndUnknownIdIsNotFound()
    {
        var (site, client) = NewSite();
        using var _ = site;
        var recipe = await Add(new Recipe { Title = "Lasagne", Comments = { new Comment { Text = "Best on day two" } } });

        Assert.Contains("Best on day two", await client.GetStringAsync($"/Recipe/Details/{recipe.Id}"));
        // Id 999 is not among the ids of a fresh database that holds one recipe.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Recipe/Details/999")).StatusCode);
    }

    [Fact]
    public async Task GetImageServesTheImageWithItsTypeOrNoContentAndHasImageTells()
    {
        var (site, client) = NewSite();
        using var _ = site;
        var pictured = await Add(new Recipe { Title = "Pie", Image = new byte[] { 7, 8 }, ImageContentType = "image/png" });
        var plain = await Add(new Recipe { Title = "Bread" });

        // GetImage has three outcomes: the stored bytes under the stored content type, 204 when
        // the recipe has no image, and 404 when there is no such recipe.
        var image = await client.GetAsync($"/Recipe/GetImage?recipeId={pictured.Id}");

        Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
        Assert.Equal(new byte[] { 7, 8 }, await image.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"/Recipe/GetImage?recipeId={plain.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Recipe/GetImage?recipeId=999")).StatusCode);
        Assert.Equal("{\"hasImage\":true}", await client.GetStringAsync($"/Recipe/HasImage?recipeId={pictured.Id}"));
        Assert.Equal("{\"hasImage\":false}", await client.GetStringAsync($"/Recipe/HasImage?recipeId={plain.Id}"));
    }

    [Fact]
    public async Task CreateStoresAValidRecipeAndGivesTheFormBackForAnEmptyTitle()
    {
        var (site, client) = NewSite();
        using var _ = site;

        var created = await client.PostFormAsync("/Recipe/Create", "/Recipe/Create", ("Title", "Omelette"), ("Description", "eggs"));
        var refused = await client.PostFormAsync("/Recipe/Create", "/Recipe/Create", ("Title", ""), ("Description", "nothing"));

        // A valid post ends in a redirect. An empty title re-renders the form with the validation
        // message, and Api then reports one stored recipe, so the refused post saved nothing.
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        Assert.Contains("The Title field is required.", await refused.Content.ReadAsStringAsync());
        Assert.Contains("Found 1 recipe(s)", await client.GetStringAsync("/Recipe/Api"));
    }

    [Fact]
    public async Task EditStoresTheChangeAndKeepsTheOwnerCategoryAndImage()
    {
        var (site, client) = NewSite();
        using var _ = site;
        var recipe = await Add(new Recipe { Title = "Soup", Description = "leek", Owner = "alice", Category = "Starter",
            Image = new byte[] { 1 }, ImageContentType = "image/png", ImageFilePath = "/images/soup.png" });

        // Only Id, Title and Description are posted, yet the asserts expect Owner, Category, image
        // type and file path to survive the edit.
        await client.PostFormAsync($"/Recipe/Edit/{recipe.Id}", $"/Recipe/Edit/{recipe.Id}",
            ("Id", $"{recipe.Id}"), ("Title", "Leek soup"), ("Description", "leek"));

        var page = await client.GetStringAsync($"/Recipe/Details/{recipe.Id}");
        Assert.Contains("Leek soup", page);
        Assert.Contains("Owner: alice", page);
        Assert.Contains("Leek soup", await client.GetStringAsync("/Recipe?category=Starter"));
        Assert.Equal("image/png", (await client.GetAsync($"/Recipe/GetImage?recipeId={recipe.Id}")).Content.Headers.ContentType!.MediaType);
        Assert.Contains("/images/soup.png", await client.GetStringAsync("/Recipe/Api"));
    }

    [Fact]
    public async Task DeleteAsksThenRemovesTheRecipe()
    {
        var (site, client) = NewSite();
        using var _ = site;
        var recipe = await Add(new Recipe { Title = "Stew" });

        // The GET only asks for confirmation; the POST deletes, after which Details answers 404.
        Assert.Contains("Delete Stew?", await client.GetStringAsync($"/Recipe/Delete/{recipe.Id}"));
        await client.PostFormAsync($"/Recipe/Delete/{recipe.Id}", $"/Recipe/Delete/{recipe.Id}");

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Recipe/Details/{recipe.Id}")).StatusCode);
    }

    [Fact]
    public async Task ApiAnswersTheRecipesIdTitleAndImagePath()
    {
        var (site, client) = NewSite();
        using var _ = site;
        var recipe = await Add(new Recipe { Title = "Tacos", ImageFilePath = "/images/tacos.jpg" });

        // The expected JSON uses camel-cased names, and imageUrl carries the recipe's
        // ImageFilePath.
        Assert.Equal($"{{\"success\":true,\"message\":\"Found 1 recipe(s) successfully\",\"data\":[{{\"id\":{recipe.Id},\"title\":\"Tacos\",\"imageUrl\":\"/images/tacos.jpg\"}}]}}",
            await client.GetStringAsync("/Recipe/Api"));
    }

    [Fact]
    public async Task SimpleTestAnswersJson()
    {
        var (site, client) = NewSite();
        using (site) Assert.StartsWith("{\"success\":true,\"message\":\"This is a test API endpoint\"", await client.GetStringAsync("/Recipe/SimpleTest"));
    }

    [Fact]
    public async Task InspectDatabaseEndsInItsErrorBranchOutsideSqlServer()
    {
        var (site, client) = NewSite();
        using (site) Assert.StartsWith("{\"success\":false,\"message\":\"Error inspecting database: SQLite Error 1: \\u0027no such table: INFORMATION_SCHEMA.TABLES",
            await client.GetStringAsync("/Recipe/InspectDatabase"));
    }

    [Fact]
    public async Task WeekPlannerWithAnEmptySessionShowsTheSevenDaysFromTheMonday()
    {
        var (site, client) = NewSite();
        using var _ = site;

        // 2026-12-17 is a Thursday, so the seven rows run from Monday 2026-12-14 to Sunday
        // 2026-12-20; [..2] keeps only the date and the weekday.
        var week = await Week(client, "?startDate=2026-12-17");

        Assert.Equal(new[] { "2026-12-14", "Monday" }, week[0][..2]);
        Assert.Equal(new[] { "2026-12-20", "Sunday" }, week[6][..2]);
    }

    [Fact]
    public async Task CreateWeekPlanLabelsEachDayByItsOwnDate()
    {
        var (site, client) = NewSite();
        using var _ = site;

        // The plan starts on Wednesday 2026-12-16 itself, not on its Monday, so each row's weekday
        // has to be derived from that row's own date.
        await client.PostAsync("/WeekPlanner/CreateWeekPlan", ("startDate", "2026-12-16"));
        var week = await Week(client);

        Assert.Equal(7, week.Count);
        Assert.All(week, day => Assert.Equal(DateTime.Parse(day[0]).DayOfWeek.ToString(), day[1]));
        Assert.Equal("2026-12-16", week[0][0]);
    }

    [Fact]
    public async Task ConfigureDayOffersTheRecipesAndUpdateDayPlanNeedsARecipeToCook()
    {
        var (site, client) = NewSite();
        using var _ = site;
        var recipe = await Add(new Recipe { Title = "Paella" });
        await client.PostAsync("/WeekPlanner/CreateWeekPlan", ("startDate", "2026-12-14"));

        // Each recipe appears as an option whose value is its id.
        Assert.Contains($"<option value=\"{recipe.Id}\">Paella</option>", await client.GetStringAsync("/WeekPlanner/ConfigureDay?dayOfWeek=Tuesday"));
        await UpdateDay(client, "Tuesday", recipe.Id);
        await UpdateDay(client, "Wednesday", 0);

        var week = await Week(client);
        // The plan starts Monday 2026-12-14, so week[1] is Tuesday; [2..4] holds the cooking cell
        // and the recipe id. Wednesday, given recipe 0, shows as not cooking with no id.
        Assert.Equal(new[] { "Cooking", $"{recipe.Id}" }, week[1][2..4]);
        Assert.Equal(new[] { "-", "" }, week[2][2..4]);
    }

    [Fact]
    public async Task RandomizeRecipeGivesEachCookingDayAFoundRecipeWithItsLastEaten()
    {
        var (site, client) = NewSite();
        using var _ = site;
        var everything = string.Join(", ", PrimedIngredients);
        var first = await Add(new Recipe { Title = "All in", Description = everything, LastEaten = new DateTime(2026, 1, 1) });
        var second = await Add(new Recipe { Title = "All out", Description = everything, LastEaten = new DateTime(2026, 2, 2) });
        await client.PostAsync("/WeekPlanner/CreateWeekPlan", ("startDate", "2026-12-14"));
        // GetNames yields all seven days from Sunday to Saturday, so every day is marked cooking
        // with the first recipe before the randomize call.
        foreach (var day in Enum.GetNames<DayOfWeek>())
        {
            await UpdateDay(client, day, first.Id);
        }

        await client.PostAsync("/WeekPlanner/RandomizeRecipe", ("dayPlanId", "0"));

        var expected = new[] { new[] { $"{first.Id}", "2026-01-01" }, new[] { $"{second.Id}", "2026-02-02" } };
        var week = await Week(client);
        // After the randomize call, each day must hold one of the two recipes together with that
        // recipe's own LastEaten; day[3..5] is the id and the last-eaten cell.
        Assert.All(week, day => Assert.Contains(day[3..5], expected));
    }
}
