/*
 * Keeps a seven-day meal plan in the session as JSON. Each action deserializes the plan, changes
 * it, serializes it back under the same session key and redirects to Index. Index renders the
 * stored plan, or builds an empty Monday-based week when none is stored. CreateWeekPlan seeds a
 * new plan, UpdateDayPlan sets one day's cooking choice, and RandomizeRecipe assigns random
 * recipes to cooking days by querying two random ingredients at a time.
 */
using Microsoft.AspNetCore.Mvc;
using Recepie.Models;
using Recepie.ViewModels;
using System.Text;
using System.Text.Json;

namespace Recepie.Controllers
{
    public partial class WeekPlannerController : Controller
    {
        public async Task<IActionResult> Index(DateTime? startDate = null)
        {
            var availableMeals = await LoadAvailableMeals();

            WeekPlan? existingPlan = default;
            // A stored plan takes priority, so startDate only matters when the session has no plan
            // or holds JSON that fails to deserialize.
            var cached = HttpContext.Session.GetString(Recepie.Services.RecipeSessionService.WeekPlanKey);
            if (!string.IsNullOrWhiteSpace(cached))
            {
                try
                {
                    existingPlan = JsonSerializer.Deserialize<WeekPlan>(cached);
                }
                catch
                {
                    // Unreadable session data is treated like no plan, so a fresh empty week is
                    // built instead of the request failing.
                    existingPlan = null;
                }
            }

            if (existingPlan == null)
            {
                DateTime weekStart = startDate?.Date ?? DateTime.Today;
                // Steps back to the Monday on or before the date: a Wednesday moves back two days,
                // a Sunday six, and a Monday stays.
                while (weekStart.DayOfWeek != DayOfWeek.Monday)
                    weekStart = weekStart.AddDays(-1);

                existingPlan = new WeekPlan
                {
                    StartDate = weekStart,
                    Name = $"Week Plan {weekStart:dd MMM yyyy}",
                    DayPlans = Enumerable.Range(0, 7).Select(offset =>
                    {
                        var dayDate = weekStart.AddDays(offset);
                        return new DayPlan
                        {
                            Date = dayDate,
                            DayOfWeek = dayDate.DayOfWeek,
                            IsCooking = false
                        };
                    }).ToList()
                };
            }

            foreach (var day in existingPlan.DayPlans)
            {
                // Every day gets the same meal list. Meal lists are not stored in the session, so
                // they are reattached on each request.
                day.AvailableMeals = availableMeals;
            }

            // Only the listed day fields reach the view, and DayPlanId is always null here.
            var viewModel = new WeekPlannerViewModel
            {
                StartDate = existingPlan.StartDate,
                WeekDays = existingPlan.DayPlans.Select(d => new WeekDayViewModel
                {
                    Date = d.Date,
                    DayOfWeek = d.DayOfWeek,
                    IsCooking = d.IsCooking,
                    DayPlanId = null,
                    RecipeId = d.RecipeId,
                    Portions = d.Portions,
                    LastEaten = d.LastEaten
                }).ToList()
            };

            return View(viewModel);
        }

        [HttpPost]
        public async Task<IActionResult> CreateWeekPlan(DateTime startDate, string planName = "")
        {
            // Two entries are drawn from this pool per day. Both draws are independent, so a day
            // can get the same ingredient twice.
            var primedIngredients = new[]
            {
                "chicken", "beef", "tofu", "salmon", "shrimp", "cod", "turkey", "pork",
                "rice", "onion", "garlic", "tomato", "pepper", "beans", "cheese",
                "carrot", "spinach", "broccoli", "olive oil", "potato",
                "egg", "lemon", "basil", "butter", "yogurt"
            };

            var newPlan = new WeekPlan();
            int offset = 0;

            // Seven days from startDate, each labelled with its own date's weekday.
            foreach (var dayOfWeek in Enum.GetValues<DayOfWeek>())
            {
                // startDate.Date drops the time part, so the days run from that calendar date
                // whatever weekday it is. The Enum.GetValues loop only supplies the count of
                // seven.
                DateTime dayDate = startDate.Date.AddDays(offset++);

                var ingredientA = primedIngredients[new Random().Next(primedIngredients.Length)];
                var ingredientB = primedIngredients[new Random().Next(primedIngredients.Length)];

                // The pair is joined with '|' into a single query string for
                // FindRecipeByIngredient.
                var ingredientString = $"{ingredientA}|{ingredientB}";
                var fetchedRecipeList = await FindRecipeByIngredient(ingredientString);

                var availableMeals = await LoadAvailableMeals();

                newPlan.DayPlans.Add(new DayPlan
                {
                    Date = dayDate,
                    DayOfWeek = dayDate.DayOfWeek,
                    AvailableMeals = availableMeals,
                    LastEaten = fetchedRecipeList.Any() ? fetchedRecipeList[0].LastEaten : default

                });
            }

            var name = string.IsNullOrWhiteSpace(planName) ? $"Week Plan {startDate:dd MMM yyyy}" : planName;

            // The plan is rebuilt without AvailableMeals so the session JSON stays small.
            // StartDate keeps the posted value as given, without moving it to a Monday.
            var savedPlan = new WeekPlan
            {
                StartDate = startDate,
                Name = name,
                DayPlans = newPlan.DayPlans.Select(d => new DayPlan
                {
                    Date = d.Date,
                    DayOfWeek = d.DayOfWeek,
                    IsCooking = d.IsCooking,
                    RecipeId = d.RecipeId,
                    Portions = d.Portions,
                    Entrypoint = d.Entrypoint,
                    LastEaten = d.LastEaten,
                }).ToList()
            };

            HttpContext.Session.SetString(
                Recepie.Services.RecipeSessionService.WeekPlanKey,
                JsonSerializer.Serialize(savedPlan)
            );

            // Index will show this new session plan rather than compute a week from startDate.
            return RedirectToAction(nameof(Index), new { startDate });
        }

