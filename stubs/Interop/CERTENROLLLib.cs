// Stand-in for the Windows certificate enrolment COM type library CERTENROLLLib (certenroll.dll,
// "Interop.CERTENROLLLib"), which cannot be referenced off Windows. Plain declarations of the interfaces and
// enum members the service names (GalneVel.cs CreateSelfSignedCertificate); nothing here creates them: the
// service gets its instances from COM (Marshal.GetTypeFromCLSID), which exists only on Windows.
using System;

namespace CERTENROLLLib
{
    /// <summary>
    /// Each enum value here matches the certenroll value of that name. The real enums have further
    /// members, which are left out here.
    /// </summary>
    public enum X500NameFlags
    {
        XCN_CERT_NAME_STR_NONE = 0
    }

    public enum X509KeySpec
    {
        XCN_AT_KEYEXCHANGE = 1
    }

    [Flags]
    public enum X509PrivateKeyUsageFlags
    {
        XCN_NCRYPT_ALLOW_DECRYPT_FLAG = 1,
        XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG = 4
    }

    [Flags]
    public enum X509PrivateKeyExportFlags
    {
        XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2
    }

    public enum ObjectIdGroupId
    {
        XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1
    }

    public enum ObjectIdPublicKeyFlags
    {
        XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0
    }

    public enum AlgorithmFlags
    {
        AlgorithmFlagsNone = 0
    }

    public enum X509CertificateEnrollmentContext
    {
        ContextMachine = 2
    }

    public enum EncodingType
    {
        XCN_CRYPT_STRING_BASE64 = 1
    }

    public enum InstallResponseRestrictionFlags
    {
        AllowUntrustedCertificate = 2
    }

    public enum PFXExportOptions
    {
        PFXExportChainWithRoot = 2
    }

    /// <summary>
    /// Unlike the interfaces of the Interop.CERTENROLLLib assembly, these carry no ComImport or
    /// Guid attribute. They only declare the members called.
    /// </summary>
    public interface CX500DistinguishedName
    {
        void Encode(string name, X500NameFlags flags);
    }

    public interface CX509PrivateKey
    {
        string ProviderName { get; set; }
        int Length { get; set; }
        X509KeySpec KeySpec { get; set; }
        X509PrivateKeyUsageFlags KeyUsage { get; set; }
        bool MachineContext { get; set; }
        X509PrivateKeyExportFlags ExportPolicy { get; set; }
        void Create();
    }

    public interface CObjectId
    {
        void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algFlags, string algorithmName);
    }

    public interface CX509CertificateRequestCertificate
    {
        void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey privateKey, string templateName);
        CX500DistinguishedName Subject { get; set; }
        CX500DistinguishedName Issuer { get; set; }
        DateTime NotBefore { get; set; }
        DateTime NotAfter { get; set; }
        CObjectId HashAlgorithm { get; set; }
        void Encode();
    }

    public interface CX509Enrollment
    {
        void InitializeFromRequest(CX509CertificateRequestCertificate request);
        string CertificateFriendlyName { get; set; }
        string CreateRequest(EncodingType encoding);
        void InstallResponse(InstallResponseRestrictionFlags restrictions, string response, EncodingType encoding, string password);
        string CreatePFX(string password, PFXExportOptions exportOptions, EncodingType encoding);
    }
}
