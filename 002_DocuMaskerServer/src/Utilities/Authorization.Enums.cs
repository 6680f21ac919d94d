/*
 * Enumerations of license states and operation kinds; the controllers pass an OperationType to
 * Authorization.
 */
namespace DocuMasker.Server.Utilities;

public enum LicenseState
{
    ServerNotLicensed,
    ClientCookie,
    ClientBearer,
    ClientNotLicensed
}

public enum OperationType { DocuMasker, Marshal, Undefined }
