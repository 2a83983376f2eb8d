/*
 * Serves the recipe pages and a few JSON endpoints, and opens a new AppDbContext inside each
 * action, so nothing is shared between requests. Index composes a deferred query from optional
 * filters and runs it once. The edit path reloads the stored row and copies back the fields the
 * form does not post before it saves. GetImage, HasImage, Api, SimpleTest and InspectDatabase
 * return file or JSON responses. Most of the JSON endpoints report failures inside the JSON body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Recepie.Data;
using Recepie.Models;

namespace Recepie.Controllers;

public class RecipeController : Controller
{
    // GET: Recipe
    public async Task<IActionResult> Index(string searchTerm = "", string includeIngredients = "", string excludeIngredients = "", string category = "")
    {
        // The query below is only built up and is not run until ToListAsync, so every Where added
        // here becomes part of one database query.
        using var context = new AppDbContext();
        
        // Start with all recipes
        IQueryable<Recipe> recipesQuery = context.Recipes;
        
        // Filter by search term if provided
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Matches the term anywhere in the title or the description. The term is not
            // lowercased here, unlike the ingredient filters below.
            recipesQuery = recipesQuery.Where(r => 
                r.Title.Contains(searchTerm) || 
                r.Description.Contains(searchTerm));
        }
        
        // Case 1: Filter for recipes WITH included ingredients
        if (!string.IsNullOrWhiteSpace(includeIngredients))
        {
            // Splits the comma list into lowercase, trimmed names. For example "Egg, Milk,,"
            // becomes ["egg", "milk"], because RemoveEmptyEntries drops the trailing empty pieces.
            var ingredientsToInclude = includeIngredients
                .ToLower()
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(i => i.Trim())
                .ToArray();
                
            // Each ingredient adds its own Where, so a recipe must contain all of them. With "egg,
            // milk", a description that mentions only egg is filtered out.
            foreach (var ingredient in ingredientsToInclude)
            {
                // Ingredients are matched against the lowercased description text; there is no
                // separate ingredient list. The foreach variable is a fresh variable on each pass,
                // so each lambda keeps its own ingredient.
                recipesQuery = recipesQuery.Where(r => 
                    r.Description.ToLower().Contains(ingredient));
            }
        }
        
        // Case 2: Filter OUT specific ingredients
        if (!string.IsNullOrWhiteSpace(excludeIngredients))
        {
            var ingredientsToExclude = excludeIngredients
                .ToLower()
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(i => i.Trim())
                .ToArray();
                
            foreach (var ingredient in ingredientsToExclude)
            {
                // Drops every recipe whose description contains any of the excluded names. Because
                // the include filters are also applied, a name that is both included and excluded
                // leaves no results.
                recipesQuery = recipesQuery.Where(r => 
                    !r.Description.ToLower().Contains(ingredient));
            }
        }
        
        // Case 4: Filter by category
        if (!string.IsNullOrWhiteSpace(category))
        {
            // Category must match exactly, with no trimming or lowercasing.
            recipesQuery = recipesQuery.Where(r => r.Category == category);
        }
        
        // Execute the query
        var recipes = await recipesQuery.ToListAsync();
        
        // Store filter values in ViewBag for UI
        ViewBag.SearchTerm = searchTerm;
        // The raw comma strings are echoed back, not the split arrays, so the form can show
        // exactly what the user typed.
        ViewBag.IncludeIngredients = includeIngredients;
        ViewBag.ExcludeIngredients = excludeIngredients;
        ViewBag.Category = category;
        
        return View(recipes);
    }

    // GET: Recipe/Details/5
    public async Task<IActionResult> Details(int id)
    {
        using var context = new AppDbContext();
        // Comments are loaded eagerly so the details view can list them from the same object.
        var recipe = await context.Recipes
            .Include(r => r.Comments)
            .FirstOrDefaultAsync(r => r.Id == id);
            
        if (recipe == null)
        {
            return NotFound();
        }

        return View(recipe);
    }
    
    // GET: Recipe/GetImage/5
    public async Task<IActionResult> GetImage(int recipeId)
    {
        using var context = new AppDbContext();
        var recipe = await context.Recipes.FindAsync(recipeId);
        
        if (recipe == null)
        {
            return NotFound();
        }
        
        // A recipe without image bytes gets 204 rather than 404, so callers can tell a missing
        // recipe from a recipe that has no picture.
        if (recipe.Image == null || recipe.Image.Length == 0)
        {
            return NoContent();
        }
        
        // When no content type is stored, the bytes are served as JPEG.
        return File(recipe.Image, recipe.ImageContentType ?? "image/jpeg");
    }
    
    // GET: Recipe/HasImage/5
    public async Task<IActionResult> HasImage(int recipeId)
    {
        try
        {
            using var context = new AppDbContext();
            bool hasImage = await context.RecipeHasImage(recipeId);
            // Failures are returned as JSON with an error field instead of hasImage, and the
            // response status is still 200, so callers must check which field is present.
            return Json(new { hasImage });
        }
        catch (Exception ex)
        {
            return Json(new { error = ex.Message });
        }
    }

    // GET: Recipe/Create
    public IActionResult Create()
    {
        return View();
    }

    // POST: Recipe/Create
    // To protect from overposting attacks, enable the specific properties you want to bind to.
    // For more details, see http://go.microsoft.com/fwlink/?LinkId=317598.
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create([Bind("Id,Title,Description,Difficulty,Url,Time")] Recipe recipe)
    {
        // Only the fields named in Bind are set from the form. Owner, Category and the image
        // fields keep their default values on a new recipe. An invalid model redisplays the form
        // with what was entered.
        if (ModelState.IsValid)
        {
            using var context = new AppDbContext();
            
            context.Recipes.Add(recipe);
            await context.SaveChangesAsync();
            return RedirectToAction(nameof(Index));
        }
        return View(recipe);
    }

    // GET: Recipe/Edit/5
    public async Task<IActionResult> Edit(int id)
    {
        using var context = new AppDbContext();
        var recipe = await context.Recipes.FindAsync(id);
        if (recipe == null)
        {
            return NotFound();
        }
        return View(recipe);
    }

    // POST: Recipe/Edit/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(int id, [Bind("Id,Title,Description,Difficulty,Url,Time")] Recipe recipe)
    {
        // The route id must match the posted Id, so a form cannot edit a different record than the
        // URL names.
        if (id != recipe.Id)
        {
            return NotFound();
        }

        if (ModelState.IsValid)
        {
            try
            {
                using var context = new AppDbContext();
                
                // Get the existing recipe to preserve owner information
                var existingRecipe = await context.Recipes.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id);
                // The stored row is read without tracking. Update below attaches the posted
                // instance under the same key, and a tracked copy in this context would conflict
                // with it.
                if (existingRecipe == null)
                {
                    return NotFound();
                }
                
                // Preserve the original owner and what the form does not post
                recipe.Owner = existingRecipe.Owner;
                // Update marks every property as modified. Without these copies, the fields left
                // out of Bind would be saved as null or default and wipe the stored values.
                recipe.Category = existingRecipe.Category;
                recipe.Image = existingRecipe.Image;
                recipe.ImageContentType = existingRecipe.ImageContentType;
                recipe.ImageFilePath = existingRecipe.ImageFilePath;
                recipe.LastEaten = existingRecipe.LastEaten;
                
                context.Update(recipe);
                await context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A new context is opened because the one from the try block has already been
                // disposed. If the row is gone, the result is 404. Otherwise the concurrency error
                // is rethrown.
                using var context = new AppDbContext();
                if (!await context.Recipes.AnyAsync(e => e.Id == recipe.Id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }
            return RedirectToAction(nameof(Index));
        }
        return View(recipe);
    }

    // GET: Recipe/Delete/5
    public async Task<IActionResult> Delete(int id)
    {
        using var context = new AppDbContext();
        var recipe = await context.Recipes.FindAsync(id);
        if (recipe == null)
        {
            return NotFound();
        }

        // Shows a confirmation page; nothing is removed until the POST below.
        return View(recipe);
    }

    // POST: Recipe/Delete/5
    [HttpPost, ActionName("Delete")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteConfirmed(int id)
    {
        using var context = new AppDbContext();
        var recipe = await context.Recipes.FindAsync(id);
        // An id that no longer exists is ignored. SaveChangesAsync then has nothing to write, and
        // the user is still redirected to the list.
        if (recipe != null)
        {
            context.Recipes.Remove(recipe);
        }

        await context.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }
    
    // API endpoint for mobile app to get recipes with images
    [HttpGet]
    public async Task<IActionResult> Api()
    {
        try
        {
            using var context = new AppDbContext();
            // The projection reads only three columns, so the image bytes are never loaded.
            // ImageUrl carries the stored file path as it is.
            var recipes = await context.Recipes
                .Select(r => new { 
                    r.Id, 
                    r.Title, 
                    ImageUrl = r.ImageFilePath // Keep for backward compatibility
                })
                .ToListAsync();
            
            return Json(new { 
                success = true,
                message = $"Found {recipes.Count} recipe(s) successfully",
                data = recipes
            });
        }
        catch (Exception ex)
        {
            // Errors still return HTTP 200, with success false and an empty data array, so clients
            // always get the same shape.
            return Json(new { 
                success = false,
                message = $"Error retrieving recipes: {ex.Message}",
                data = new List<object>()
            });
        }
    }
    
    // Very simple test API endpoint
    public IActionResult SimpleTest()
    {
        return Json(new { 
            success = true,
            message = "This is a test API endpoint",
            timestamp = DateTime.Now
        });
    }
    
    // Reflection API to inspect the database
    public async Task<IActionResult> InspectDatabase()
    {
        using var context = new AppDbContext();
        
        try
        {
            // Get database info
            var canConnect = await context.Database.CanConnectAsync();
            
            // Get table info using raw SQL
            var tables = new List<object>();
            
            // The context owns its connection and closes it when the context is disposed
            var connection = context.Database.GetDbConnection();
            {
                // The connection is opened by hand so the raw commands below can run on it.
                await connection.OpenAsync();
                
                // Get tables in SQL Server
                using var tableCommand = connection.CreateCommand();
                // Only base tables are listed; views are left out by the TABLE_TYPE filter.
                tableCommand.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";
                
                var tableList = new List<string>();
                // All names are read and the reader is closed before the loop, because the
                // following commands run on the same connection.
                using (var reader = await tableCommand.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Only the first column is read, since the query selects TABLE_NAME alone.
                        tableList.Add(reader.GetString(0));
                    }
                }
                
                // Get info about each table
                foreach (var tableName in tableList)
                {
                    using var columnCommand = connection.CreateCommand();
                    // Use parameterized queries to avoid SQL injection and syntax errors
                    columnCommand.CommandText = "SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName";

                    // The table name is passed as a parameter rather than joined into the SQL
                    // text.
                    var parameter = columnCommand.CreateParameter();
                    parameter.ParameterName = "@TableName";
                    parameter.Value = tableName;
                    columnCommand.Parameters.Add(parameter);
                    
                    var columns = new List<object>();
                    using (var reader = await columnCommand.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // INFORMATION_SCHEMA reports IS_NULLABLE as the text "YES" or "NO", so
                            // it is turned into a bool here.
                            columns.Add(new {
                                Name = reader.GetString(0),
                                Type = reader.GetString(1),
                                Nullable = reader.GetString(2) == "YES"
                            });
                        }
                    }
                    
                    // Use a different approach to get row count - avoid sp_MSforeachtable
                    var rowCountSql = $"SELECT COUNT(*) FROM [{tableName.Replace("]", "]]")}]";
                    using var command = connection.CreateCommand();
                    command.CommandText = rowCountSql;
                    // ExecuteScalarAsync returns the count as an untyped object, which is placed
                    // in the JSON as it is.
                    var rowCount = await command.ExecuteScalarAsync();
                    
                    tables.Add(new {
                        Name = tableName,
                        RowCount = rowCount,
                        Columns = columns
                    });
                }
            }
            
            // Use direct EF Core queries to safely test retrieving data
            int recipeCount = 0;
            int categoryCount = 0;
            int commentCount = 0;
            
            // Each EF count has its own try, so one failing entity set leaves its count at 0
            // without stopping the others.
            try {
                recipeCount = await context.Recipes.CountAsync();
            } catch (Exception ex) {
                Console.WriteLine($"Error getting Recipe count: {ex.Message}");
            }
            
            try {
                categoryCount = await context.Categories.CountAsync();
            } catch (Exception ex) {
                Console.WriteLine($"Error getting Category count: {ex.Message}");
            }
            
            try {
                commentCount = await context.Comments.CountAsync();
            } catch (Exception ex) {
                Console.WriteLine($"Error getting Comment count: {ex.Message}");
            }
            
            // If we got some data but failed to get connection info, create a minimal response
            if (tables.Count == 0)
            {
                // Create basic table info without executing SQL queries
                tables.Add(new { Name = "Recipes", RowCount = recipeCount, Columns = new List<object>() });
                tables.Add(new { Name = "Categories", RowCount = categoryCount, Columns = new List<object>() });
                tables.Add(new { Name = "Comments", RowCount = commentCount, Columns = new List<object>() });
                tables.Add(new { Name = "Images", RowCount = 0, Columns = new List<object>() });
            }
            
            return Json(new {
                success = true,
                canConnect = canConnect,
                tables = tables,
                dataStats = new {
                    recipes = recipeCount,
                    categories = categoryCount,
                    comments = commentCount,
                    note = "If tables show 0 rows but these numbers are positive, check connection/permissions"
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure outside the per-count blocks ends here, with success false and the
            // exception message.
            return Json(new {
                success = false,
                message = $"Error inspecting database: {ex.Message}"
            });
        }
    }
}