        /// <summary>
        /// The view model is built only from the arguments and the meal list. The session plan is
        /// not read here.
        /// </summary>
        public async Task<IActionResult> ConfigureDay(int weekPlanId, DayOfWeek dayOfWeek)
        {
            var availableMeals = await LoadAvailableMeals();

            var viewModel = new DayPlanConfigViewModel
            {
                WeekPlanId = weekPlanId,
                DayOfWeek = dayOfWeek,
                AvailableMeals = availableMeals
            };

            return View(viewModel);
        }

        [HttpPost]
        public async Task<IActionResult> UpdateDayPlan(DayPlanConfigViewModel model)
        {
            WeekPlan? plan = null;
            var cached = HttpContext.Session.GetString(Recepie.Services.RecipeSessionService.WeekPlanKey);

            if (!string.IsNullOrWhiteSpace(cached))
            {
                plan = JsonSerializer.Deserialize<WeekPlan>(cached);
            }

            if (plan != null)
            {
                // Days are matched by weekday, and the first day with that weekday is updated.
                var targetDay = plan.DayPlans.FirstOrDefault(d => d.DayOfWeek == model.DayOfWeek);
                if (targetDay != null)
                {
                    // Choosing to cook without a positive recipe id returns to the week view and
                    // leaves the stored plan unchanged.
                    if (model.IsCooking && model.RecipeId <= 0)
                    {
                        return RedirectToAction(nameof(Index), new { startDate = plan.StartDate });
                    }

                    targetDay.IsCooking = model.IsCooking;
                    // Turning cooking off also clears the recipe, so a non-cooking day never keeps
                    // a stale RecipeId.
                    targetDay.RecipeId = model.IsCooking ? model.RecipeId : null;

                    HttpContext.Session.SetString(
                        Recepie.Services.RecipeSessionService.WeekPlanKey,
                        JsonSerializer.Serialize(plan)
                    );

                    return RedirectToAction(nameof(Index), new { startDate = plan.StartDate });
                }
            }

            // Reached when there is no stored plan or no day matches the weekday. No startDate is
            // passed along.
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        public async Task<IActionResult> RandomizeRecipe(int dayPlanId)
        {
            WeekPlan? plan = null;
            var cached = HttpContext.Session.GetString(Recepie.Services.RecipeSessionService.WeekPlanKey);

            if (!string.IsNullOrWhiteSpace(cached))
            {
                plan = JsonSerializer.Deserialize<WeekPlan>(cached);
            }

            if (plan != null)
            {
                var primedIngredients = new[]
                {
                    "chicken", "beef", "tofu", "salmon", "shrimp", "cod", "turkey", "pork",
                    "rice", "onion", "garlic", "tomato", "pepper", "beans", "cheese",
                    "carrot", "spinach", "broccoli", "olive oil", "potato",
                    "egg", "lemon", "basil", "butter", "yogurt"
                };

                // Only days marked as cooking are re-rolled, each with its own fresh ingredient
                // pair and lookup.
                foreach (var day in plan.DayPlans.Where(d => d.IsCooking))
                {
                    var ingredientA = primedIngredients[new Random().Next(primedIngredients.Length)];
                    var ingredientB = primedIngredients[new Random().Next(primedIngredients.Length)];

                    var ingredientString = $"{ingredientA}|{ingredientB}";
                    var fetchedRecipeList = await FindRecipeByIngredient(ingredientString);

                    // When a lookup returns nothing, that day keeps its previous recipe and
                    // LastEaten.
                    if (fetchedRecipeList.Any())
                    {
                        var picked = fetchedRecipeList[new Random().Next(fetchedRecipeList.Count)];
                        day.RecipeId = picked.Id;
                        day.LastEaten = picked.LastEaten;
                    }
                }

                // The plan is saved even when no day was changed.
                HttpContext.Session.SetString(
                    Recepie.Services.RecipeSessionService.WeekPlanKey,
                    JsonSerializer.Serialize(plan)
                );

                return RedirectToAction(nameof(Index), new { startDate = plan.StartDate });
            }

            // Without a stored plan nothing is changed, and Index builds the default current week.
            return RedirectToAction(nameof(Index));
        }
    }
}
