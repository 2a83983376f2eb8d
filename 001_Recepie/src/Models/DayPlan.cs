/*
 * Holds one day of a week plan: its weekday and date, an optional chosen recipe, and free-text
 * ingredient criteria.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recepie.Models
{
    public class DayPlan
    {
        public int Id { get; set; }
        
        public int WeekPlanId { get; set; }
        public WeekPlan WeekPlan { get; set; } = null!;

        public DayOfWeek DayOfWeek { get; set; }
        /// <summary>
        /// ConfigureDay sets Date to the week's Sunday start plus DayOfWeek.
        /// </summary>
        public DateTime Date { get; set; }

        // Recipe for this day
        public int? RecipeId { get; set; }
        public Recipe? Recipe { get; set; }

        // Criteria for randomization
        public string? MainIngredient { get; set; }
        public string? BannedIngredients { get; set; }
        public string? RequiredIngredients { get; set; }
    }
}
