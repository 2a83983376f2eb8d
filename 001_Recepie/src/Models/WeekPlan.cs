/*
 * Names a planned span from StartDate to EndDate and holds its day plans; CreatedAt defaults to
 * local time when the object is built.
 */
namespace Recepie.Models
{
    public class WeekPlan
    {
        public int Id { get; set; }
        public string PlanName { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public ICollection<DayPlan> DayPlans { get; set; } = new List<DayPlan>();
    }
}
