/*
 * Empty base type that marks an object as a core error value.
 */
namespace Lanralin.Core
{
    public class CoreError
    {
    }
}
