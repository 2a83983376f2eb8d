namespace Recepie.Models
{
    // Kept in the session as JSON
    public class WeekPlan
    {
        public DateTime StartDate { get; set; }
        public string Name { get; set; } = "";
        public List<DayPlan> DayPlans { get; set; } = new List<DayPlan>();
    }
}
