using Microsoft.EntityFrameworkCore;
using Recepie.Data;
using Recepie.Models;

namespace Recepie.Controllers
{
    public partial class WeekPlannerController
    {
        // The stored recipes a day can pick from
        private async Task<List<Recipe>> LoadAvailableMeals()
        {
            using var context = new AppDbContext();
            return await context.Recipes.ToListAsync();
        }

        // The recipes whose description names any of the pipe-separated ingredients
        private async Task<List<Recipe>> FindRecipeByIngredient(string ingredients)
        {
            var names = ingredients.ToLower().Split('|', StringSplitOptions.RemoveEmptyEntries);
            using var context = new AppDbContext();
            return await context.Recipes
                .Where(r => names.Any(name => r.Description.ToLower().Contains(name)))
                .ToListAsync();
        }
    }
}
