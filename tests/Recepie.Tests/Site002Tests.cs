/*
 * Tests site 002 against a shared MariaDB database through one site per class. The fixture drops
 * the database once, and each test keeps to recipe titles, ingredient names and week dates of its
 * own, so the tests stay independent in any order. Recipes are created through the form, with
 * ingredients as Tagify JSON and steps as JSON or plain lines. Stored rows are read back through
 * new RecipeContext instances that use the static connection string.
 */
extern alias S002;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using S002::Recepie.Data;
using S002::Recepie.Models;
using Xunit;

namespace Recepie.Tests;

// Site 002 on the MariaDB database recepie_test, emptied once for this class; each test uses names of its own
public class Site002 : Site<S002::Program>
{
    /// <summary>
    /// The site gets this string through configuration, and the tests' own contexts get it through
    /// the static property.
    /// </summary>
    private const string TestDatabase = "Server=localhost;Port=3306;Database=recepie_test;User=recepie;Password=recepie";

    public Site002() : base(TestDatabase)
    {
        // Must be set before the first new RecipeContext, because the context reads it when it is
        // configured.
        RecipeContext.ConnectionString = TestDatabase;
        using var context = new RecipeContext();
        // The drop happens before the site starts; the site recreates the schema with
        // EnsureCreated when its host starts at the first Client call.
        context.Database.EnsureDeleted();
    }
}

/// <summary>
/// xUnit builds one Site002 for all tests of this class, so the database is emptied once and every
/// test runs against the same site.
/// </summary>
public class Site002Tests : IClassFixture<Site002>
{
    private readonly HttpClient client;

    public Site002Tests(Site002 site)
    {
        client = site.Client();
    }

    /// <summary>
    /// The recipe is found again by its title; SingleAsync throws if the title is not unique, which
    /// is why each test uses its own titles.
    /// </summary>
    private async Task<int> CreateRecipe(string title, string ingredients = "", string steps = "", string description = "")
    {
        await client.PostFormAsync("/Recipe/Create", "/Recipe/Create", ("Title", title), ("Description", description),
            ("Ingredients", ingredients), ("steps", steps));
        using var context = new RecipeContext();
        return (await context.Recipes.SingleAsync(r => r.Title == title)).Id;
    }

    /// <summary>
    /// Builds the Tagify JSON array with amount 1 and measure pcs for each entry; two names give a
    /// two-entry array.
    /// </summary>
    private static string Ingredients(params string[] names) =>
        "[" + string.Join(",", names.Select(n => $"{{\"value\":\"{n}\",\"amount\":\"1\",\"measure\":\"pcs\"}}")) + "]";

    // Creates the plan of the week that starts on startDate and returns its day plan ids, in date order
    private async Task<List<string>> CreateWeek(string startDate)
    {
        // The post carries no token; the week page then lists one hidden dayPlanId field per day.
        await client.PostAsync("/WeekPlanner/CreateWeekPlan", ("startDate", startDate));
        var page = await client.GetStringAsync($"/WeekPlanner?startDate={startDate}");
        // Matches come in page order, so index 0 is the start day and index 1 the day after it.
        return Regex.Matches(page, "name=\"dayPlanId\" value=\"(\\d+)\"").Select(m => m.Groups[1].Value).ToList();
    }

    private static async Task<DayPlan> StoredDay(string dayPlanId)
    {
        using var context = new RecipeContext();
        // A new context reads the stored row rather than a tracked copy; the ! expects the id to
        // exist.
        return (await context.DayPlans.FindAsync(int.Parse(dayPlanId)))!;
    }

    [Fact]
    public async Task HomePrivacyAndErrorPagesRender()
    {
        await Pages.AssertHomePagesRender(client);
    }

