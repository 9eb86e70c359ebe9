/*
 * An object that fills itself from an array of command-line argument strings.
 */
namespace Princess.Utils
{
    public interface ICommandLineConvertable
    {
        void FromCommandline( string[] args );
    }
}
