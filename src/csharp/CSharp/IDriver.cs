/*
 * Declares IDriver, an interface in the Common namespace with no members.
 */
namespace Common
{
    public interface IDriver
    {
    }
}
