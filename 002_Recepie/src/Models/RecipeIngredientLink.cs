/*
 * Joins one recipe to one ingredient and records the amount and unit as free text for that pair.
 */
namespace Recepie.Models;

public class RecipeIngredientLink
{
    public int RecipeId { get; set; }

    public Recipe Recipe { get; set; } = null!;

    public int IngredientId { get; set; }

    public Ingredient Ingredient { get; set; } = null!;

    public string? Amount { get; set; }

    public string? Measurement { get; set; }
}
