/*
 * Lists three kinds an error can be: Info, Error or Client.
 */
namespace Zenlelin.Domain.Core.Enumerations
{
    public enum ErrorType
    {
        Info,
        Error,
        Client
    }
}
