/*
 * Runs site 001 end to end over HTTP, with a new SQLite file for each test, so no test sees rows
 * left by another. Recipes are made through the Create form, and their ids are read from the
 * redirect. Rows the forms cannot set, such as ingredients, links, steps, images and day plan
 * recipes, are written through a RecipeContext taken from the site's own service provider. Day
 * plans come from the planner pages of one fixed week, whose plan the tests expect to be the first
 * one in the database.
 */
extern alias S001;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using S001::Recepie.Data;
using S001::Recepie.Models;
using Xunit;

namespace Recepie.Tests;

// Site 001 on a new SQLite file for each test
public class Site001Tests
{
    /// <summary>
    /// Each call names a new temporary database file, and the site creates the schema in it at
    /// startup.
    /// </summary>
    private static Site<S001::Program> NewSite() => new(Site<S001::Program>.NewSqliteDatabase());

    private static async Task<int> CreateRecipe(HttpClient client, string title)
    {
        // The same URL serves as page and action, because the antiforgery token comes from the
        // Create form itself.
        var response = await client.PostFormAsync("/Recipe/Create", "/Recipe/Create", ("Title", title));
        // Create answers with a redirect whose Location ends in the new id; a Location ending in
        // /7 gives 7.
        return int.Parse(response.Headers.Location!.ToString().Split('/').Last());
    }

    /// <summary>
    /// Runs change on a context from a new scope of the site's container, then saves, so HTTP
    /// requests made later read the change from the database.
    /// </summary>
    private static async Task Change(Site<S001::Program> site, Action<RecipeContext> change)
    {
        using var scope = site.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<RecipeContext>();
        change(context);
        await context.SaveChangesAsync();
    }

    // Creates the week plan of 2026-12-13 if needed and returns the id of the day's plan
    private static async Task<int> DayPlanId(HttpClient client, string dayOfWeek)
    {
        // A plan is posted only while the week page has no ConfigureDay link yet, so repeated
        // calls reuse the same plan.
        if (!(await client.GetStringAsync("/WeekPlanner?startDate=2026-12-13")).Contains("ConfigureDay"))
        {
            await client.PostFormAsync("/WeekPlanner?startDate=2026-12-13", "/WeekPlanner/CreateWeekPlan", ("startDate", "2026-12-13"));
        }
        // weekPlanId=1 holds because this is the first plan in a fresh database.
        var page = await client.GetStringAsync($"/WeekPlanner/ConfigureDay?weekPlanId=1&dayOfWeek={dayOfWeek}");
        // The day plan's id is read from the hidden DayPlan.Id field of the page.
        return int.Parse(Regex.Match(page, "name=\"DayPlan.Id\" value=\"(\\d+)\"").Groups[1].Value);
    }

    [Fact]
    public async Task HomePrivacyAndErrorPagesRender()
    {
        using var site = NewSite();
        await Pages.AssertHomePagesRender(site.Client());
    }

    [Fact]
    public async Task TitleSearchFindsOnlyMatchingRecipesAndTheCookieKeepsItForTheListWithoutQuery()
    {
        using var site = NewSite();
        var client = site.Client();
        await CreateRecipe(client, "Fish soup");
        await CreateRecipe(client, "Pasta");

        var fish = await client.GetStringAsync("/Recipe?searchTerm=Fish");
        // This request has no query, so the list reuses the search term that the previous request
        // kept in a cookie.
        var kept = await client.GetStringAsync("/Recipe");
        var pasta = await client.GetStringAsync("/Recipe?searchTerm=Pasta");
        // An empty searchTerm replaces the kept term, so both recipes show again.
        var cleared = await client.GetStringAsync("/Recipe?searchTerm=");

        Pages.AssertShowsOnly(fish, "Fish soup", "Pasta");
        Pages.AssertShowsOnly(kept, "Fish soup", "Pasta");
        Pages.AssertShowsOnly(pasta, "Pasta", "Fish soup");
        Assert.Contains("Fish soup", cleared);
        Assert.Contains("Pasta", cleared);
    }

