/*
 * Shapes a planner week for its view: a start date and a list of day entries, each with its date,
 * cooking flag, optional day plan and recipe ids, portions and last eaten date.
 */
namespace Recepie.ViewModels
{
    public class WeekPlannerViewModel
    {
        public DateTime StartDate { get; set; }
        public List<WeekDayViewModel> WeekDays { get; set; } = new List<WeekDayViewModel>();
    }

    public class WeekDayViewModel
    {
        public DateTime Date { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public bool IsCooking { get; set; }
        public int? DayPlanId { get; set; }
        public int? RecipeId { get; set; }
        public int Portions { get; set; }
        public DateTime? LastEaten { get; set; }
    }
}
