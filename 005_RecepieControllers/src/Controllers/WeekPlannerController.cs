/*
 * Runs a weekly meal planner over recipes stored through RecipeContext. Index shows the week plan
 * for a given or default start date, and CreateWeekPlan saves a new plan and then seven day plans.
 * ConfigureDay shows one day's filters with suggested recipes, UpdateDayPlan saves them, and
 * RandomizeRecipe picks a random matching recipe, preferring ones not yet used that week.
 * Suggestions come from GetSuggestedRecipesAsync, which combines a main-ingredient category,
 * banned terms and required terms as substring matches on lower-cased ingredient names. The POST
 * actions redirect to Index with the plan's start date, so the same week is shown again.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Recepie.Data;
using Recepie.Models;
using Recepie.ViewModels;

namespace Recepie.Controllers
{
    public class WeekPlannerController : Controller
    {
        private readonly RecipeContext _context;

        public WeekPlannerController(RecipeContext context)
        {
            _context = context;
        }

        // GET: /WeekPlanner
        public async Task<IActionResult> Index(DateTime? startDate = null)
        {
            // With no date given, this steps back to the most recent Monday: Wednesday is 3, so
            // (3+6)%7 = 2 days back; Sunday is 0, so (0+6)%7 = 6 days back; Monday gives 0.
            var weekStart = startDate ?? DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7)); // Monday

            // Only the date part is compared, so the time stored in StartDate does not matter; if
            // no plan starts that day, CurrentWeekPlan is null, and if several do, one of them is
            // taken. The filtered include returns day plans sorted by date.
            var currentWeekPlan = await _context.WeekPlans
                .Include(wp => wp.DayPlans.OrderBy(dp => dp.Date))
                .ThenInclude(dp => dp.Recipe)
                .FirstOrDefaultAsync(wp => wp.StartDate.Date == weekStart.Date);

            var mainIngredients = await GetMainIngredientsAsync();

            var viewModel = new WeekPlannerViewModel
            {
                CurrentWeekPlan = currentWeekPlan,
                AvailableMainIngredients = mainIngredients,
                StartDate = weekStart
            };

            return View(viewModel);
        }

        // POST: Create new week plan
        [HttpPost]
        public async Task<IActionResult> CreateWeekPlan(DateTime startDate, string planName = "")
        {
            if (string.IsNullOrEmpty(planName))
            {
                // The default name uses an abbreviated month name, a two-digit day and the year,
                // formatted with the current culture.
                planName = $"Week Plan {startDate:MMM dd, yyyy}";
            }

            var weekPlan = new WeekPlan
            {
                PlanName = planName,
                StartDate = startDate,
                CreatedAt = DateTime.Now
            };

            _context.WeekPlans.Add(weekPlan);
            // This first save is needed so the database assigns weekPlan.Id before the day plans
            // below reference it through WeekPlanId.
            await _context.SaveChangesAsync();

            // Create 7 day plans
            for (int i = 0; i < 7; i++)
            {
                // The weekday is offset from the start date's weekday and wraps at 7, so starting
                // on Monday (1), i = 6 gives 7 % 7 = 0, which is Sunday; this always agrees with
                // Date.
                var dayPlan = new DayPlan
                {
                    WeekPlanId = weekPlan.Id,
                    DayOfWeek = (DayOfWeek)(((int)startDate.DayOfWeek + i) % 7),
                    Date = startDate.AddDays(i)
                };

                _context.DayPlans.Add(dayPlan);
            }

            // All seven day plans are written in this second save.
            await _context.SaveChangesAsync();

            return RedirectToAction(nameof(Index), new { startDate });
        }

        // GET: Configure day plan
        public async Task<IActionResult> ConfigureDay(int weekPlanId, DayOfWeek dayOfWeek)
        {
            var weekPlan = await _context.WeekPlans
                .Include(wp => wp.DayPlans)
                .FirstOrDefaultAsync(wp => wp.Id == weekPlanId);

            if (weekPlan == null)
                return NotFound();

            // The day is found by weekday rather than by date; a plan created above has each
            // weekday exactly once, and otherwise the first match is used.
            var dayPlan = weekPlan.DayPlans.FirstOrDefault(dp => dp.DayOfWeek == dayOfWeek);
            if (dayPlan == null)
                return NotFound();

            var mainIngredients = await GetMainIngredientsAsync();
            // Suggestions use the day's saved filters, so they reflect the last UpdateDayPlan
            // call.
            var suggestedRecipes = await GetSuggestedRecipesAsync(dayPlan.MainIngredient, dayPlan.BannedIngredients, dayPlan.RequiredIngredients);

            var viewModel = new DayPlanConfigViewModel
            {
                DayPlanId = dayPlan.Id,
                DayOfWeek = dayPlan.DayOfWeek,
                Date = dayPlan.Date,
                SelectedMainIngredient = dayPlan.MainIngredient,
                BannedIngredients = dayPlan.BannedIngredients,
                RequiredIngredients = dayPlan.RequiredIngredients,
                AvailableMainIngredients = mainIngredients,
                SuggestedRecipes = suggestedRecipes,
                SelectedRecipeId = dayPlan.RecipeId
            };

            return View(viewModel);
        }

        // POST: Update day plan configuration
        [HttpPost]
        public async Task<IActionResult> UpdateDayPlan(DayPlanConfigViewModel model)
        {
            var dayPlan = await _context.DayPlans.FindAsync(model.DayPlanId);
            if (dayPlan == null)
                return NotFound();

            // Every filter field and the recipe are overwritten from the posted form, so an empty
            // field clears that filter.
            dayPlan.MainIngredient = model.SelectedMainIngredient;
            dayPlan.BannedIngredients = model.BannedIngredients;
            dayPlan.RequiredIngredients = model.RequiredIngredients;
            dayPlan.RecipeId = model.SelectedRecipeId;

            await _context.SaveChangesAsync();

            var weekPlan = await _context.WeekPlans.FindAsync(dayPlan.WeekPlanId);
            // If the week plan is missing, startDate is null and Index falls back to the current
            // week's Monday.
            return RedirectToAction(nameof(Index), new { startDate = weekPlan?.StartDate });
        }

        // POST: Randomize recipe for a day
        [HttpPost]
        public async Task<IActionResult> RandomizeRecipe(int dayPlanId)
        {
            var dayPlan = await _context.DayPlans.FindAsync(dayPlanId);
            if (dayPlan == null)
                return NotFound();

            // The week that owns this day is loaded with all its days, so recipes chosen on the
            // other days can be excluded.
            var weekPlan = await _context.WeekPlans
                .Include(wp => wp.DayPlans)
                .FirstOrDefaultAsync(wp => wp.DayPlans.Any(dp => dp.Id == dayPlanId));

            // The day's own current recipe is not counted as used, so it may be picked again; with
            // no week found, nothing is excluded.
            var usedRecipeIds = weekPlan?.DayPlans
                .Where(dp => dp.RecipeId.HasValue && dp.Id != dayPlanId)
                .Select(dp => dp.RecipeId!.Value)
                .ToList() ?? new List<int>();

            var availableRecipes = await GetSuggestedRecipesAsync(dayPlan.MainIngredient, dayPlan.BannedIngredients, dayPlan.RequiredIngredients);

            // Filter out already used recipes in the week
            var notUsedRecipes = availableRecipes.Where(r => !usedRecipeIds.Contains(r.Id)).ToList();

            // If all recipes are used, use any available recipe
            if (!notUsedRecipes.Any())
                notUsedRecipes = availableRecipes;

            if (notUsedRecipes.Any())
            {
                using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
                var randomBytes = new byte[4];
                rng.GetBytes(randomBytes);
                // Four random bytes give an unsigned integer that is reduced modulo the candidate
                // count, for example 10 with 3 candidates gives index 1. If no recipe matches,
                // nothing is saved and the redirect still happens.
                var randomIndex = (int)(BitConverter.ToUInt32(randomBytes, 0) % notUsedRecipes.Count);
                var selectedRecipe = notUsedRecipes[randomIndex];
                dayPlan.RecipeId = selectedRecipe.Id;
                await _context.SaveChangesAsync();
            }

            return RedirectToAction(nameof(Index), new { startDate = weekPlan?.StartDate });
        }

        /// <summary>
        /// Returns a fixed list without awaiting anything, so it completes synchronously; these
        /// names are the keys GetIngredientSearchTerms matches after lower-casing.
        /// </summary>
        private async Task<List<string>> GetMainIngredientsAsync()
        {
            // Common main ingredient categories in Swedish cuisine
            var mainIngredientCategories = new List<string>
            {
                "Pasta", "Potatis", "Ris", "Kött", "Kyckling", "Fisk", "Skaldjur",
                "Ägg", "Bönor & Linser", "Vegetariskt", "Soppa", "Sallad"
            };

            return mainIngredientCategories;
        }

        /// <summary>
        /// Each filter adds another Where clause, so all of them must hold; a null or empty
        /// argument skips its filter.
        /// </summary>
        private async Task<List<Recipe>> GetSuggestedRecipesAsync(string? mainIngredient, string? bannedIngredients, string? requiredIngredients)
        {
            var query = _context.Recipes
                .Include(r => r.RecipeIngredientLinks)
                .ThenInclude(ri => ri.Ingredient)
                .AsQueryable();

            // STRICT filter: main ingredient MUST be present
            if (!string.IsNullOrEmpty(mainIngredient))
            {
                // A recipe is kept if any linked ingredient name contains any term for the
                // category; matching is by substring, so a term also matches longer names that
                // contain it.
                var searchTerms = GetIngredientSearchTerms(mainIngredient);
                query = query.Where(r =>
                    r.RecipeIngredientLinks.Any(ri =>
                        ri.Ingredient != null &&
                        ri.Ingredient.Name != null &&
                        searchTerms.Any(term => ri.Ingredient.Name.ToLower().Contains(term))));
            }

            // STRICT filter: banned ingredients MUST NOT be present
            if (!string.IsNullOrEmpty(bannedIngredients))
            {
                // The list is split on commas, empty entries are dropped, and each term is trimmed
                // and lower-cased, so "Lök, Vitlök" becomes "lök" and "vitlök"; a recipe is
                // excluded if any ingredient name contains any of them.
                var banned = bannedIngredients.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(b => b.Trim().ToLower())
                    .ToList();

                query = query.Where(r =>
                    !r.RecipeIngredientLinks.Any(ri =>
                        ri.Ingredient != null &&
                        ri.Ingredient.Name != null &&
                        banned.Any(b => ri.Ingredient.Name.ToLower().Contains(b))));
            }

            // STRICT filter: required ingredients MUST all be present
            if (!string.IsNullOrEmpty(requiredIngredients))
            {
                // Each required term adds its own Where clause, so a recipe must contain every
                // term, each in some ingredient name.
                var required = requiredIngredients.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(req => req.Trim().ToLower())
                    .ToList();

                // Each required ingredient must be present
                foreach (var req in required)
                {
                    query = query.Where(r =>
                        r.RecipeIngredientLinks.Any(ri =>
                            ri.Ingredient != null &&
                            ri.Ingredient.Name != null &&
                            ri.Ingredient.Name.ToLower().Contains(req)));
                }
            }

            // Ordering by a new Guid shuffles the result on each call, and at most 50 recipes are
            // returned, so RandomizeRecipe chooses only among those 50.
            return await query.OrderBy(r => Guid.NewGuid()).Take(50).ToListAsync(); // Random selection
        }

        /// <summary>
        /// The category is lower-cased before lookup, so "Kyckling" gives its five terms; an
        /// unknown value such as "Tofu" becomes a single term, "tofu".
        /// </summary>
        private List<string> GetIngredientSearchTerms(string mainIngredient)
        {
            // Map common ingredient categories to their variations
            return mainIngredient.ToLower() switch
            {
                "pasta" => new List<string> { "pasta", "spaghetti", "penne", "fusilli", "linguine", "tagliatelle", "fettuccine", "makaroner", "lasagne", "ravioli", "gnocchi" },
                "potatis" => new List<string> { "potatis", "potato", "potatismos", "klyftpotatis", "gratäng" },
                "ris" => new List<string> { "ris", "rice", "risotto", "basmati", "jasmin" },
                "kött" => new List<string> { "kött", "nötkött", "fläsk", "lamm", "köttfärs", "bacon", "skinka", "korv" },
                "kyckling" => new List<string> { "kyckling", "chicken", "kycklingfilé", "kycklingklubb", "kycklingbröst" },
                "fisk" => new List<string> { "fisk", "lax", "torsk", "abborre", "tonfisk", "salmon", "cod" },
                "skaldjur" => new List<string> { "räkor", "krabba", "hummer", "musslor", "shrimp", "crab", "lobster" },
                "ägg" => new List<string> { "ägg", "egg", "omelett", "scrambled" },
                "bönor & linser" => new List<string> { "bönor", "linser", "kikärtor", "beans", "lentils", "chickpeas" },
                "vegetariskt" => new List<string> { "tofu", "halloumi", "quinoa", "bulgur", "tempeh", "vegetarisk" },
                "soppa" => new List<string> { "soppa", "soup", "buljong", "bisque" },
                "sallad" => new List<string> { "sallad", "salad", "coleslaw", "caesar" },
                _ => new List<string> { mainIngredient.ToLower() }
            };
        }
    }
}