    [Fact]
    public async Task IndexFiltersByIncludedAndExcludedIngredientsAndCategory()
    {
        using var site = NewSite();
        var client = site.Client();
        var soup = await CreateRecipe(client, "Fish soup");
        var pasta = await CreateRecipe(client, "Pasta");
        var cod = new Ingredient { Name = "Cod" };
        // Saved in its own Change, so the database assigns cod.Id before the link below uses it.
        await Change(site, c => c.Ingredients.Add(cod));
        await Change(site, c =>
        {
            c.RecipeIngredientLinks.Add(new() { RecipeId = soup, IngredientId = cod.Id });
            // The category filter matches description text here: 'italian' finds Pasta through
            // 'Italian dinner'.
            c.Recipes.Find(pasta)!.Description = "Italian dinner";
        });

        // Both ingredient filters ignore case: 'cod' includes the soup linked to Cod, and 'COD'
        // excludes it.
        Pages.AssertShowsOnly(await client.GetStringAsync("/Recipe?includeIngredients=cod"), "Fish soup", "Pasta");
        Pages.AssertShowsOnly(await client.GetStringAsync("/Recipe?excludeIngredients=COD"), "Pasta", "Fish soup");
        Pages.AssertShowsOnly(await client.GetStringAsync("/Recipe?category=italian"), "Pasta", "Fish soup");
    }

    [Fact]
    public async Task DetailsShowTheRecipeWithItsStepsAndUnknownIdIsNotFound()
    {
        using var site = NewSite();
        var client = site.Client();
        var id = await CreateRecipe(client, "Pancakes");
        // Steps are written straight to the database and tied to the recipe by RecipeId.
        await Change(site, c => c.RecipeSteps.Add(new() { RecipeId = id, StepNumber = 1, Text = "Whisk the batter" }));

        var page = await client.GetStringAsync($"/Recipe/Details/{id}");

        Assert.Contains("Pancakes", page);
        Assert.Contains("Whisk the batter", page);
        // No recipe has id 999 in a database that holds one, so the answer is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Recipe/Details/999")).StatusCode);
    }

    [Fact]
    public async Task GetImageServesTheStoredBytesAndHasImageTellsWhichRecipeHasOne()
    {
        using var site = NewSite();
        var client = site.Client();
        var pizza = await CreateRecipe(client, "Pizza");
        var salad = await CreateRecipe(client, "Salad");
        // Only pizza gets bytes; salad's Image stays null, so HasImage answers false for it.
        await Change(site, c => c.Recipes.Find(pizza)!.Image = new byte[] { 1, 2, 3 });

        Assert.Equal(new byte[] { 1, 2, 3 }, await client.GetByteArrayAsync($"/Recipe/GetImage?recipeId={pizza}"));
        Assert.Equal("{\"hasImage\":true}", await client.GetStringAsync($"/Recipe/HasImage?recipeId={pizza}"));
        Assert.Equal("{\"hasImage\":false}", await client.GetStringAsync($"/Recipe/HasImage?recipeId={salad}"));
    }

    [Fact]
    public async Task CreateStoresTheRecipeAndRedirectsToItsDetails()
    {
        using var site = NewSite();
        var client = site.Client();

        // The client does not follow redirects, so the 302 itself can be checked before its
        // Location is opened.
        var response = await client.PostFormAsync("/Recipe/Create", "/Recipe/Create", ("Title", "Tacos"), ("Time", "20 min"));

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("20 min", await client.GetStringAsync(response.Headers.Location!.ToString()));
    }

