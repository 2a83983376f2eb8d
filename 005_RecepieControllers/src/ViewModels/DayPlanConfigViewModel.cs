/*
 * Carries one day's configuration between planner and view: the day, the chosen main ingredient,
 * banned and required ingredient text, the main ingredients and suggested recipes to pick from,
 * and the picked recipe.
 */
using Recepie.Models;

namespace Recepie.ViewModels
{
    public class DayPlanConfigViewModel
    {
        public int DayPlanId { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public DateTime Date { get; set; }
        public string? SelectedMainIngredient { get; set; }
        public string? BannedIngredients { get; set; }
        public string? RequiredIngredients { get; set; }
        public List<string> AvailableMainIngredients { get; set; } = new List<string>();
        public List<Recipe> SuggestedRecipes { get; set; } = new List<Recipe>();
        public int? SelectedRecipeId { get; set; }
    }
}
