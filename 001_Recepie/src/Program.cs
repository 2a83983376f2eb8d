/*
 * Starts the MVC site on SQLite, with RecipeContext and RecipeService registered per request, the
 * schema created at startup, and Home/Index as the default route.
 */
using Microsoft.EntityFrameworkCore;
using Recepie.Data;
using Recepie.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllersWithViews();
builder.Services.AddDbContext<RecipeContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddScoped<RecipeService>();

var app = builder.Build();

// RecipeContext is scoped, so startup resolves it from a scope of its own that is then disposed.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<RecipeContext>().Database.EnsureCreated();
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Home/Error");
}

app.UseRouting();

app.MapControllerRoute(
    name: "default",
    pattern: "{controller=Home}/{action=Index}/{id?}");

app.Run();
