/*
 * Maps recipes, ingredients, their links, recipe steps, week plans and day plans to tables, and
 * sets the relationships and unique indexes between them.
 */
using Microsoft.EntityFrameworkCore;

namespace Recepie.Data
{
    public class RecipeContext : DbContext
    {
        public RecipeContext(DbContextOptions<RecipeContext> options) : base(options)
        {
        }

        public DbSet<Models.Recipe> Recipes { get; set; } = null!;
        public DbSet<Models.Ingredient> Ingredients { get; set; } = null!;
        public DbSet<Models.RecipeIngredientLink> RecipeIngredientLinks { get; set; } = null!;
        public DbSet<Models.RecipeStep> RecipeSteps { get; set; } = null!;
        public DbSet<Models.WeekPlan> WeekPlans { get; set; } = null!;
        public DbSet<Models.DayPlan> DayPlans { get; set; } = null!;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Models.Recipe>()
                .HasMany(r => r.Steps)
                .WithOne(s => s.Recipe)
                .HasForeignKey(s => s.RecipeId);

            modelBuilder.Entity<Models.RecipeStep>(entity =>
            {
                // Step numbers are unique within a recipe, so two steps of one recipe cannot share
                // a number.
                entity.HasIndex(s => new { s.RecipeId, s.StepNumber }).IsUnique();
            });

            modelBuilder.Entity<Models.RecipeIngredientLink>(entity =>
            {
                // An ingredient can be linked to a given recipe only once, so adding the same pair
                // again fails when saved.
                entity.HasIndex(ril => new { ril.RecipeId, ril.IngredientId }).IsUnique();
            });

            modelBuilder.Entity<Models.WeekPlan>()
                .HasMany(w => w.DayPlans)
                .WithOne(d => d.WeekPlan)
                .HasForeignKey(d => d.WeekPlanId);

            modelBuilder.Entity<Models.DayPlan>(entity =>
            {
                // A day plan's recipe is optional, and recipes keep no collection of day plans.
                // Deleting a recipe sets RecipeId to null on its day plans instead of deleting
                // them.
                entity.HasOne(d => d.Recipe)
                    .WithMany()
                    .HasForeignKey(d => d.RecipeId)
                    .OnDelete(DeleteBehavior.SetNull);
            });
        }
    }
}
