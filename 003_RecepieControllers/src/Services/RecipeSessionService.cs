namespace Recepie.Services
{
    public static class RecipeSessionService
    {
        // The session key under which the week plan is kept as JSON
        public const string WeekPlanKey = "WeekPlan";
    }
}