    [Fact]
    public async Task IndexSearchesAndFiltersByIngredientsAndCategory()
    {
        await CreateRecipe("Listed pasta", Ingredients("listtomato", "listbasil"), description: "Listed italian dinner");
        await CreateRecipe("Listed soup", Ingredients("listtomato", "listcream"), description: "Listed starter");

        // Neither title contains 'italian', so the search must match the description, and it
        // ignores case: only the pasta's 'Listed italian dinner' matches.
        var search = await client.GetStringAsync("/Recipe?searchTerm=listed ITALIAN");
        // Only the soup holds both listed ingredients; the pasta has tomato but no cream, and it
        // must stay hidden.
        var include = await client.GetStringAsync("/Recipe?includeIngredients=listtomato, listcream");
        // searchTerm=listed keeps other tests' recipes out, while excluding basil drops the pasta.
        var exclude = await client.GetStringAsync("/Recipe?searchTerm=listed&excludeIngredients=listbasil");
        // The category 'starter' matches the soup through its description 'Listed starter'.
        var category = await client.GetStringAsync("/Recipe?searchTerm=listed&category=starter");

        Pages.AssertShowsOnly(search, "Listed pasta", "Listed soup");
        Pages.AssertShowsOnly(include, "Listed soup", "Listed pasta");
        Pages.AssertShowsOnly(exclude, "Listed soup", "Listed pasta");
        Pages.AssertShowsOnly(category, "Listed soup", "Listed pasta");
    }

    [Fact]
    public async Task DetailsShowIngredientsAndStepsInOrderAndUnknownIdIsNotFound()
    {
        // Amount 2 and measure kg must render as '2 kg Carrot'; the steps are posted as two lines.
        var id = await CreateRecipe("Detailed stew", "[{\"value\":\"Carrot\",\"amount\":\"2\",\"measure\":\"kg\"}]", "Chop\nSimmer");

        var page = await client.GetStringAsync($"/Recipe/Details/{id}");

        Assert.Contains("2 kg Carrot", page);
        // Chop must come before Simmer, and the \s* lets a line break lie between them.
        Assert.Matches("Chop.*\\s*.*Simmer", page);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Recipe/Details/999999")).StatusCode);
    }

    [Fact]
    public async Task GetImageServesTheRecipeImagesRowAndHasImageTellsWhichRecipeHasOne()
    {
        var pictured = await CreateRecipe("Pictured pie");
        var plain = await CreateRecipe("Plain pie");
        // Before any image row exists, HasImage is false.
        Assert.Equal("{\"hasImage\":false}", await client.GetStringAsync($"/Recipe/HasImage?recipeId={pictured}"));
        using (var context = new RecipeContext())
        {
            var image = new byte[] { 4, 5, 6 };
            // Images live in a recipe_images table of their own; ExecuteSqlAsync sends the
            // interpolated values as parameters, so the bytes are bound directly.
            await context.Database.ExecuteSqlAsync($"INSERT INTO recipe_images (RecipeId, Image) VALUES ({pictured}, {image})");
        }

        Assert.Equal(new byte[] { 4, 5, 6 }, await client.GetByteArrayAsync($"/Recipe/GetImage?recipeId={pictured}"));
        Assert.Equal("{\"hasImage\":true}", await client.GetStringAsync($"/Recipe/HasImage?recipeId={pictured}"));
        Assert.Equal("{\"hasImage\":false}", await client.GetStringAsync($"/Recipe/HasImage?recipeId={plain}"));
    }

    [Fact]
    public async Task CreateStoresIngredientsOnceByNameAndStepsFromJsonOrLines()
    {
        // The same ingredient arrives in two spellings and in both step formats: a JSON array and
        // lines split by \r\n.
        var fromJson = await CreateRecipe("Created salad", Ingredients("CreatedLeek"), "[{\"value\":\"Wash\"},{\"value\":\"Toss\"}]");
        var fromLines = await CreateRecipe("Created tart", Ingredients("createdleek"), "Roll\r\nBake");

        using var context = new RecipeContext();
        // Counting by the lowercased name shows that both spellings share one row.
        Assert.Equal(1, await context.Ingredients.CountAsync(i => i.Name.ToLower() == "createdleek"));
        Assert.Equal(new[] { "Wash", "Toss" }, context.RecipeSteps.Where(s => s.RecipeId == fromJson).OrderBy(s => s.StepNumber).Select(s => s.Text));
        Assert.Equal(new[] { "Roll", "Bake" }, context.RecipeSteps.Where(s => s.RecipeId == fromLines).OrderBy(s => s.StepNumber).Select(s => s.Text));
        // Both recipes link to that single row, which keeps the first spelling, CreatedLeek.
        Assert.Equal(2, await context.RecipeIngredientLinks.CountAsync(l => l.Ingredient.Name == "CreatedLeek"));
    }

