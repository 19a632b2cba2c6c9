// Stand-in for the Core.Exceptions library, which no registry serves.
namespace Core.Exceptions;

/// <summary>
/// The asked-for entity does not exist for the caller.
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException() : base("Not found")
    {
    }
}
