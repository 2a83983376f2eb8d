/*
 * Holds one recipe as RecipeContext stores it: a title that defaults to empty, optional text
 * details, image bytes that JSON output leaves out, and the recipe's steps.
 */
using System.Text.Json.Serialization;

namespace Recepie.Models
{
    public class Recipe
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string? Description { get; set; }
        public string? Difficulty { get; set; }
        public string? Url { get; set; }
        public string? Time { get; set; }

        // Served by GetImage; the Api action returns recipes without it
        [JsonIgnore]
        public byte[]? Image { get; set; }

        public ICollection<RecipeStep> Steps { get; set; } = new List<RecipeStep>();
    }
}
