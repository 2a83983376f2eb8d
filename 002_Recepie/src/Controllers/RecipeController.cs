/*
 * Serves the recipe web pages and JSON endpoints, and each action opens its own short-lived
 * RecipeContext. Index loads every recipe with its ingredients and then narrows the list in memory
 * by text, included ingredients, excluded ingredients and category. Create and Edit save the
 * recipe row first so its Id exists. They then turn the Tagify-style JSON or newline text from the
 * form into ingredient links and numbered steps, all inside one transaction. Images live in a
 * recipe_images table reached with raw SQL that creates the table on first use, and Api returns
 * recipes with their ingredients as JSON.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Recepie.Data;
using Recepie.Models;
using System.IO;
using Microsoft.EntityFrameworkCore;

namespace Recepie.Controllers;

public class RecipeController : Controller
{
    /// <summary>
    /// Filters apply one after another, so a recipe must pass every filter whose parameter is
    /// non-empty. Empty parameters leave the list untouched.
    /// </summary>
    public async Task<IActionResult> Index(
        string searchTerm = "", 
        string includeIngredients = "", 
        string excludeIngredients = "", 
        string category = "") 
    {
        using (var _context = new RecipeContext())
        {
            // Loads all recipes with their links and ingredients, and every filter below then runs
            // in memory on this list, which is how ingredient names are reachable inside the
            // lambdas.
            var recipes = await _context.Recipes
                .Include(r => r.RecipeIngredientLinks)
                    .ThenInclude(ril => ril.Ingredient)
                .ToListAsync();
            
            if (!string.IsNullOrEmpty(searchTerm))
            {
                string lowerSearchTerm = searchTerm.ToLower();
                // Title, description and difficulty are joined with spaces and matched
                // case-insensitively as a substring, and a null field joins as empty text; for
                // example "soup" matches the title "Tomato Soup".
                recipes = recipes.Where(r =>
                    (r.Title + " " + r.Description + " " + r.Difficulty).ToLower()
                    .Contains(lowerSearchTerm)
                ).ToList();
            }

            if (!string.IsNullOrEmpty(includeIngredients))
            {
                // Comma-separated terms are trimmed and lowercased, so "Egg, flour" gives
                // ["egg","flour"]. A recipe stays only if every term is a substring of some
                // ingredient name, so "egg" also matches "eggplant". An empty term, as from
                // "egg,", matches any ingredient.
                var incList = includeIngredients.Split(',').Select(i => i.Trim().ToLower()).ToList();
                recipes = recipes.Where(r =>
                    incList.All(inc => r.RecipeIngredientLinks.Any(ril =>
                        ril.Ingredient.Name.ToLower().Contains(inc))
                    )
                ).ToList();
            }

            if (!string.IsNullOrEmpty(excludeIngredients))
            {
                // A recipe is dropped if any term is a substring of any of its ingredient names;
                // an empty term matches every ingredient here too.
                var excList = excludeIngredients.Split(',').Select(i => i.Trim().ToLower()).ToList();
                recipes = recipes.Where(r =>
                    !excList.Any(exc => r.RecipeIngredientLinks.Any(ril =>
                        ril.Ingredient.Name.ToLower().Contains(exc))
                    )
                ).ToList();
            }

            if (!string.IsNullOrEmpty(category))
            {
                // Category has no field of its own: it matches as a substring of the difficulty or
                // the description, with nulls treated as empty.
                string cat = category.ToLower();
                recipes = recipes.Where(r =>
                    (r.Difficulty ?? "").ToLower().Contains(cat) ||
                    (r.Description ?? "").ToLower().Contains(cat)
                ).ToList();
            }

            // The raw parameters go back to the view so the filter form can show what was
            // searched.
            ViewBag.SearchTerm = searchTerm;
            ViewBag.IncludeIngredients = includeIngredients;
            ViewBag.ExcludeIngredients = excludeIngredients;
            ViewBag.Category = category;

            return View(recipes);
        }
    }

    public async Task<IActionResult> Details(int id)
    {
        using (var _context = new RecipeContext())
        {
            // Unlike Index, this also loads the steps; an unknown id gives 404.
            var recipe = await _context.Recipes
                .Include(r => r.RecipeIngredientLinks)
                    .ThenInclude(ril => ril.Ingredient)
                .Include(r => r.RecipeSteps)
                .FirstOrDefaultAsync(r => r.Id == id);
            
            if (recipe is null)
                return NotFound();

            return View(recipe);
        }
    }

    /// <summary>
    /// Ingredients and steps come back in the form fields Ingredients and steps, which the POST
    /// action reads straight from Request.Form.
    /// </summary>
    public IActionResult Create()
    {
        return View();
    }

    
    /// <summary>
    /// Bind admits only the listed recipe fields. An invalid model returns the form with the
    /// entered values, and nothing is written because the transaction is never opened.
    /// </summary>
    [HttpPost]
[ValidateAntiForgeryToken]
public async Task<IActionResult> Create([Bind("Id,Title,Description,Difficulty,Url,Time")] Recipe recipe)
{
    using var _context = new RecipeContext();

    if (ModelState.IsValid)
    {
        // The recipe, its ingredients and its steps are stored together or not at all
        await using var transaction = await _context.Database.BeginTransactionAsync();
        _context.Add(recipe);
        // This first save makes the database assign recipe.Id, which every link and step below
        // refers to.
        await _context.SaveChangesAsync();

        // Extract ingredient strings and steps from the request form
        var ingredientsString = Request.Form["Ingredients"].ToString();
        var stepsString = Request.Form["steps"].ToString();

        // Process ingredients
        if (!string.IsNullOrWhiteSpace(ingredientsString))
        {
            // The Ingredients field is a JSON array of entries with value, amount and measure.
            // Malformed JSON throws here, and the uncommitted transaction rolls back when it is
            // disposed.
            var ingredientEntries = System.Text.Json.JsonSerializer
                .Deserialize<List<IngredientTagifyEntry>>(ingredientsString);
            if (ingredientEntries != null)
            {
                foreach (var entry in ingredientEntries)
                {
                    // Entries with a blank name are skipped, and a missing amount or measure
                    // becomes an empty string.
                    if (string.IsNullOrWhiteSpace(entry.value)) 
                        continue;

                    var ingredientName = entry.value.Trim();
                    var amount    = (entry.amount ?? "").Trim();
                    var measure   = (entry.measure ?? "").Trim();

                    // Save ingredient (create if needed)
                    var existingIngredient = await _context.Ingredients
                        .FirstOrDefaultAsync(i => i.Name.ToLower() == ingredientName.ToLower());

                    // Names are compared ignoring case, so "Salt" reuses a stored "salt". A new
                    // ingredient is saved at once so its Id is known for the link.
                    if (existingIngredient == null)
                    {
                        existingIngredient = new Ingredient { Name = ingredientName };
                        _context.Ingredients.Add(existingIngredient);
                        await _context.SaveChangesAsync();
                    }

                    // Save link to recipe
                    var link = new RecipeIngredientLink
                    {
                        RecipeId = recipe.Id,
                        IngredientId = existingIngredient.Id,
                        Amount = amount,
                        Measurement = measure
                    };
                    // The link key is the recipe and ingredient pair, so a recipe holds each
                    // ingredient once. Links are only tracked here and are written by the final
                    // save.
                    _context.RecipeIngredientLinks.Add(link);
                }
            }
        }

        // Process steps
        if (!string.IsNullOrWhiteSpace(stepsString))
        {
            List<string> steps = new List<string>();
            // A leading "[" marks a JSON array of step entries; anything else is treated as plain
            // text with one step per line.
            if (stepsString.TrimStart().StartsWith("["))
            {
                var stepEntries = System.Text.Json.JsonSerializer
                    .Deserialize<List<StepTagifyEntry>>(stepsString);
                if (stepEntries != null)
                {
                    // JSON step values are kept untrimmed, and null or blank ones are dropped by
                    // the loop below.
                    steps = stepEntries.Select(e => e.value).ToList();
                }
            }
            else
            {
                // Splitting on both \r and \n with RemoveEmptyEntries copes with either line
                // ending: "Boil\r\nServe" gives ["Boil","Serve"].
                steps = stepsString.Split(new[] {'\n','\r'}, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(s => s.Trim())
                                   .ToList();
            }

            // StepNumber counts only kept steps, so the numbers run 1..n without gaps; ["Boil", "
            // ", "Serve"] gives steps 1 and 2.
            int stepCount = 1;
            foreach (var step in steps)
            {
                if (string.IsNullOrWhiteSpace(step)) 
                    continue;
                var recipeStep = new RecipeStep
                {
                    RecipeId   = recipe.Id,
                    StepNumber = stepCount,
                    Text       = step
                };
                _context.RecipeSteps.Add(recipeStep);
                stepCount++;
            }
        }

        // Writes the links and steps, then commits, so the recipe, any new ingredients, the links
        // and the steps become permanent together.
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
        return RedirectToAction(nameof(Index));
    }

    return View(recipe);
}



    /// <summary>
    /// Loads only the recipe row, without its ingredients or steps, for the edit form.
    /// </summary>
    public async Task<IActionResult> Edit(int id)
{
    using (var _context = new RecipeContext())
    {
        var recipe = await _context.Recipes.FindAsync(id);
        if (recipe is null)
            return NotFound();
        return View(recipe);
    }
}


/// <summary>
/// The recipe row is overwritten, then all old links and steps are deleted and new ones are built
/// from the same field formats that Create reads. A route id that differs from the posted Id gives
/// 400 before any database work.
/// </summary>
[HttpPost]
[ValidateAntiForgeryToken]
public async Task<IActionResult> Edit(int id, [Bind("Id,Title,Description,Difficulty,Url,Time")] Recipe recipe)
{
    if (id != recipe.Id)
        return BadRequest();

    using var _context = new RecipeContext();
    if (ModelState.IsValid)
    {
        try
        {
            // The old ingredient links and steps go only when the new ones are stored
            await using var transaction = await _context.Database.BeginTransactionAsync();

            // Update the recipe
            _context.Update(recipe);
            // Update attaches the posted recipe and marks all its fields modified, overwriting the
            // stored row.
            await _context.SaveChangesAsync();

            // Remove old ingredient links and steps
            var oldLinks = _context.RecipeIngredientLinks.Where(l => l.RecipeId == recipe.Id);
            // RemoveRange runs the query and marks each matching link for deletion; the save below
            // writes the deletions inside the transaction.
            _context.RecipeIngredientLinks.RemoveRange(oldLinks);

            var oldSteps = _context.RecipeSteps.Where(s => s.RecipeId == recipe.Id);
            _context.RecipeSteps.RemoveRange(oldSteps);

            await _context.SaveChangesAsync();

            // Get the raw string from Tagify from the form.
            string ingredientsString = Request.Form["Ingredients"].ToString();
            if (!string.IsNullOrWhiteSpace(ingredientsString))
            {
                var ingredientEntries = System.Text.Json.JsonSerializer
                    .Deserialize<List<IngredientTagifyEntry>>(ingredientsString);
                if (ingredientEntries != null)
                {
                    foreach (var entry in ingredientEntries)
                    {
                        if (string.IsNullOrWhiteSpace(entry.value)) continue;
                        var ingredientName = entry.value.Trim();
                        // A blank amount or measure becomes an empty string, the same result
                        // Create produces.
                        var amount = string.IsNullOrWhiteSpace(entry.amount) ? "" : entry.amount.Trim();
                        var measure = string.IsNullOrWhiteSpace(entry.measure) ? "" : entry.measure.Trim();

                        var existingIngredient = await _context.Ingredients
                            .FirstOrDefaultAsync(i => i.Name.ToLower() == ingredientName.ToLower());
                        // This is the same case-insensitive lookup-or-create that Create uses, and
                        // a new ingredient is saved at once to get its Id.
                        if (existingIngredient == null)
                        {
                            existingIngredient = new Ingredient { Name = ingredientName };
                            _context.Ingredients.Add(existingIngredient);
                            await _context.SaveChangesAsync();
                        }

                        var newLink = new RecipeIngredientLink
                        {
                            RecipeId = recipe.Id,
                            IngredientId = existingIngredient.Id,
                            Amount = amount,
                            Measurement = measure
                        };
                        _context.RecipeIngredientLinks.Add(newLink);
                    }
                }
            }

            // Process steps from Tagify.
            string stepsString = Request.Form["steps"].ToString();
            if (!string.IsNullOrWhiteSpace(stepsString))
            {
                List<string> steps = new List<string>();
                // Parsing mirrors Create: the text is read as a JSON array if it starts with "[",
                // and otherwise as one step per line. Numbering restarts at 1 and skips blank
                // steps.
                if (stepsString.TrimStart().StartsWith("["))
                {
                    var stepEntries = System.Text.Json.JsonSerializer
                        .Deserialize<List<StepTagifyEntry>>(stepsString);
                    if (stepEntries != null)
                    {
                        foreach (var entry in stepEntries)
                            steps.Add(entry.value);
                    }
                }
                else
                {
                    steps = stepsString.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                       .Select(s => s.Trim()).ToList();
                }
                
                int stepCount = 1;
                foreach (var step in steps)
                {
                    if (string.IsNullOrWhiteSpace(step))
                        continue;
                    var recipeStep = new RecipeStep
                    {
                        RecipeId = recipe.Id,
                        StepNumber = stepCount,
                        Text = step
                    };
                    _context.RecipeSteps.Add(recipeStep);
                    stepCount++;
                }
            }

            await _context.SaveChangesAsync();
            // Commits the updated row, the deletions and the new links and steps as one unit.
            await transaction.CommitAsync();
            return RedirectToAction(nameof(Index));
        }
        catch (Exception ex)
        {
            // Logs the error and rethrows, so the caller still sees the failure. The transaction
            // was disposed uncommitted on the way out, so it rolls back.
            Console.WriteLine($"Exception in Edit: {ex.Message}");
            throw;
        }
    }
    // Invalid input redisplays the form, and nothing has been written.
    return View(recipe);
}



    /// <summary>
    /// Shows the confirmation page; the deletion itself happens in the POST action below.
    /// </summary>
    public async Task<IActionResult> Delete(int id)
    {
        using (var _context = new RecipeContext())
        {
            var recipe = await _context.Recipes.FindAsync(id);
            if (recipe is null)
                return NotFound();

            return View(recipe);
        }
    }

    /// <summary>
    /// ActionName lets this POST share the Delete URL, because the method needs a different C# name
    /// from the GET overload with the same parameters.
    /// </summary>
    [HttpPost, ActionName("Delete")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteConfirmed(int id)
    {
        using (var _context = new RecipeContext())
        {
            var recipe = await _context.Recipes.FindAsync(id);
            if (recipe is null)
                return NotFound();

            // Only the recipe row is removed here. The recipe_images table declares ON DELETE
            // CASCADE, so a stored image row goes with it.
            _context.Recipes.Remove(recipe);
            await _context.SaveChangesAsync();
            return RedirectToAction(nameof(Index));
        }
    }
        /// <summary>
        /// Returns the stored image bytes for a recipe, or 404 when there is no row. It uses the
        /// context's connection and plain SQL because recipe_images has no entity in this context.
        /// </summary>
        [HttpGet]
    
    public async Task<IActionResult> GetImage(int recipeId)
{
    using var context = new RecipeContext();
    using var connection = context.Database.GetDbConnection();
    await connection.OpenAsync();

    // Ensure the table exists
    using (var ensureCmd = connection.CreateCommand())
    {
        // Creates the image table on first use, in MySQL/MariaDB syntax. RecipeId is the key, so
        // each recipe has one image, and rows are deleted along with their recipe.
        ensureCmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS recipe_images (
                RecipeId INT NOT NULL,
                Image LONGBLOB NOT NULL,
                PRIMARY KEY (RecipeId),
                FOREIGN KEY (RecipeId) REFERENCES Recipe(Id) ON DELETE CASCADE
            );";
        await ensureCmd.ExecuteNonQueryAsync();
    }

    using var command = connection.CreateCommand();
    // The id is passed as a parameter rather than spliced into the SQL text.
    command.CommandText = "SELECT Image FROM recipe_images WHERE RecipeId = @recipeId";
    var parameter = command.CreateParameter();
    parameter.ParameterName = "@recipeId";
    parameter.Value = recipeId;
    command.Parameters.Add(parameter);

    var result = await command.ExecuteScalarAsync();
    // A missing row yields null, which fails the byte[] pattern and falls through to 404; found
    // bytes are always sent as image/jpeg.
    if (result is byte[] imageBytes)
    {
        return File(imageBytes, "image/jpeg");
    }
    return NotFound();
}


    /// <summary>
    /// Answers with hasImage true or false, after running the same table-creation step as GetImage.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> HasImage(int recipeId)
{
    using var context = new RecipeContext();
    using var connection = context.Database.GetDbConnection();
    await connection.OpenAsync();

    using (var ensureCmd = connection.CreateCommand())
    {
        ensureCmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS recipe_images (
                RecipeId INT NOT NULL,
                Image LONGBLOB NOT NULL,
                PRIMARY KEY (RecipeId),
                FOREIGN KEY (RecipeId) REFERENCES Recipe(Id) ON DELETE CASCADE
            );";
        await ensureCmd.ExecuteNonQueryAsync();
    }

    using var command = connection.CreateCommand();
    command.CommandText = "SELECT COUNT(1) FROM recipe_images WHERE RecipeId = @recipeId";
    var parameter = command.CreateParameter();
    parameter.ParameterName = "@recipeId";
    parameter.Value = recipeId;
    command.Parameters.Add(parameter);

    var result = await command.ExecuteScalarAsync();
    // The count is 0 or 1 because RecipeId is the table's key, and Convert accepts whatever
    // integer type the driver returns.
    return Ok(new { hasImage = result is not null && Convert.ToInt32(result) > 0 });
}




    // Returns live database data as JSON
    [HttpGet]
    public async Task<IActionResult> Api()
{
    // Any failure becomes a 500 response whose body includes the exception message.
    try
    {
        using (var _context = new RecipeContext())
        {
            var recipes = await _context.Recipes
                .Include(r => r.RecipeIngredientLinks)
                    .ThenInclude(ril => ril.Ingredient)
                .ToListAsync();

            // Each recipe becomes a flat object with its ingredients as name, amount and
            // measurement. Steps are neither loaded nor returned, and a recipe with no links gets
            // an empty list.
            var result = recipes.Select(r => new 
            {   
                r.Id,
                r.Title,
                r.Description,
                r.Difficulty,
                r.Url,
                Ingredients = r.RecipeIngredientLinks?
                    // convert ril to custom object
                    .Select(ril => new {
                        name = ril.Ingredient?.Name,
                        amount = ril.Amount,           // e.g. "2"
                        measurement = ril.Measurement  // e.g. "cups"
                    })
                    .ToList<object>() 
                    ?? new List<object>(),
                r.Time
            }).ToList();

            Console.WriteLine($"API returning {result.Count} recipes");
            return Json(result);
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Error in API endpoint: {ex.Message}");
        return StatusCode(500, $"Database error: {ex.Message}");
    }
}


    // A minimal API endpoint.
    public IActionResult SimpleTest()
    {
        // Returns fixed JSON without touching the database.
        Console.WriteLine("SimpleTest endpoint called");
        return Json(new { success = true, message = "BE API is working!" });
    }

    /// <summary>
    /// Lists the database's table names as HTML paragraphs using the MySQL/MariaDB SHOW TABLES
    /// command. Errors come back as HTML text with status 200 rather than being thrown.
    /// </summary>
    public async Task<IActionResult> InspectDatabase()
{
    try {
        var result = new System.Text.StringBuilder();
        
        using var context = new RecipeContext();
        using (var connection = context.Database.GetDbConnection())
        {
            await connection.OpenAsync();
            result.AppendLine("<h2>Database Tables</h2>");
            
            // Get list of all tables
            using var tablesCommand = connection.CreateCommand();
            tablesCommand.CommandText = "SHOW TABLES";
            var tables = new List<string>();
            
            using (var reader = await tablesCommand.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    tables.Add(reader.GetString(0));
                    result.AppendLine($"<p>{reader.GetString(0)}</p>");
                }
            }
        }
        
        return Content(result.ToString(), "text/html");
    }
    catch (Exception ex) {
        return Content($"Error: {ex.Message}", "text/html");
    }
}
}
