/*
 * Empty base type that marks an object as a core notification value.
 */
namespace Lanralin.Core {
    public class CoreNotify {
    }
}
