/*
 * Exposes FielStore's central-FIEL loading as the scoped IFielLoader, passing its injected
 * repository and encryption service on each call, so the singleton FielStore never has to hold a
 * scoped repository.
 */
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Infrastructure.Security;

/// <summary>
/// Loads a taxpayer's central FIEL onto the Contribuyente through FielStore's shared code.
/// </summary>
public class FielLoader : IFielLoader
{
    private readonly IFielRepository _fielRepository;
    private readonly FielEncryptionService _fielEncryptionService;
    private readonly FielStore _fielStore;

    public FielLoader(IFielRepository fielRepository, FielEncryptionService fielEncryptionService, FielStore fielStore)
    {
        _fielRepository = fielRepository;
        _fielEncryptionService = fielEncryptionService;
        _fielStore = fielStore;
    }

    /// <summary>
    /// Looks up the FIEL by the taxpayer's own Id. When no complete central FIEL is stored it
    /// returns false and leaves the taxpayer unchanged; otherwise it fills in the certificate, the
    /// decrypted key bytes and the password protected again with the user key.
    /// </summary>
    public Task<bool> PrepararFielCentralAsync(Contribuyente contribuyente) =>
        _fielStore.PrepararFielCentralAsync(contribuyente.Id, contribuyente, _fielRepository, _fielEncryptionService);
}
