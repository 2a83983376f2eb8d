namespace Recepie.Models;

// The JSON that Tagify writes into the Ingredients form field
public class IngredientTagifyEntry
{
    public string value { get; set; } = "";
    public string? amount { get; set; }
    public string? measure { get; set; }
}

// The JSON that Tagify writes into the steps form field
public class StepTagifyEntry
{
    public string value { get; set; } = "";
}