    [Fact]
    public async Task EditStoresTheChangeAndUnknownIdIsNotFound()
    {
        using var site = NewSite();
        var client = site.Client();
        var id = await CreateRecipe(client, "Soup");

        // Id is posted as well, matching the id in the route.
        await client.PostFormAsync($"/Recipe/Edit/{id}", $"/Recipe/Edit/{id}", ("Id", $"{id}"), ("Title", "Tomato soup"));
        // The token comes from the page of the existing recipe, while the post targets id 999,
        // which must give 404.
        var missing = await client.PostFormAsync($"/Recipe/Edit/{id}", "/Recipe/Edit/999", ("Id", "999"), ("Title", "Gone"));

        Assert.Contains("Tomato soup", await client.GetStringAsync($"/Recipe/Details/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task DeleteAsksThenRemovesTheRecipe()
    {
        using var site = NewSite();
        var client = site.Client();
        var id = await CreateRecipe(client, "Stew");

        // The GET only shows the confirmation, and the POST that follows deletes the recipe.
        Assert.Contains("Delete Stew?", await client.GetStringAsync($"/Recipe/Delete/{id}"));
        await client.PostFormAsync($"/Recipe/Delete/{id}", $"/Recipe/Delete/{id}");

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Recipe/Details/{id}")).StatusCode);
    }

    [Fact]
    public async Task ApiReturnsTheRecipesWithoutImages()
    {
        using var site = NewSite();
        var client = site.Client();
        var id = await CreateRecipe(client, "Curry");
        await Change(site, c => c.Recipes.Find(id)!.Image = new byte[] { 9 });

        var json = await client.GetStringAsync("/Recipe/Api");

        // The JSON uses camelCase names, with id first and title right after it.
        Assert.Contains($"{{\"id\":{id},\"title\":\"Curry\"", json);
        // The check ignores case: since Image is [JsonIgnore], neither the key nor its bytes may
        // appear.
        Assert.DoesNotContain("image", json, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task SimpleTestPageRenders()
    {
        using var site = NewSite();
        Assert.Contains("Simple test", await site.Client().GetStringAsync("/Recipe/SimpleTest"));
    }

    [Fact]
    public async Task InspectDatabaseReportsTheRecipesTableWithColumnsAndRowCount()
    {
        using var site = NewSite();
        var client = site.Client();
        await CreateRecipe(client, "Curry");

        var report = await client.GetStringAsync("/Recipe/InspectDatabase");

        // The report splits tables at the 📋 mark; exactly one section must be the Recipes table,
        // and it must list the Image column and the single row.
        var recipes = report.Split("📋").Single(table => table.Contains("Table: Recipes\n"));
        Assert.Contains("Image", recipes);
        Assert.Contains("Total Rows: 1", recipes);
    }

    [Fact]
    public async Task WeekPlannerShowsTheWeekFromTheSundayOfTheGivenDate()
    {
        using var site = NewSite();
        // The date falls four days after the week's Sunday, and the hidden startDate field must
        // show that Sunday.
        var page = await site.Client().GetStringAsync("/WeekPlanner?startDate=2026-12-17");
        Assert.Contains("name=\"startDate\" value=\"2026-12-13\"", page);
    }

    [Fact]
    public async Task CreateWeekPlanStoresThePlanThatIndexThenShows()
    {
        using var site = NewSite();
        var client = site.Client();

        // The plan is created from one mid-week date and read back from another date three days
        // later; both resolve to the same Sunday.
        await client.PostFormAsync("/WeekPlanner", "/WeekPlanner/CreateWeekPlan", ("startDate", "2026-12-16"), ("planName", "Holiday week"));

        Assert.Contains("Holiday week", await client.GetStringAsync("/WeekPlanner?startDate=2026-12-19"));
    }

    [Fact]
    public async Task ConfigureDayCreatesTheDayPlanAndUpdateDayPlanStoresItsCriteria()
    {
        using var site = NewSite();
        var client = site.Client();
        var id = await DayPlanId(client, "Monday");

        // Fields carry the DayPlan. prefix because the action binds a nested DayPlan.
        await client.PostFormAsync("/WeekPlanner/ConfigureDay?weekPlanId=1&dayOfWeek=Monday", "/WeekPlanner/UpdateDayPlan",
            ("DayPlan.Id", $"{id}"), ("DayPlan.MainIngredient", "Fisk"),
            ("DayPlan.BannedIngredients", "nuts"), ("DayPlan.RequiredIngredients", "lemon"));

        // Reopening the page must show the same day plan id and the three saved criteria as input
        // values.
        var page = await client.GetStringAsync("/WeekPlanner/ConfigureDay?weekPlanId=1&dayOfWeek=Monday");
        Assert.Contains($"value=\"{id}\"", page);
        Assert.Contains("value=\"Fisk\"", page);
        Assert.Contains("value=\"nuts\"", page);
        Assert.Contains("value=\"lemon\"", page);
    }

    [Fact]
    public async Task RandomizeRecipeAnswersARecipeNotUsedInTheWeekOrNullWhenAllAreUsed()
    {
        using var site = NewSite();
        var client = site.Client();
        var used = await CreateRecipe(client, "Used");
        var free = await CreateRecipe(client, "Free");
        var sunday = await DayPlanId(client, "Sunday");
        var monday = await DayPlanId(client, "Monday");
        // Sunday holds Used, so Free is the only recipe left for Monday and the draw is fixed.
        await Change(site, c => c.DayPlans.Find(sunday)!.RecipeId = used);

        // RandomizeRecipe takes no antiforgery token, so the plain post is used.
        var first = await client.PostAsync("/WeekPlanner/RandomizeRecipe", ("dayPlanId", $"{monday}"));
        // Once Monday holds Free, both recipes are used in the week, and the second draw finds
        // none.
        await Change(site, c => c.DayPlans.Find(monday)!.RecipeId = free);
        var second = await client.PostAsync("/WeekPlanner/RandomizeRecipe", ("dayPlanId", $"{monday}"));

        // A draw that finds a recipe reports it as temporary, and one that finds nothing reports
        // null and not temporary.
        Assert.Equal($"{{\"recipeId\":{free},\"isTemporary\":true}}", await first.Content.ReadAsStringAsync());
        Assert.Equal("{\"recipeId\":null,\"isTemporary\":false}", await second.Content.ReadAsStringAsync());
    }
}
