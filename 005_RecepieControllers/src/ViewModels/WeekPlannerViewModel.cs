/*
 * The current week plan if there is one, its start date, and the main ingredients on offer.
 */
using Recepie.Models;

namespace Recepie.ViewModels
{
    public class WeekPlannerViewModel
    {
        public WeekPlan? CurrentWeekPlan { get; set; }
        public List<string> AvailableMainIngredients { get; set; } = new List<string>();
        public DateTime StartDate { get; set; }
    }
}