    [Fact]
    public async Task EditChangesTheFieldsAndReplacesIngredientsAndSteps()
    {
        var id = await CreateRecipe("Edited curry", Ingredients("editedlamb"), "Old step");

        // New ingredients and steps must replace the old ones rather than be added to them.
        await client.PostFormAsync($"/Recipe/Edit/{id}", $"/Recipe/Edit/{id}", ("Id", $"{id}"), ("Title", "Edited dal"),
            ("Ingredients", Ingredients("editedlentils")), ("steps", "New step"));

        var page = await client.GetStringAsync($"/Recipe/Details/{id}");
        Assert.Contains("Edited dal", page);
        Assert.Contains("editedlentils", page);
        Assert.Contains("New step", page);
        Assert.DoesNotContain("editedlamb", page);
        Assert.DoesNotContain("Old step", page);
    }

    [Fact]
    public async Task EditWithIngredientsThatAreNotJsonKeepsTheStoredIngredientsAndSteps()
    {
        var id = await CreateRecipe("Kept curry", Ingredients("keptlamb"), "Kept step");

        // The ingredients are plain text rather than JSON; the action answers 500 and must leave
        // the stored rows as they were.
        var response = await client.PostFormAsync($"/Recipe/Edit/{id}", $"/Recipe/Edit/{id}", ("Id", $"{id}"), ("Title", "Kept curry"),
            ("Ingredients", "keptlamb, keptrice"), ("steps", "New step"));

        var page = await client.GetStringAsync($"/Recipe/Details/{id}");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("keptlamb", page);
        Assert.Contains("Kept step", page);
    }

    [Fact]
    public async Task DeleteAsksThenRemovesTheRecipe()
    {
        var id = await CreateRecipe("Deleted cake", Ingredients("deletedflour"), "Mix");

        // The GET only asks; the POST that follows deletes the recipe.
        Assert.Contains("Delete Deleted cake?", await client.GetStringAsync($"/Recipe/Delete/{id}"));
        await client.PostFormAsync($"/Recipe/Delete/{id}", $"/Recipe/Delete/{id}");

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Recipe/Details/{id}")).StatusCode);
    }

    [Fact]
    public async Task ApiReturnsRecipesWithTheirIngredients()
    {
        await CreateRecipe("Api rice", "[{\"value\":\"Apirice\",\"amount\":\"1\",\"measure\":\"cup\"}]");

        var json = await client.GetStringAsync("/Recipe/Api");

        // The API renames the Tagify fields: value becomes name and measure becomes measurement.
        Assert.Contains("\"ingredients\":[{\"name\":\"Apirice\",\"amount\":\"1\",\"measurement\":\"cup\"}]", json);
    }

    [Fact]
    public async Task SimpleTestAnswersJson()
    {
        // The whole body is compared, so property order and casing matter.
        Assert.Equal("{\"success\":true,\"message\":\"BE API is working!\"}", await client.GetStringAsync("/Recipe/SimpleTest"));
    }

    [Fact]
    public async Task InspectDatabaseListsTheTables()
    {
        var page = await client.GetStringAsync("/Recipe/InspectDatabase");
        // The page lists table names in p elements, Recipe and WeekPlans among them.
        Assert.Contains("<p>Recipe</p>", page);
        Assert.Contains("<p>WeekPlans</p>", page);
    }

    [Fact]
    public async Task WeekPlannerShowsThePlanOfTheGivenWeekAndTheMainIngredients()
    {
        // The plan's name is posted for the same date the week page is then opened with.
        await client.PostAsync("/WeekPlanner/CreateWeekPlan", ("startDate", "2030-01-07"), ("planName", "Shown week"));

        var page = await client.GetStringAsync("/WeekPlanner?startDate=2030-01-07");

        Assert.Contains("Shown week", page);
        // The page's main ingredient list must include Kyckling.
        Assert.Contains("Kyckling", page);
    }

