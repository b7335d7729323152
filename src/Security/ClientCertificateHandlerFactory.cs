/*
 * Creates an HttpClientHandler that presents a client certificate read from Base64 PFX data under
 * a configuration key. Load decodes the data, imports it with ephemeral keys (machine keys on
 * Windows), requires a private key and zeroes the decoded bytes. Create attaches the certificate
 * to a handler subclass that disposes it along with the handler, so whoever owns the returned
 * handler owns the certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;

namespace BraviNor.Base.Security;

public static class ClientCertificateHandlerFactory
{
    public static HttpClientHandler Create(
        IConfiguration configuration,
        string configurationKey)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationKey);

        // Load throws InvalidOperationException when the value is missing, is not Base64, cannot
        // be loaded, or lacks a private key.
        var certificate = Load(configuration, configurationKey);
        CertificateHttpClientHandler? handler = null;

        try
        {
            handler = new CertificateHttpClientHandler(certificate);
            // Manual makes the handler send the certificates in ClientCertificates instead of
            // selecting one automatically.
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            handler.ClientCertificates.Add(certificate);
            return handler;
        }
        catch
        {
            // If the constructor failed, this method still owns the certificate. Once the handler
            // exists, disposing the handler also disposes the certificate, so it is never disposed
            // twice.
            if (handler is null)
            {
                certificate.Dispose();
            }
            else
            {
                handler.Dispose();
            }

            throw;
        }
    }

    private static X509Certificate2 Load(
        IConfiguration configuration,
        string configurationKey)
    {
        var encoded = configuration[configurationKey];
        if (string.IsNullOrWhiteSpace(encoded))
        {
            throw new InvalidOperationException(
                $"Certificate configuration '{configurationKey}' is required.");
        }

        // EphemeralKeySet keeps the private key in memory only. On Windows it is replaced with
        // MachineKeySet, which the error hint below refers to.
        var storageFlags = X509KeyStorageFlags.EphemeralKeySet;
        if (OperatingSystem.IsWindows())
        {
            storageFlags = X509KeyStorageFlags.MachineKeySet;
        }

        byte[] pfx;
        try
        {
            pfx = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            throw new InvalidOperationException(
                $"{configurationKey} must contain Base64-encoded PFX certificate data.");
        }

        try
        {
            var certificate = X509CertificateLoader.LoadPkcs12(
                pfx,
                password: null,
                storageFlags);

            if (!certificate.HasPrivateKey)
            {
                // The certificate is disposed here because it will not be returned. The
                // InvalidOperationException thrown next is not caught by the
                // CryptographicException handler.
                certificate.Dispose();
                throw new InvalidOperationException(
                    $"The certificate configured in {configurationKey} must include its private key.");
            }

            return certificate;
        }
        catch (CryptographicException exception)
        {
            var windowsHint = OperatingSystem.IsWindows()
                ? " The application identity must be able to create temporary private keys in the Windows machine key store."
                : string.Empty;

            throw new InvalidOperationException(
                $"Could not load {configurationKey}. Verify that it contains an unpassworded PFX with a private key." +
                windowsHint,
                exception);
        }
        finally
        {
            // This runs on success and on every failure path, wiping the decoded PFX bytes.
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    private sealed class CertificateHttpClientHandler : HttpClientHandler
    {
        private X509Certificate2 certificate;

        public CertificateHttpClientHandler(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                // The certificate is released only on explicit disposal, not from a finalizer.
                // Because it sits in finally, it still runs if base disposal throws.
                if (disposing)
                {
                    certificate.Dispose();
                }
            }
        }
    }
}
