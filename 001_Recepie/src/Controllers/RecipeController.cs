/*
 * Lists recipes filtered by title, included and excluded ingredients and a category term, and
 * remembers the last filters in a cookie. It also serves create, edit, delete and detail pages for
 * single recipes. Ingredient filters run as subqueries over each ingredient's recipe links, so all
 * filters combine into one database query before it runs. Image actions read the Image column with
 * raw SQL on the context's own connection. A debugging action reports the SQLite tables, columns
 * and row counts as plain text.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Recepie.Data;
using Recepie.Models;

namespace Recepie.Controllers
{
    public partial class RecipeController : Controller
    {
        // GET: Recipe
        public async Task<IActionResult> Index(string searchTerm = "", string includeIngredients = "", string excludeIngredients = "", string category = "")
        {
            // Filters are layered onto this IQueryable one Where at a time, and nothing reaches
            // the database until ToListAsync at the end.
            var recipesQuery = _context.Recipes.AsQueryable();
            Console.WriteLine("yes");
            if (Request.Cookies.ContainsKey("recipe_filters"))
            {
                // The cookie exists, meaning the user has a saved session: its filters stand when the query gives none
                string savedQuery = Request.Cookies["recipe_filters"]!;
                // Saved filters are restored only when the request has no query string at all. Any
                // parameter, even an empty one such as ?searchTerm=, means the bound arguments
                // win, and the cookie is then overwritten with them.
                if (Request.Query.Count == 0)
                {
                    // Splitting on '|' works because each field was escaped when written, so a '|'
                    // inside a value arrives as %7C. Reading saved[0] to saved[3] relies on the
                    // cookie holding the four fields that the writer below produces.
                    var saved = savedQuery.Split('|').Select(Uri.UnescapeDataString).ToArray();
                    (searchTerm, includeIngredients, excludeIngredients, category) = (saved[0], saved[1], saved[2], saved[3]);
                }
                Console.WriteLine(searchTerm);
            }
            else
            {
                // The cookie doesn't exist: the filters are the query's alone
                Console.WriteLine("nexiste pas");
            }

            // Build query from current filter values
            string updatedCookieValue = 
                $"{Uri.EscapeDataString(searchTerm ?? "")}|" +
                $"{Uri.EscapeDataString(includeIngredients ?? "")}|" +
                $"{Uri.EscapeDataString(excludeIngredients ?? "")}|" +
                $"{Uri.EscapeDataString(category ?? "")}";

            // The cookie expires 30 days after the latest visit because it is re-appended on every
            // call. HttpOnly keeps it from page scripts, and IsEssential lets the cookie policy
            // set it even without consent for non-essential cookies.
            var cookieOptions = new CookieOptions
            {
                Expires = DateTimeOffset.Now.AddDays(30),
                HttpOnly = true,
                IsEssential = true
            };

            // The cookie is written on every request, including when all filters are empty, which
            // stores "|||". Example: searchTerm "pasta|quick" with nothing else stores
            // "pasta%7Cquick|||", and the split above turns that back into four fields.
            Response.Cookies.Append("recipe_filters", updatedCookieValue, cookieOptions);
            Console.WriteLine(updatedCookieValue);

            // The title is matched with the term as typed, unlike the ingredient and category
            // filters, which lower-case both sides.
            if (!string.IsNullOrEmpty(searchTerm))
            {
                recipesQuery = recipesQuery.Where(r => r.Title.Contains(searchTerm));
            }

            if (!string.IsNullOrEmpty(includeIngredients))
            {
                // Each comma-separated term adds its own Where, and the foreach variable is fresh
                // on each pass, so a recipe must have a linked ingredient matching every term.
                // Matching is by substring, so "egg" also accepts "Eggplant". A blank term, as in
                // "egg," with a trailing comma, matches any name, so it only requires the recipe
                // to have at least one ingredient.
                foreach (var inc in includeIngredients.Split(',').Select(i => i.Trim().ToLower()))
                {
                    recipesQuery = recipesQuery.Where(r => _context.Ingredients.Any(i =>
                        i.Name.ToLower().Contains(inc) && i.RecipeIngredientLinks.Any(ril => ril.RecipeId == r.Id)));
                }
            }

            if (!string.IsNullOrEmpty(excludeIngredients))
            {
                // A recipe is dropped if any one of its linked ingredients contains any listed
                // term. A blank term, as from "nuts, ", matches every name and so drops every
                // recipe that has an ingredient at all.
                var excList = excludeIngredients.Split(',').Select(i => i.Trim().ToLower()).ToList();
                recipesQuery = recipesQuery.Where(r => !_context.Ingredients.Any(i =>
                    excList.Any(exc => i.Name.ToLower().Contains(exc)) && i.RecipeIngredientLinks.Any(ril => ril.RecipeId == r.Id)));
            }

            if (!string.IsNullOrEmpty(category))
            {
                // The category term is compared, lower-cased, with both Difficulty and
                // Description. For example, "easy" matches a recipe whose difficulty is "Easy" or
                // whose description mentions easy. Null columns become empty strings and never
                // match a non-empty term.
                string cat = category.ToLower();
                recipesQuery = recipesQuery.Where(r =>
                    (r.Difficulty ?? "").ToLower().Contains(cat) ||
                    (r.Description ?? "").ToLower().Contains(cat));
            }

            // The view receives the filters actually applied, including ones restored from the
            // cookie, so the form shows them.
            ViewBag.SearchTerm = searchTerm;
            ViewBag.IncludeIngredients = includeIngredients;
            ViewBag.ExcludeIngredients = excludeIngredients;
            ViewBag.Category = category;

            // Execute the query
            return View(await recipesQuery.ToListAsync());
        }

        // GET: Recipe/Details/5
        public async Task<IActionResult> Details(int id)
        {
            // The recipe is loaded through the recipe service, and a null result, such as for an
            // unknown id, becomes a 404.
            var recipe = await recipeService.GetRecipeByIdAsync(id);

            if (recipe == null)
            {
                return NotFound();
            }

            return View(recipe);
        }

        // GET: Recipe/GetImage
        public async Task<IActionResult> GetImage(int recipeId)
        {
            try
            {
                // Raw SQL reads only the Image column of one row, without loading the rest of the
                // recipe.
                using (var connection = _context.Database.GetDbConnection())
                {
                    await connection.OpenAsync();
                    
                    using (var command = connection.CreateCommand())
                    {
                        // The id is passed as the @id parameter, so the recipe id never becomes
                        // part of the SQL text.
                        command.CommandText = "SELECT Image FROM Recipes WHERE Id = @id";
                        
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@id";
                        parameter.Value = recipeId;
                        command.Parameters.Add(parameter);

                        var result = await command.ExecuteScalarAsync();
                        
                        // Three cases answer 404: no row with that id (null), a NULL column
                        // (DBNull), or a zero-length blob.
                        if (result == null || result == DBNull.Value || ((byte[])result).Length == 0)
                        {
                            return NotFound();
                        }

                        // The bytes are returned with a fixed image/png content type, whatever
                        // format was stored.
                        return File((byte[])result, "image/png");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including failing to open the connection, becomes a problem-details
                // response that carries the exception message.
                return Problem($"Error retrieving image: {ex.Message}");
            }
        }

        // GET: Recipe/HasImage
        public async Task<IActionResult> HasImage(int recipeId)
        {
            try
            {
                using (var connection = _context.Database.GetDbConnection())
                {
                    await connection.OpenAsync();
                    
                    using (var command = connection.CreateCommand())
                    {
                        // The CASE yields 1 only for an image that is not NULL and has a length
                        // greater than zero.
                        command.CommandText = @"SELECT CASE 
                            WHEN Image IS NOT NULL AND LENGTH(Image) > 0 THEN 1 
                            ELSE 0 
                            END FROM Recipes WHERE Id = @id";
                        
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@id";
                        parameter.Value = recipeId;
                        command.Parameters.Add(parameter);

                        var result = await command.ExecuteScalarAsync();
                        
                        // If no recipe has that id, the scalar is null and Convert.ToInt32(null)
                        // gives 0, so a missing recipe answers hasImage false rather than 404.
                        return Ok(new { hasImage = Convert.ToInt32(result) == 1 });
                    }
                }
            }
            catch (Exception ex)
            {
                return Problem($"Error checking image: {ex.Message}");
            }
        }

        // GET: Recipe/Create
        public IActionResult Create()
        {
            // Renders the empty create form.
            return View();
        }

        // POST: Recipe/Create
        // To protect from overposting attacks, enable the specific properties you want to bind to.
        // For more details, see http://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create([Bind("Id,Title,Description,Difficulty,Url,Time")] Recipe recipe)
        {
            // The service stores the recipe and returns its new id, which the redirect uses to
            // open that recipe's details page.
            var id = await recipeService.CreateRecipeAsync(recipe);
            return RedirectToAction(nameof(Details), new { id });
        }

        // GET: Recipe/Edit/5
        public async Task<IActionResult> Edit(int id)
        {
            // FindAsync first looks among entities the context already tracks, and otherwise
            // queries by key.
            var recipe = await _context.Recipes.FindAsync(id);

            if (recipe == null)
            {
                return NotFound();
            }
            return View(recipe);
        }

        // POST: Recipe/Edit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to.
        // For more details, see http://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, [Bind("Id,Title,Description,Difficulty,Url,Time")] Recipe recipe)
        {
            // A route id that differs from the posted Id is refused as 404 rather than editing
            // another row.
            if (id != recipe.Id)
            {
                return NotFound();
            }

            var result = await recipeService.UpdateRecipeAsync(id, recipe);

            // The service's result of 0 is taken to mean that no recipe matched, and answers 404.
            if (result == 0)
            {
                return NotFound();
            }

            return RedirectToAction(nameof(Index));
        }

        // GET: Recipe/Delete/5
        public async Task<IActionResult> Delete(int id)
        {
            // Shows the confirmation page; nothing is removed on GET.
            var recipe = await _context.Recipes.FindAsync(id);

            if (recipe == null)
            {
                return NotFound();
            }

            return View(recipe);
        }

        // POST: Recipe/Delete/5
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteConfirmed(int id)
        {
            // ActionName("Delete") lets this POST answer the same URL as the GET confirmation
            // page. Its C# name must differ because both methods take a single int. The record is
            // reloaded by id here rather than taken from the form.
            var recipe = await _context.Recipes.FindAsync(id);
            
            if (recipe == null)
            {
                return NotFound();
            }

            // The model sets DayPlan.RecipeId to null on delete, so day plans that used this
            // recipe lose it instead of blocking the removal.
            _context.Recipes.Remove(recipe);
            await _context.SaveChangesAsync();

            return RedirectToAction(nameof(Index));
        }

        // Return recipes only (no images) as JSON for API
        [HttpGet]
        public async Task<IActionResult> Api()
        {
            // Returns every Recipe row as loaded, with no paging and none of the Index filters or
            // cookie.
            var recipes = await _context.Recipes.ToListAsync();
            return Ok(recipes);
        }

    #region Debugging

        public IActionResult SimpleTest()
        {
            // Renders a view with no model.
            return View();
        }

        public async Task<IActionResult> InspectDatabase()
        {
            // The report text builds up here, so a failure part-way still returns the lines
            // gathered before it.
            var result = new System.Text.StringBuilder();

            try
            {
                await using var connection = _context.Database.GetDbConnection();
                await connection.OpenAsync();

                // These are the expected recipe columns. A name counts as used if any table, not
                // only the recipes table, has a column with that name.
                var schemaColumns = new[] { "Id", "Title", "Description", "Difficulty", "Url", "Time", "CreatedAt", "HasImage" };
                var tables = new List<string>();
                var allUsedColumns = new List<string>();

                await using (var tablesCommand = connection.CreateCommand())
                {
                    // sqlite_master lists the database's own tables, so this query works only
                    // against SQLite.
                    tablesCommand.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
                    await using var tablesReader = await tablesCommand.ExecuteReaderAsync();
                    while (await tablesReader.ReadAsync())
                    {
                        string tableName = tablesReader.GetString(0);
                        tables.Add(tableName);
                    }
                }

                var tableInfo = new List<(string Name, List<string> Columns)>();

                foreach (string tableName in tables)
                {
                    var columns = new List<string>();

                    await using (var columnCommand = connection.CreateCommand())
                    {
                        // Identifiers can't be bound as parameters, so the table name is inserted
                        // in double quotes, with any quote inside it doubled.
                        columnCommand.CommandText = $"PRAGMA table_info(\"{tableName.Replace("\"", "\"\"")}\")";

                        await using var columnReader = await columnCommand.ExecuteReaderAsync();

                        while (await columnReader.ReadAsync())
                        {
                            columns.Add(columnReader.GetString(1));
                            allUsedColumns.Add(columnReader.GetString(1));
                        }
                    }

                    tableInfo.Add((tableName, columns));
                }

                // Identify unused columns
                var unusedColumns = schemaColumns.Where(col => !allUsedColumns.Contains(col)).ToList();

                foreach (var (tableName, columns) in tableInfo)
                {
                    result.AppendLine($"\n📋 Table: {tableName}");
                    result.AppendLine("Columns:");

                    foreach (string columnName in columns)
                    {
                        string emoji = unusedColumns.Contains(columnName) ? "❌" : "✅";
                        result.AppendLine($"  {emoji} {columnName}");
                    }

                    // Get table row count
                    await using (var countCommand = connection.CreateCommand())
                    {
                        countCommand.CommandText = $"SELECT COUNT(*) FROM \"{tableName.Replace("\"", "\"\"")}\"";
                        object? countResult = await countCommand.ExecuteScalarAsync();
                        // A null scalar is reported as zero rows.
                        long rowCount = countResult != null ? Convert.ToInt64(countResult) : 0;
                        result.AppendLine($"Total Rows: {rowCount}");
                    }
                }

                // Identify unnecessary columns
                if (unusedColumns.Any())
                {
                    result.AppendLine("\n⚠️ Unnecessary Columns:");
                    foreach (string col in unusedColumns)
                    {
                        result.AppendLine($" - {col}");
                    }

                    // Generate SQL migration for removing unnecessary columns
                    var migrationScript = new List<string> { "ALTER TABLE Recipe RENAME TO Recipe_old;" };

                    // Define new schema (Keep only needed columns)
                    string newColumns = "Id, Title, Description, Difficulty, Url, Time, CreatedAt, HasImage";
                    migrationScript.Add($"CREATE TABLE Recipe ({newColumns});");

                    // Copy only the necessary data
                    migrationScript.Add($"INSERT INTO Recipe ({newColumns}) SELECT {newColumns} FROM Recipe_old;");
                    migrationScript.Add("DROP TABLE Recipe_old;");

                    // The migration script is only appended to the report as text and is never
                    // executed here.
                    result.AppendLine("\n📝 Suggested Migration Script to Remove Unnecessary Columns:");
                    result.AppendLine(string.Join("\n", migrationScript));
                }
                else
                {
                    result.AppendLine("\n✅ No unnecessary columns found!");
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended after any report lines already written.
                result.AppendLine($"Error: {ex.Message}");
            }

            // Returns the report as plain text.
            return Content(result.ToString());
        }
    #endregion
    }
}
