/*
 * Starts the MVC site. RecipeContext reads its connection string from a static property, which is
 * set from configuration before any context is built, and the schema is created at startup.
 */
using Recepie.Data;

var builder = WebApplication.CreateBuilder(args);

RecipeContext.ConnectionString = builder.Configuration.GetConnectionString("DefaultConnection")!;

builder.Services.AddControllersWithViews();
builder.Services.AddDbContext<RecipeContext>();

var app = builder.Build();

using (var context = new RecipeContext())
{
    context.Database.EnsureCreated();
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
