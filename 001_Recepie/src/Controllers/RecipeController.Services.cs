/*
 * Receives the RecipeContext and RecipeService from dependency injection and keeps each in a
 * read-only field that the rest of the partial RecipeController uses.
 */
using Microsoft.AspNetCore.Mvc;
using Recepie.Data;
using Recepie.Services;

namespace Recepie.Controllers
{
    public partial class RecipeController : Controller
    {
        private readonly RecipeContext _context;
        private readonly RecipeService recipeService;

        public RecipeController(RecipeContext context, RecipeService recipeService)
        {
            _context = context;
            this.recipeService = recipeService;
        }
    }
}
