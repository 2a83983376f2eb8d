/*
 * One numbered instruction of a recipe; the controller numbers steps from 1 in the order they are
 * given.
 */
using System.ComponentModel.DataAnnotations;

namespace Recepie.Models
{
    public class RecipeStep
    {
        [Key]
        public int Id { get; set; }

        public int RecipeId { get; set; }
        public Recipe Recipe { get; set; } = null!;


        public int StepNumber { get; set; }
        public string? Text { get; set; }
    }
}
