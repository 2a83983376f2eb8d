/*
 * Entity Framework Core context for the recipe database on MariaDB. It reads a static connection
 * string, so controllers can create it with new RecipeContext(). OnModelCreating sets up the
 * recipe-ingredient join with a composite key and the recipe-to-steps relationship.
 */
using Microsoft.EntityFrameworkCore;
using Recepie.Models;

namespace Recepie.Data;

public class RecipeContext : DbContext
{
    public DbSet<Recipe> Recipes { get; set; }
    public DbSet<Ingredient> Ingredients { get; set; }
    public DbSet<RecipeIngredientLink> RecipeIngredientLinks { get; set; }
    public DbSet<RecipeStep> RecipeSteps { get; set; }
    public DbSet<WeekPlan> WeekPlans { get; set; }
    public DbSet<DayPlan> DayPlans { get; set; }

    // Set by Program from the site's settings
    public static string ConnectionString { get; set; } = "";

    /// <summary>
    /// Every new context reads the static string here, so it must be set before the first context
    /// is created.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseMySql(ConnectionString, new MariaDbServerVersion(new Version(10, 11)));
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The key is the recipe and ingredient pair, so a recipe links to a given ingredient at
        // most once.
        modelBuilder.Entity<RecipeIngredientLink>()
            .HasKey(r => new { r.RecipeId, r.IngredientId });

        modelBuilder.Entity<RecipeIngredientLink>()
            .HasOne(r => r.Recipe)
            .WithMany(r => r.RecipeIngredientLinks)
            .HasForeignKey(r => r.RecipeId);

        modelBuilder.Entity<RecipeIngredientLink>()
            .HasOne(r => r.Ingredient)
            .WithMany(r => r.RecipeIngredientLinks)
            .HasForeignKey(r => r.IngredientId);

        modelBuilder.Entity<RecipeStep>()
            .HasKey(rs => rs.Id);

        modelBuilder.Entity<RecipeStep>()
            .HasOne(rs => rs.Recipe)
            .WithMany(r => r.RecipeSteps)
            .HasForeignKey(rs => rs.RecipeId);
    }
}
