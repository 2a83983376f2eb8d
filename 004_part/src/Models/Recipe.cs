/*
 * Holds one recipe in the AppDbContext store: title, description, optional details, category and
 * owner as text, the image as bytes or a file path with its content type, a last eaten date and
 * comments.
 */
namespace Recepie.Models;

public class Recipe
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Difficulty { get; set; }
    public string? Url { get; set; }
    public string? Time { get; set; }
    public string? Category { get; set; }
    public string? Owner { get; set; }
    public byte[]? Image { get; set; }
    public string? ImageContentType { get; set; }
    public string? ImageFilePath { get; set; }
    public DateTime? LastEaten { get; set; }

    public ICollection<Comment> Comments { get; set; } = new List<Comment>();
}
