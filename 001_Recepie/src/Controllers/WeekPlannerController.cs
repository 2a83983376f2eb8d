/*
 * Shows one Sunday-to-Saturday meal plan per week, creates plans on request and day entries on
 * first visit, and proposes a random recipe not yet used that week. Every entry point moves dates
 * back to the preceding Sunday, which is how Index finds a saved plan by its StartDate. Day
 * entries store editable ingredient criteria. RandomizeRecipe returns a suggestion without saving
 * it.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Recepie.Data;
using Recepie.Models;
using Recepie.ViewModels;

namespace Recepie.Controllers
{
    public partial class WeekPlannerController : Controller
    {
        public async Task<IActionResult> Index(DateTime? startDate = null)
        {
            var today = startDate ?? DateTime.Today;
            // DayOfWeek counts Sunday as 0, so subtracting it lands on the week's Sunday. For
            // example, a Wednesday (3) moves back three days, and a Sunday stays put.
            var weekStart = today.AddDays(-(int)today.DayOfWeek);
            
            // Only the date parts are compared, so a time of day on either side does not break the
            // match. The plan's day entries and their recipes load in the same query.
            var weekPlan = await _context.WeekPlans
                .Include(w => w.DayPlans)
                .ThenInclude(d => d.Recipe)
                .FirstOrDefaultAsync(w => w.StartDate.Date == weekStart.Date);

            if (weekPlan == null)
            {
                // A week with no saved plan is shown as an unsaved placeholder with Id 0, and
                // nothing is stored until CreateWeekPlan is posted.
                weekPlan = new WeekPlan
                {
                    StartDate = weekStart,
                    EndDate = weekStart.AddDays(6),
                    PlanName = $"Week of {weekStart.ToShortDateString()}"
                };
            }

            // Get all recipe names for autocomplete
            ViewBag.Recipes = await _context.Recipes
                .Select(r => r.Title)
                .ToListAsync();

            return View(weekPlan);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateWeekPlan(DateTime startDate, string planName = "")
        {
            // Uses the same Sunday rule as Index, so the redirect to weekStart finds the plan just
            // saved.
            var weekStart = startDate.AddDays(-(int)startDate.DayOfWeek);
            
            var weekPlan = new WeekPlan
            {
                StartDate = weekStart,
                EndDate = weekStart.AddDays(6),
                PlanName = string.IsNullOrEmpty(planName) ? $"Week of {weekStart.ToShortDateString()}" : planName
            };

            _context.WeekPlans.Add(weekPlan);
            await _context.SaveChangesAsync();

            return RedirectToAction(nameof(Index), new { startDate = weekStart });
        }

        public async Task<IActionResult> ConfigureDay(int weekPlanId, DayOfWeek dayOfWeek)
        {
            var weekPlan = await _context.WeekPlans
                .Include(w => w.DayPlans)
                .FirstOrDefaultAsync(w => w.Id == weekPlanId);

            if (weekPlan == null)
            {
                return NotFound();
            }

            // Day entries are created lazily: the first visit to a day inserts and saves one, so
            // this GET writes to the database.
            var dayPlan = weekPlan.DayPlans.FirstOrDefault(d => d.DayOfWeek == dayOfWeek);
            if (dayPlan == null)
            {
                // StartDate is a Sunday, so adding the enum value gives the day's date; for
                // example, Tuesday (2) is StartDate plus two days.
                var dayDate = weekPlan.StartDate.AddDays((int)dayOfWeek);
                dayPlan = new DayPlan
                {
                    WeekPlanId = weekPlanId,
                    DayOfWeek = dayOfWeek,
                    Date = dayDate
                };
                _context.DayPlans.Add(dayPlan);
                await _context.SaveChangesAsync();
            }

            var model = new DayPlanConfigViewModel
            {
                DayPlan = dayPlan,
                AllIngredients = await GetAllIngredients(),
                AvailableApis = new List<string> 
                { 
                    "Spoonacular",
                    "Edamam",
                    "Custom"
                },
                AvailablePlannedMeals = new List<string>
                {
                    "Breakfast",
                    "Lunch",
                    "Dinner",
                    "Snacks"
                }
            };

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateDayPlan(DayPlanConfigViewModel model)
        {
            var dayPlan = await _context.DayPlans.FindAsync(model.DayPlan.Id);
            if (dayPlan == null)
            {
                return NotFound();
            }

            // Only the three criteria fields are copied from the post, so the day's recipe, date
            // and week stay as stored.
            dayPlan.MainIngredient = model.DayPlan.MainIngredient;
            dayPlan.BannedIngredients = model.DayPlan.BannedIngredients;
            dayPlan.RequiredIngredients = model.DayPlan.RequiredIngredients;

            await _context.SaveChangesAsync();

            // Redirecting with the day's date lets Index move back to the same week's Sunday.
            return RedirectToAction(nameof(Index), new { startDate = dayPlan.Date });
        }

        [HttpPost]
        public async Task<IActionResult> RandomizeRecipe(int dayPlanId)
        {
            var dayPlan = await _context.DayPlans
                .Include(d => d.WeekPlan)
                .ThenInclude(w => w.DayPlans)
                .Include(d => d.Recipe)  
                .FirstOrDefaultAsync(d => d.Id == dayPlanId);

            if (dayPlan == null)
            {
                return NotFound();
            }

            var query = _context.Recipes.AsQueryable();
            var weekPlan = dayPlan.WeekPlan;
            // Recipes already assigned to any day of the week, including this one, are left out of
            // the draw.
            var usedRecipeIds = weekPlan.DayPlans
                .Where(d => d.RecipeId.HasValue)
                .Select(d => d.RecipeId!.Value)
                .ToList();

            query = query.Where(r => !usedRecipeIds.Contains(r.Id));

            // Get all recipes that match the criteria
            var recipes = await query.ToListAsync();
            
            if (recipes.Any())
            {
                // Randomly select a recipe from the matching ones
                var randomIndex = RandomNumberGenerator.GetInt32(0, recipes.Count);
                // GetInt32's upper bound is exclusive, so the index runs from 0 to Count - 1.
                var selectedRecipe = recipes[randomIndex];

                // Return the recipe ID instead of saving it
                return Ok(new { recipeId = selectedRecipe.Id, isTemporary = true });
            }

            // When every recipe is already used this week, or there are no recipes, the answer
            // carries a null id.
            return Ok(new { recipeId = (int?)null, isTemporary = false });
        }
    }
}
