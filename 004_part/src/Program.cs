/*
 * Starts the MVC site with AppDbContext's connection string taken from configuration, creates the
 * schema at startup, and keeps session state in memory; UseSession comes after routing and before
 * the mapped controllers.
 */
using Recepie.Data;

var builder = WebApplication.CreateBuilder(args);

AppDbContext.ConnectionString = builder.Configuration.GetConnectionString("DefaultConnection")!;

builder.Services.AddControllersWithViews();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();

var app = builder.Build();

using (var context = new AppDbContext())
{
    context.Database.EnsureCreated();
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Home/Error");
}

app.UseRouting();
app.UseSession();

app.MapControllerRoute(
    name: "default",
    pattern: "{controller=Home}/{action=Index}/{id?}");

app.Run();
