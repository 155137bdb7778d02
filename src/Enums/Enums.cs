/*
 * Button sets for message windows, and the environment chosen from command-line flags.
 */
namespace Updater.Enums
{
    public enum MessageWindowType
    {
        OK,
        Cancel,
        YesNo
    }

    public enum Env
    {
        Default,
        Production,
        Development
    }
}
