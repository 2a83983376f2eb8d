/*
 * A text comment tied to one recipe by its id.
 */
namespace Recepie.Models;

public class Comment
{
    public int Id { get; set; }
    public int RecipeId { get; set; }
    public string Text { get; set; } = "";
}
