/*
 * Saves XML encrypted and loads it decrypted; the Try variant reports failure through a bool and
 * message.
 */
namespace SatDescargaMasiva.Domain.Interfaces;

public interface IXmlFileStore
{
    void SaveEncrypted(string filePath, string xmlContent);
    string LoadDecrypted(string filePath);
    bool TryLoadDecrypted(string filePath, out string xmlContent, out string errorMessage);
    bool FileExists(string filePath);
}