    [Fact]
    public async Task CreateWeekPlanStoresSevenDaysOnConsecutiveDates()
    {
        await CreateWeek("2030-02-04");

        using var context = new RecipeContext();
        var plan = await context.WeekPlans.Include(w => w.DayPlans).SingleAsync(w => w.StartDate == new DateTime(2030, 2, 4));
        // The seven stored dates must be the start day plus 0 to 6 days; a start on the 4th gives
        // the 4th through the 10th. They are sorted first because the stored order is not taken as
        // given.
        Assert.Equal(Enumerable.Range(0, 7).Select(i => new DateTime(2030, 2, 4).AddDays(i)), plan.DayPlans.Select(d => d.Date).Order());
    }

    [Fact]
    public async Task ConfigureDaySuggestsRecipesThatFitTheCriteriaAndUpdateDayPlanStoresThem()
    {
        // Only this recipe fits all three criteria: Banned penne holds the banned nut, Plain
        // spaghetti lacks the required basil, and Basil rice passes both ingredient rules, so it
        // can fail only on the Pasta main ingredient.
        var fits = await CreateRecipe("Suggested spaghetti", Ingredients("spaghetti", "suggestbasil"));
        await CreateRecipe("Banned penne", Ingredients("penne", "suggestbasil", "suggestnut"));
        await CreateRecipe("Plain spaghetti", Ingredients("spaghetti"));
        await CreateRecipe("Basil rice", Ingredients("rice", "suggestbasil"));
        var monday = (await CreateWeek("2030-03-04"))[0];
        // The first save stores the criteria without a recipe; the page is then opened through the
        // day's stored WeekPlanId.
        await client.PostAsync("/WeekPlanner/UpdateDayPlan", ("DayPlanId", monday), ("SelectedMainIngredient", "Pasta"),
            ("BannedIngredients", "suggestnut"), ("RequiredIngredients", "suggestbasil"));

        var page = await client.GetStringAsync($"/WeekPlanner/ConfigureDay?weekPlanId={(await StoredDay(monday)).WeekPlanId}&dayOfWeek=Monday");
        // The second save adds SelectedRecipeId, which must become the day's RecipeId.
        await client.PostAsync("/WeekPlanner/UpdateDayPlan", ("DayPlanId", monday), ("SelectedMainIngredient", "Pasta"),
            ("BannedIngredients", "suggestnut"), ("RequiredIngredients", "suggestbasil"), ("SelectedRecipeId", $"{fits}"));

        Assert.Contains("Suggested spaghetti", page);
        Assert.DoesNotContain("Banned penne", page);
        Assert.DoesNotContain("Plain spaghetti", page);
        Assert.DoesNotContain("Basil rice", page);
        Assert.Equal(fits, (await StoredDay(monday)).RecipeId);
    }

    [Fact]
    public async Task RandomizeRecipeStoresAFittingRecipeNotUsedElsewhereInTheWeek()
    {
        var first = await CreateRecipe("Saffron rice", Ingredients("randomsaffron"));
        var second = await CreateRecipe("Saffron buns", Ingredients("randomsaffron"));
        await CreateRecipe("Other buns", Ingredients("randomflour"));
        var days = await CreateWeek("2030-04-01");
        // Day 0 takes the first saffron recipe, so the second one is the only recipe that holds
        // the required ingredient and is still unused in the week.
        await client.PostAsync("/WeekPlanner/UpdateDayPlan", ("DayPlanId", days[0]), ("RequiredIngredients", "randomsaffron"), ("SelectedRecipeId", $"{first}"));
        await client.PostAsync("/WeekPlanner/UpdateDayPlan", ("DayPlanId", days[1]), ("RequiredIngredients", "randomsaffron"));

        await client.PostAsync("/WeekPlanner/RandomizeRecipe", ("dayPlanId", days[1]));

        // The draw must be stored on the day plan, not only returned in the answer.
        Assert.Equal(second, (await StoredDay(days[1])).RecipeId);
    }
}
