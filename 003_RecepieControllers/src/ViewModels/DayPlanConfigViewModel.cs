/*
 * Tells the day configuration view which week plan and weekday it sets, the meals offered and the
 * current choice.
 */
using Recepie.Models;

namespace Recepie.ViewModels
{
    public class DayPlanConfigViewModel
    {
        public int WeekPlanId { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public List<Recipe> AvailableMeals { get; set; } = new List<Recipe>();
        public bool IsCooking { get; set; }
        public int RecipeId { get; set; }
    }
}
