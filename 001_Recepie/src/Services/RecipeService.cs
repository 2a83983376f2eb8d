/*
 * Reads, creates and updates recipes through the injected RecipeContext, with one SaveChanges per
 * write. Create returns the key that the database assigned during the save, and update returns how
 * many rows were saved.
 */
using Microsoft.EntityFrameworkCore;
using Recepie.Data;
using Recepie.Models;

namespace Recepie.Services
{
    public class RecipeService
    {
        private readonly RecipeContext _context;

        public RecipeService(RecipeContext context)
        {
            _context = context;
        }

        public async Task<Recipe?> GetRecipeByIdAsync(int id)
        {
            // The filtered Include loads the steps sorted by StepNumber; the result is null when
            // no recipe has the id.
            return await _context.Recipes
                .Include(r => r.Steps.OrderBy(s => s.StepNumber))
                .FirstOrDefaultAsync(r => r.Id == id);
        }

        public async Task<int> CreateRecipeAsync(Recipe recipe)
        {
            _context.Recipes.Add(recipe);
            await _context.SaveChangesAsync();
            return recipe.Id;
        }

        // 0 when there is no such recipe; the stored image is kept, the form does not post it
        public async Task<int> UpdateRecipeAsync(int id, Recipe recipe)
        {
            if (!await _context.Recipes.AnyAsync(r => r.Id == id))
            {
                return 0;
            }

            _context.Recipes.Update(recipe);
            // Update marks every property as changed, so clearing Image's flag keeps the stored
            // bytes out of the UPDATE.
            _context.Entry(recipe).Property(r => r.Image).IsModified = false;
            return await _context.SaveChangesAsync();
        }
    }
}
