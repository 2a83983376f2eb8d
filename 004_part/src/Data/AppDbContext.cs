/*
 * Opens SQLite with the static ConnectionString each time a context is built, so contexts can be
 * created with new, and exposes recipes, categories and comments.
 */
using Microsoft.EntityFrameworkCore;
using Recepie.Models;

namespace Recepie.Data;

public class AppDbContext : DbContext
{
    // Set by Program from the site's settings
    public static string ConnectionString { get; set; } = "";

    public DbSet<Recipe> Recipes { get; set; } = null!;
    public DbSet<Category> Categories { get; set; } = null!;
    public DbSet<Comment> Comments { get; set; } = null!;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite(ConnectionString);
    }

    public async Task<bool> RecipeHasImage(int recipeId)
    {
        // Only the Image column is selected; a missing recipe and an empty array both give false.
        var image = await Recipes.Where(r => r.Id == recipeId).Select(r => r.Image).FirstOrDefaultAsync();
        return image != null && image.Length > 0;
    }
}
