/*
 * Joins one recipe to one ingredient by their two ids.
 */
namespace Recepie.Models
{
    public class RecipeIngredientLink
    {
        public int Id { get; set; }
        public int RecipeId { get; set; }
        public int IngredientId { get; set; }
    }
}
