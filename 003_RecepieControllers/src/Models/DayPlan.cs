namespace Recepie.Models
{
    // Kept in the session as JSON, inside its WeekPlan
    public class DayPlan
    {
        public DateTime Date { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public bool IsCooking { get; set; }
        public int? RecipeId { get; set; }
        public int Portions { get; set; }
        public DateTime? LastEaten { get; set; }
        public string? Entrypoint { get; set; }
        public List<Recipe>? AvailableMeals { get; set; }
    }
}
