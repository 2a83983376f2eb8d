/*
 * Maps a row of the Recipe table, where some column names differ from the property names: Title is
 * stored in Name and Difficulty in Difficult. The link and step collections start empty, so they
 * can be enumerated without null checks.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recepie.Models;

[Table("Recipe")]
public class Recipe
{
    [Key]
    [Column("Id")]
    public int Id { get; set; }

    [Column("Name")]
    public string Title { get; set; } = "";

    [Column("Description")]
    public string? Description { get; set; } = "";

    [Column("Difficult")]
    public string? Difficulty { get; set; } = "";

    [Column("URL")]
    public string? Url { get; set; } = "";

    [Column("Time")]
    public string? Time { get; set; } = "";

    public ICollection<RecipeIngredientLink> RecipeIngredientLinks { get; set; }
        = new List<RecipeIngredientLink>();
    public ICollection<RecipeStep> RecipeSteps { get; set; } = new List<RecipeStep>();
}
