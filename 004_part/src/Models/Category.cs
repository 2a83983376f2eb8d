/*
 * A category made of an id and a name.
 */
namespace Recepie.Models;

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
