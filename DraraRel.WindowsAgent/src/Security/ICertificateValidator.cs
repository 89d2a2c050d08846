/*
 * Checks the certificate of the file at filePath and returns true or false.
 */
namespace DraraRel.WindowsAgent.Security
{
    public interface ICertificateValidator
    {
        bool Verify(string filePath);
    }
}
