/*
 * Receives the RecipeContext from dependency injection, and its GetAllIngredients helper reads the
 * name of every stored ingredient into a list with one asynchronous query.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Recepie.Data;

namespace Recepie.Controllers
{
    public partial class WeekPlannerController : Controller
    {
        private readonly RecipeContext _context;

        public WeekPlannerController(RecipeContext context)
        {
            _context = context;
        }

        private async Task<List<string>> GetAllIngredients()
        {
            return await _context.Ingredients.Select(i => i.Name).ToListAsync();
        }
    }
}
