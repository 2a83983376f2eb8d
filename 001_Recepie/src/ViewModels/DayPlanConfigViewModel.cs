/*
 * Carries one day plan to the configuration view, together with the ingredient names, APIs and
 * planned meals it can choose from.
 */
using Recepie.Models;

namespace Recepie.ViewModels
{
    public class DayPlanConfigViewModel
    {
        public DayPlan DayPlan { get; set; } = new DayPlan();
        public List<string> AllIngredients { get; set; } = new List<string>();
        public List<string> AvailableApis { get; set; } = new List<string>();
        public List<string> AvailablePlannedMeals { get; set; } = new List<string>();
    }
}
