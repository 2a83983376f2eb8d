/*
 * An ingredient known by name, with links to the recipes that use it.
 */
namespace Recepie.Models;

public class Ingredient
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public ICollection<RecipeIngredientLink> RecipeIngredientLinks { get; set; }
        = new List<RecipeIngredientLink>();
}
